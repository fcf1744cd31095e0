// A server and a client on 127.0.0.1: each tag subscribed comes back as an option record, then one
// chain record and a chain list of two records are broadcast.
using System;
using System.Linq;
using System.Threading;
using Cowboy.Sockets;
using GeneIndependCalculateOption;

int port = int.Parse(args[0]);
OptionServer server = new OptionServer(port);
server.Listen();
SocketClientManager client = new SocketClientManager("127.0.0.1", port,
    o => Console.WriteLine(o.ToString()), c => Console.WriteLine(c.ToString()));
foreach (string tag in args.Skip(1))
    client.SubscribeOption(tag);
Thread.Sleep(1000);

ChainSocketStruct chain = new ChainSocketStruct { functionID = SocketEnum.chain, chainSymbol = "IO2612", forwardPrice = 4000, expiryDate = "20261218" };
server.SendToClient(server.StructToBytes(chain));
chain.functionID = SocketEnum.listChain;
chain.chainSymbol = "IO2701";
byte[] first = server.StructToBytes(chain);
chain.chainSymbol = "IO2703";
server.SendToClient(first.Concat(server.StructToBytes(chain)).ToArray());
Thread.Sleep(1000);

/// <summary>
/// Answers each subscription, to that client only, with an option record for the tag.
/// </summary>
class OptionServer : SockeServeManager
{
    public OptionServer(int port) : base(port) { }

    public override void OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, int offset, int count)
    {
        SubcribeOption s = SocektClientEventDispatcher.BytesToStruct<SubcribeOption>(data[offset..]);
        Console.WriteLine("subscribed " + s.optionTag);
        OptionSocketStruct o = new OptionSocketStruct { functionID = SocketEnum.option, symbol = s.optionTag, expiryDate = "20261218", delta = 0.5 };
        SendToClient(StructToBytes(o), session).Wait();
    }
}
