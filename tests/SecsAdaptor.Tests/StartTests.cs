using System.Net;
using System.Net.Sockets;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>Each test here starts its own program, as the README does.</summary>
    public class StartTests
    {
        [Fact]
        public void StartOpensItsLinksAndAnswersS1F13Only()
        {
            using (Adaptor adaptor = new Adaptor())
            {
                adaptor.SetWord(100, 25);
                adaptor.Start();
                Host host = adaptor.Host(false);
                Assert.Null(host.Send(1, 1, null, 3000));

                KSecsMessage reply = host.Send(1, 13, Item.L());
                Assert.Equal(14, reply.Function);
                Assert.Equal(0, reply.RootItem.Items[0].AsByte);
                Assert.Equal("SECSADPT", reply.RootItem.Items[1].Items[0].AsString.Trim());
                Assert.Equal("1.0.0", reply.RootItem.Items[1].Items[1].AsString.Trim());

                using (TcpClient eqpc = new TcpClient())
                {
                    eqpc.Connect(IPAddress.Loopback, 3002);
                }
                host.Send(1, 17, null);
                Assert.Equal(25, host.Send(1, 3, Item.L(Item.U4(1001))).RootItem.Items[0].AsI4);
                Assert.False(adaptor.HasExited);
            }
        }

        [Fact]
        public void LinkLostTakesTheHostOfflineAndAsksForS1F13Again()
        {
            using (Adaptor adaptor = new Adaptor().Start())
            {
                Host host = adaptor.OnlineHost();
                Assert.NotNull(host.WaitEvent(3));
                adaptor.ReconnectHost();

                Host again = adaptor.Host(false);
                Assert.Null(again.Send(1, 3, Item.L(), 3000));
                Assert.Equal(14, again.Send(1, 13, Item.L()).Function);
                Assert.Equal(0, again.Send(1, 3, Item.L()).Function);
            }
        }
    }
}
