// Stand-in for the Cowboy.Sockets package, which no registry here serves: only the members that
// src/SocketClientManager.cs calls, doing real TCP on System.Net.Sockets. Each message travels as a
// four-byte little-endian length and then its bytes, so one SendAsync arrives as one data-received call.
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cowboy.Sockets
{
    public class TcpSocketSaeaServerConfiguration { }

    public class TcpSocketSaeaClientConfiguration { }

    public interface ITcpSocketSaeaServerEventDispatcher
    {
        Task OnSessionStarted(TcpSocketSaeaSession session);
        Task OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, int offset, int count);
        Task OnSessionClosed(TcpSocketSaeaSession session);
    }

    public interface ITcpSocketSaeaClientEventDispatcher
    {
        Task OnServerConnected(TcpSocketSaeaClient client);
        Task OnServerDataReceived(TcpSocketSaeaClient client, byte[] data, int offset, int count);
        Task OnServerDisconnected(TcpSocketSaeaClient client);
    }

    /// <summary>
    /// One connection; its sends wait on each other, so two messages never interleave.
    /// </summary>
    public class TcpSocketSaeaSession
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        internal TcpSocketSaeaSession(TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
        }

        public async Task SendAsync(byte[] data)
        {
            byte[] frame = new byte[4 + data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
            data.CopyTo(frame, 4);
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(frame).ConfigureAwait(false);
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>
        /// Hands each whole message to received until the other end closes, then closes this end.
        /// </summary>
        internal async Task ReceiveAll(System.Func<byte[], Task> received)
        {
            byte[] length = new byte[4];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(length).ConfigureAwait(false);
                    byte[] data = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
                    await stream.ReadExactlyAsync(data).ConfigureAwait(false);
                    await received(data);
                }
            }
            catch (IOException)
            {
            }
            tcp.Dispose();
        }
    }

    public class TcpSocketSaeaServer
    {
        readonly TcpListener listener;
        readonly ITcpSocketSaeaServerEventDispatcher dispatcher;

        public TcpSocketSaeaServer(int port, ITcpSocketSaeaServerEventDispatcher dispatcher, TcpSocketSaeaServerConfiguration configuration)
        {
            listener = new TcpListener(IPAddress.Any, port);
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Starts listening and returns; clients are accepted in the background.
        /// </summary>
        public void Listen()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient tcp = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(new TcpSocketSaeaSession(tcp)));
                }
            });
        }

        async Task Serve(TcpSocketSaeaSession session)
        {
            await dispatcher.OnSessionStarted(session);
            await session.ReceiveAll(data => dispatcher.OnSessionDataReceived(session, data, 0, data.Length));
            await dispatcher.OnSessionClosed(session);
        }
    }

    public class TcpSocketSaeaClient
    {
        readonly IPEndPoint remoteEndPoint;
        readonly ITcpSocketSaeaClientEventDispatcher dispatcher;
        TcpSocketSaeaSession session;

        public TcpSocketSaeaClient(IPEndPoint remoteEndPoint, ITcpSocketSaeaClientEventDispatcher dispatcher, TcpSocketSaeaClientConfiguration configuration)
        {
            this.remoteEndPoint = remoteEndPoint;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Connects and returns; messages are received in the background until the server closes.
        /// </summary>
        public async Task Connect()
        {
            TcpClient tcp = new TcpClient();
            await tcp.ConnectAsync(remoteEndPoint).ConfigureAwait(false);
            session = new TcpSocketSaeaSession(tcp);
            await dispatcher.OnServerConnected(this);
            _ = Task.Run(async () =>
            {
                await session.ReceiveAll(data => dispatcher.OnServerDataReceived(this, data, 0, data.Length));
                await dispatcher.OnServerDisconnected(this);
            });
        }

        public Task SendAsync(byte[] data)
        {
            return session.SendAsync(data);
        }
    }
}
