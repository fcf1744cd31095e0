/*
 * Moves fixed-layout option and option-chain records over TCP with Cowboy.Sockets. One side is a
 * server that broadcasts to its sessions, and the other is a client that subscribes. Each record
 * struct starts with a SocketEnum field whose Int32 value tells the receiver how to read the rest.
 * String fields are marshaled as fixed-size inline character arrays, so every record of a type has
 * the same byte size. On the server side, SocektServerEventDispatcher forwards session events to
 * SockeServeManager, which keeps open sessions in a locked list. On the client side,
 * SocektClientEventDispatcher decodes buffers and hands the structs to SocketClientManager's
 * delegates, and SocketClientManager reconnects and re-sends its stored subscriptions when the
 * server drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cowboy.Sockets;
using GeneCommon;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.InteropServices;

namespace GeneIndependCalculateOption
{
    /// <summary>
    /// Wire ids carried as the leading Int32 of each record. The client sends subcribeOption, and
    /// the receive path reads option and chain as one record per buffer, and listChain and
    /// listOption as packed runs of records.
    /// </summary>
    public enum SocketEnum
    {
        option = 1,
        chain = 2,
        subcribeOption = 3,
        listChain = 4,
        listOption = 5,

    }
    public struct ListChainSocketStruct
    {
        public SocketEnum functionID;
        public List<ChainSocketStruct> list;

    }
    public struct ListOptionSocketStruct
    {
        public SocketEnum functionID;
        public List<OptionSocketStruct> list;

    }

    /// <summary>
    /// One chain record as it appears on the wire; its field order and SizeConst lengths fix its
    /// marshaled size, so sender and receiver must declare it identically.
    /// </summary>
    public struct ChainSocketStruct
    {
        public SocketEnum functionID;
        /// <summary>
        /// ByValTStr stores the string inline in 20 bytes; a longer value is cut to fit, keeping
        /// room for the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string chainSymbol;
        public double chainRate;
        public double forwardPrice;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string atTheMoneySymbol;
        public Int32 atTheMoneyIndex;
        public double dueTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string expiryDate;
        public double convexity;
        public double skew;
        public double putImpv;
        public double callImpv;
        public double impv;
        public double impv2;
        public double impvIndex;
        public double skewIndex;
        public double halfSpreadIndex;
        /// <summary>
        /// Builds a space-separated line that ends with a trailing space; each double uses the
        /// current culture's ToString, so the decimal separator follows the thread culture.
        /// </summary>
        public override string ToString()
        {
            return (functionID.ToString() + " " + chainSymbol + " " + chainRate.ToString() + " " + forwardPrice.ToString() + " " +
                atTheMoneySymbol + " " + atTheMoneyIndex.ToString() + " " + dueTime.ToString() + " " + expiryDate + " " + convexity.ToString()
                + " " + skew.ToString() + " " + putImpv.ToString() + " " + callImpv.ToString() + " " + impv.ToString() + " " + impv2.ToString() +
                " " + impvIndex.ToString() + " " + skewIndex.ToString() + " ");
        }
    }
    /// <summary>
    /// One option record with its implied volatilities and sensitivities; like the chain record,
    /// its layout must match the sender byte for byte, because the receiver casts raw bytes into
    /// it.
    /// </summary>
    public struct OptionSocketStruct
    {
        public SocketEnum functionID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string symbol;
        public double callorPutImpv;
        public double r;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string expiryDate;
        public double t;
        public double originT;
        public double bidImpv;
        public double askImpv;
        public double midImpv;
        public double theoPrice;
        public double delta;
        public double gamma;
        public double vega;
        public double theta;
        public double futurePrice;
        public double dgammaDS;
        public double dvegaDS;
        public double vomma;
        public double vonna;
        public double strickDeviate;

        public override string ToString()
        {

            return (functionID.ToString() + " " + symbol + " " + callorPutImpv.ToString() + " " + r.ToString()
                + " " + expiryDate + " " + t.ToString() + " " + originT.ToString() + " " + bidImpv.ToString() + " " + askImpv.ToString() +
                " " + midImpv.ToString() + " " + theoPrice.ToString() + " " + delta.ToString() + " "
                + gamma.ToString() + " " + vega.ToString() + " " + theta.ToString() + " " + futurePrice.ToString() + " "
                + dgammaDS.ToString() + " " + dvegaDS.ToString() + " " + vomma.ToString() + " " + vonna.ToString() + " " + strickDeviate.ToString() + " ");
        }

    }
    /// <summary>
    /// Subscription request the client sends: the subcribeOption id followed by the tag in a
    /// 10-byte inline string.
    /// </summary>
    public struct SubcribeOption
    {
        public SocketEnum functionID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string optionTag;
    }


    public class SockeServeManager
    {
        TcpSocketSaeaServer server;
        /// <summary>
        /// Sessions currently open, added on start and removed on close; every access locks the
        /// list itself so adds, removes and broadcasts do not overlap.
        /// </summary>
        List<TcpSocketSaeaSession> listClient = new List<TcpSocketSaeaSession>();

        /// <summary>
        /// The dispatcher is given this instance so the server's session events reach the virtual
        /// handlers below; Listen must then be called to start the server.
        /// </summary>
        public SockeServeManager(int port)
        {
            TcpSocketSaeaServerConfiguration c = new TcpSocketSaeaServerConfiguration();
            server = new TcpSocketSaeaServer(port, new SocektServerEventDispatcher(this), c);
        }

        public void Listen()
        {
            server.Listen();
        }

        public virtual void OnSessionStarted(TcpSocketSaeaSession session)
        {
            lock (listClient)
                listClient.Add(session);
        }



        public virtual void OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, Int32 offset, Int32 count)
        {


        }

        /// <summary>
        /// Marshals any struct into its fixed-size byte image, the same form the client's
        /// BytesToStruct reads back, so a record sent this way decodes field for field on the other
        /// side.
        /// </summary>
        public byte[] StructToBytes(Object structObj)
        {
            //得到结构体的大小->以字节字单位
            int size = Marshal.SizeOf(structObj);
            //分配结构体大小的内存空间->以非托管内存的方式分配，还有一种方式是以GCHandle分配，托管内存方式
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                //将结构体Copy到内存
                Marshal.StructureToPtr(structObj, structPtr, false);
                //创建byte数组 
                byte[] bytes = new byte[size];
                //从非托管的内存中将数据读取到托管的字节数组中去
                Marshal.Copy(structPtr, bytes, 0, size);
                //返回byte数组
                return bytes;
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

        /// <summary>
        /// Sends the same bytes to every session in the list; the lock keeps a session that opens or
        /// closes from changing the list during the loop.
        /// </summary>
        public void SendToClient(byte[] data)
        {
            // Any InvalidOperationException raised while looping is caught and dropped, so a
            // broadcast that fails this way simply returns.
            try
            {
                lock (listClient)
                {
                    foreach (TcpSocketSaeaSession client in listClient)
                    {
                        client.SendAsync(data);
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
            }

        }



        /// <summary>
        /// Sends to a single session and lets the caller await the send; the shared list is not
        /// touched, so no lock is taken.
        /// </summary>
        public async Task SendToClient(byte[] data, TcpSocketSaeaSession session)
        {


            await session.SendAsync(data);
        }


        public virtual void OnSessionClosed(TcpSocketSaeaSession session)
        {
            lock (listClient)
                listClient.Remove(session);
        }
    }




    /// <summary>
    /// Owns the TCP client, the two callbacks the receive path invokes, and the tags subscribed so
    /// far, so a reconnect can restore them.
    /// </summary>
    public class SocketClientManager
    {
        TcpSocketSaeaClient client;
        string IP;
        int Port;
        public delegate void OptionGreeks(OptionSocketStruct o);
        public OptionGreeks OnReturnOptionGreeks;

        public delegate void ChainMessage(ChainSocketStruct o);
        public ChainMessage OnReturnChainMessage;

        /// <summary>
        /// Tags kept in first-subscription order without duplicates; OnServerDisconnected replays
        /// them.
        /// </summary>
        List<string> listSubscribeOptions = new List<string>();

        /// <summary>
        /// Callbacks are attached before connecting, so data arriving as soon as the link opens
        /// already has a target. Connect is waited on here, so a refused connection surfaces as an
        /// exception from Wait, wrapped in AggregateException.
        /// </summary>
        public SocketClientManager(string ip, int port, OptionGreeks returnGreeks, ChainMessage chainMessage)
        {
            OnReturnChainMessage += chainMessage;
            OnReturnOptionGreeks += returnGreeks;

            IP = ip;
            Port = port;

            TcpSocketSaeaClientConfiguration cc = new TcpSocketSaeaClientConfiguration();
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            client = new TcpSocketSaeaClient(remoteEndPoint, new SocektClientEventDispatcher(this), cc);
            client.Connect().Wait();
        }


        /// <summary>
        /// The tag is recorded before sending, so it is restored after a reconnect even if this
        /// send is lost. Calling again with the same tag sends the request again but stores the tag
        /// once.
        /// </summary>
        public void SubscribeOption(string optionTag)
        {

            SubcribeOption m = new SubcribeOption();
            m.functionID = SocketEnum.subcribeOption;
            m.optionTag = optionTag;
            if (!listSubscribeOptions.Contains(optionTag))
                listSubscribeOptions.Add(optionTag);
            client.SendAsync(GeneByteConvert.StructToBytes(m));
        }

        /// <summary>
        /// Rebuilds the client from the stored IP and Port rather than reusing the old instance,
        /// waits for the new connection, then replays every stored tag.
        /// </summary>
        public void OnServerDisconnected(TcpSocketSaeaClient c)
        {
            TcpSocketSaeaClientConfiguration cc = new TcpSocketSaeaClientConfiguration();
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(IP), Port);
            client = new TcpSocketSaeaClient(remoteEndPoint, new SocektClientEventDispatcher(this), cc);

            client.Connect().Wait();
            // SubscribeOption finds each tag already in listSubscribeOptions and adds nothing, so
            // the list does not change while this foreach enumerates it.
            foreach (var s in listSubscribeOptions)
            {
                this.SubscribeOption(s);
            }
        }

    }

    /// <summary>
    /// Decodes the client's inbound buffers: the first four bytes pick the record type, then the
    /// bytes are marshaled into one struct or a run of structs and passed to the manager's
    /// delegates.
    /// </summary>
    public class SocektClientEventDispatcher : ITcpSocketSaeaClientEventDispatcher
    {
        SocketClientManager manager;

        public SocektClientEventDispatcher(SocketClientManager m)
        {
            manager = m;
        }
        public async Task OnServerConnected(TcpSocketSaeaClient client)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Assembles the bytes least-significant first: {2,0,0,0} gives 2, which is
        /// SocketEnum.chain, and {5,0,0,0} gives 5, which is listOption.
        /// </summary>
        private static int Byte2Int32(byte[] buf)
        {
            int tmpValue = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                tmpValue += buf[i] << (i * 8);
            }
            return tmpValue;
        }


        public async Task OnServerDataReceived(TcpSocketSaeaClient client, byte[] data, Int32 offset, Int32 count)
        {

            // A buffer shorter than four bytes has no full id, so it is dropped.
            if (count < 4)
            {
                await Task.CompletedTask;
                return;
            }
            // Copies the count bytes starting at offset so all later indexing can start at zero.
            byte[] response = new byte[count];
            Array.Copy(data, offset, response, 0, count);
            byte[] functionIDBytes = new byte[4];
            Array.Copy(response, 0, functionIDBytes, 0, 4);
            // The first four bytes are read as a little-endian Int32 function id; it matches the
            // leading SocketEnum field of each record.
            SocketEnum functionID = (SocketEnum)Byte2Int32(functionIDBytes);

            // Values with no branch here, including subcribeOption and unknown ids, fall through
            // and the buffer is ignored.
            if (functionID == SocketEnum.option)
            {
                // A single record is padded or cut to exactly the struct size first, because
                // BytesToStruct always copies Marshal.SizeOf bytes.
                OptionSocketStruct o = BytesToStruct<OptionSocketStruct>(PadToStructSize<OptionSocketStruct>(response, count));
                manager.OnReturnOptionGreeks(o);
            }
            else if (functionID == SocketEnum.chain)
            {
                ChainSocketStruct c = BytesToStruct<ChainSocketStruct>(PadToStructSize<ChainSocketStruct>(response, count));
                manager.OnReturnChainMessage(c);
            }
            else if (functionID == SocketEnum.listChain)
            {
                // A list message is read as back-to-back records, each starting with its own id
                // field; the callback runs once per record in buffer order.
                foreach (var c in this.MarshalPtrToStructArray<ChainSocketStruct>(response, count))
                    manager.OnReturnChainMessage(c);

            }
            else if (functionID == SocketEnum.listOption)
            {
                foreach (var o in this.MarshalPtrToStructArray<OptionSocketStruct>(response, count))
                    manager.OnReturnOptionGreeks(o);
            }
            await Task.CompletedTask;
        }
        /// <summary>
        /// Returns a zeroed buffer of the struct's size with the message copied over its front. A
        /// shorter message leaves the trailing fields zero, and a longer one is cut at the struct
        /// size; for a 40-byte message and a 160-byte struct, bytes 40 to 159 stay zero.
        /// </summary>
        private static byte[] PadToStructSize<T>(byte[] src, int count)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[size];
            Array.Copy(src, 0, buffer, 0, Math.Min(Math.Min(count, src.Length), size));
            return buffer;
        }

        /// <summary>
        /// Reads whole records only, because TotalCount / SizeOfT rounds down. With a 100-byte
        /// record and 250 bytes, two records come back and the last 50 bytes are ignored; fewer
        /// bytes than one record yields an empty list.
        /// </summary>
        public List<T> MarshalPtrToStructArray<T>(byte[] p, int TotalCount)
        {
            List<T> list = new List<T>();

            int SizeOfT = Marshal.SizeOf(typeof(T));
            int index = 0;
            for (int count = TotalCount / SizeOfT, i = 0; i < count; i++)
            {
                byte[] buffer = new byte[SizeOfT];
                Array.Copy(p, index, buffer, 0, SizeOfT);
                T ts = BytesToStruct<T>(buffer);

                list.Add(ts);

                index += SizeOfT;
            }

            return list;
        }

        /// <summary>
        /// Does the same walk over unmanaged memory, advancing the pointer by the struct size after
        /// each read; the caller must ensure TotalCount bytes at p are readable.
        /// </summary>
        public List<T> MarshalPtrToStructArray<T>(IntPtr p, int TotalCount)
        {
            List<T> list = new List<T>();

            int iReadNum = TotalCount / Marshal.SizeOf(typeof(T));
            for (int i = 0; i < iReadNum; i++)
            {
                T ts = (T)Marshal.PtrToStructure(p, typeof(T));

                list.Add(ts);

                p = new IntPtr(p.ToInt64() + Marshal.SizeOf(typeof(T)));
            }

            return list;
        }

        /// <summary>
        /// Forwards to the manager, which reconnects and resubscribes synchronously before this
        /// task completes.
        /// </summary>
        public async Task OnServerDisconnected(TcpSocketSaeaClient client)
        {
            manager.OnServerDisconnected(client);
            await Task.CompletedTask;
        }


        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        static extern void BytesToChainSocket(ref ChainSocketStruct dest, byte[] src, int count);


        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        static extern void BytesToOptionSocket(ref OptionSocketStruct dest, byte[] src, int count);

        /// <summary>
        /// Requires bytes to hold at least Marshal.SizeOf(T) bytes, since the copy always takes
        /// that many; any extra bytes are not read.
        /// </summary>
        public static T BytesToStruct<T>(byte[] bytes)
        {
            int size = Marshal.SizeOf(typeof(T));
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                //将byte数组拷贝到分配好的内存空间
                Marshal.Copy(bytes, 0, structPtr, size);
                //将内存空间转换为目标结构体
                return (T)Marshal.PtrToStructure(structPtr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }

    }

    /// <summary>
    /// Forwards each server session event to the matching SockeServeManager method and completes at
    /// once, so all session tracking stays in the manager.
    /// </summary>
    public class SocektServerEventDispatcher : ITcpSocketSaeaServerEventDispatcher
    {
        SockeServeManager manager;
        public SocektServerEventDispatcher(SockeServeManager m)
        {
            manager = m;
        }

        public async Task OnSessionStarted(TcpSocketSaeaSession session)
        {
            manager.OnSessionStarted(session);
            await Task.CompletedTask;
        }

        public async Task OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, Int32 offset, Int32 count)
        {
            manager.OnSessionDataReceived(session, data, offset, count);
            await Task.CompletedTask;
        }

        public async Task OnSessionClosed(TcpSocketSaeaSession session)
        {
            manager.OnSessionClosed(session);
            await Task.CompletedTask;
        }

    }
}
