/*
 * Starts a fresh program for each test inside a using block, so every test sees startup from
 * scratch. The tests cover the first messages over a new HSMS link, the loss of that link, and the
 * EQTYPE MODE 1 recipe path. No state is shared with the fixture classes.
 */
using System.Linq;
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
                // Word 100 is set before Start so that SVID 1001 later reads 25.
                adaptor.SetWord(100, 25);
                adaptor.Start();
                Host host = adaptor.Host(false);
                // Before S1F13 the program does not answer S1F1, so Send returns null after 3 s.
                Assert.Null(host.Send(1, 1, null, 3000));

                KSecsMessage reply = host.Send(1, 13, Item.L());
                Assert.Equal(14, reply.Function);
                Assert.Equal(0, reply.RootItem.Items[0].AsByte);
                Assert.Equal("SECSADPT", reply.RootItem.Items[1].Items[0].AsString.Trim());
                Assert.Equal("1.0.0", reply.RootItem.Items[1].Items[1].AsString.Trim());

                using (TcpClient eqpc = new TcpClient())
                {
                    // Connects to the equipment PC port and drops the connection at once.
                    eqpc.Connect(IPAddress.Loopback, 3002);
                }
                // S1F17 requests online before the S1F3 read.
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
                // After ReconnectHost the new link again needs S1F13; until then S1F3 gets no
                // reply, and while communicating but offline S1F3 is answered with function 0.
                adaptor.ReconnectHost();

                Host again = adaptor.Host(false);
                Assert.Null(again.Send(1, 3, Item.L(), 3000));
                Assert.Equal(14, again.Send(1, 13, Item.L()).Function);
                Assert.Equal(0, again.Send(1, 3, Item.L()).Function);
            }
        }

        /// <summary>Process programs, with EQTYPE MODE 1: S7F25 reads the PLC recipe of that name.</summary>
        [Fact]
        public void S7F25OnTheFirstEquipmentTypeAnswersTheNamedPlcRecipe()
        {
            using (Adaptor adaptor = new Adaptor().Edit("SecsAdaptor.ini", "MODE=0", "MODE=1"))
            {
                adaptor.SetText(1000, "RCP001");
                adaptor.SetText(1100, "RCP002");
                adaptor.SetWord(1110, 777);
                KSecsItem cmds = adaptor.Start().OnlineHost().Send(7, 25, Item.A("RCP002")).RootItem.Items[3];
                Assert.Equal(12, cmds.ItemNumber);
                // In MODE 1 the value is the word 1110 set above, and each parameter list starts
                // with an extra TRUE item.
                Assert.Equal(new[] { "TRUE", "sLength", "mm", "D", "777" }, Enumerable.Range(0, 5).Select(i => cmds.Items[0].Items[1].Items[i].AsString.Trim()));
            }
        }
    }
}
