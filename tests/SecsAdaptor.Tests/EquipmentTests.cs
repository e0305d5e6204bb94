/*
 * Exercises the adaptor from the equipment side, driving it through the fixture's equipment PC
 * link (comma-separated "@R…"/"@Q…" lines), the host session (SECS-II messages) and the bus (named
 * XML messages). Each test gets these endpoints from the shared Adaptor and checks what shows up
 * on the other ends. The static helpers build request bodies and read replies. Relay covers
 * requests that the adaptor forwards to the equipment PC: the host's send runs on a background
 * task while the test reads the forwarded line and answers it with a matching ticket.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>The equipment side: the equipment PC link, remote commands, equipment constants and
    /// the equipment program's event bus.</summary>
    public class EquipmentTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// Owned by the class fixture, so every test in this class shares one running adaptor and
        /// must leave it in a usable state.
        /// </summary>
        private readonly Adaptor cv_Adaptor;

        public EquipmentTests(ProgramFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
        }

        /// <summary>
        /// Builds L[A rcmd, L[L[A name, A value], ...]] from alternating name/value strings. For
        /// example, Command("START", "SPEED", "9") gives L[A "START", L[L[A "SPEED", A "9"]]]. An
        /// odd count fails at i + 1.
        /// </summary>
        private static KSecsItem Command(string m_Rcmd, params string[] m_NamesAndValues)
        {
            KSecsItem parameters = Item.L();
            for (int i = 0; i < m_NamesAndValues.Length; i += 2)
                parameters.Items[parameters.ItemNumber] = Item.L(Item.A(m_NamesAndValues[i]), Item.A(m_NamesAndValues[i + 1]));
            return Item.L(Item.A(m_Rcmd), parameters);
        }

        private static KSecsItem Constants(params uint[] m_Ecids)
        {
            KSecsItem list = Item.L();
            foreach (uint ecid in m_Ecids)
                list.Items[list.ItemNumber] = Item.L(Item.U4(ecid), Item.A("120"));
            return Item.L(Item.U4(0), list);
        }

        /// <summary>
        /// Produces the bus payload for EQ_EVENT_REPORT. EventReport(101, "1", "5") gives
        /// &lt;Data&gt;&lt;CEID&gt;101&lt;/CEID&gt;&lt;SVList&gt;&lt;SV&gt;&lt;SVID&gt;1&lt;/SVID&gt;&lt;Value&gt;5&lt;/Value&gt;&lt;/SV&gt;&lt;/SVList&gt;&lt;/Data&gt;.
        /// Values are concatenated as they are, with no XML escaping.
        /// </summary>
        private static string EventReport(uint m_Ceid, params string[] m_SvidsAndValues)
        {
            string svs = "";
            for (int i = 0; i < m_SvidsAndValues.Length; i += 2)
                svs += "<SV><SVID>" + m_SvidsAndValues[i] + "</SVID><Value>" + m_SvidsAndValues[i + 1] + "</Value></SV>";
            return "<Data><CEID>" + m_Ceid + "</CEID><SVList>" + svs + "</SVList></Data>";
        }

        /// <summary>
        /// Flattens the reply's second item, one L[name, code] per rejected parameter, into
        /// "name:code" strings with trimmed names, such as "LOTID:1". This lets a test compare the
        /// whole rejection list in one assertion.
        /// </summary>
        private static string[] Errors(KSecsItem m_S2F42)
        {
            KSecsItem list = m_S2F42.Items[1];
            return Enumerable.Range(0, list.ItemNumber).Select(i => list.Items[i].Items[0].AsString.Trim() + ":" + list.Items[i].Items[1].AsByte).ToArray();
        }

        /// <summary>
        /// Returns the first byte of the root list, which is the acknowledge code of an S2F42
        /// reply.
        /// </summary>
        private static int Ack(KSecsMessage m_S2F42)
        {
            return m_S2F42.RootItem.Items[0].AsByte;
        }

        /// <summary>Sends the host's S2Fn, takes the request it makes to the equipment PC,
        /// answers it with the code for its ticket and returns the host's reply.</summary>
        private KSecsMessage Relay(int m_Function, KSecsItem m_Body, string m_Prefix, string m_Answer, out string m_Request)
        {
            // The adaptor only answers the host after the equipment PC replies, so the host's send
            // has to run on another task. Otherwise this thread would block before it could
            // answer.
            Host host = cv_Adaptor.OnlineHost();
            EqPc eqpc = cv_Adaptor.EqPc();
            Task<KSecsMessage> reply = Task.Run(() => host.Send(2, m_Function, m_Body));
            m_Request = eqpc.WaitFor(m_Prefix);
            Assert.NotNull(m_Request);
            // The ticket is the third comma-separated field of the forwarded request (index 2).
            // For a request "@QCMD,<cmd>,T,", an answer of "@PCMD,0" is sent as "@PCMD,0,T,",
            // which lets the adaptor match it to the pending host message.
            eqpc.Send(m_Answer + "," + m_Request.Split(',')[2] + ",");
            // Blocks until the host's reply, which carries the acknowledge code the adaptor
            // derived from m_Answer.
            return reply.Result;
        }

        [Fact]
        public void EquipmentPcMessagesAreAnsweredAndTheirValuesReachTheHost()
        {
            EqPc eqpc = cv_Adaptor.EqPc();
            eqpc.Send("@RONL,");
            Assert.Equal("@YONL,", eqpc.WaitFor("@YONL"));
            eqpc.Send("@ROFL,");
            Assert.Equal("@YOFL,", eqpc.WaitFor("@YOFL"));
            eqpc.Send("@RUSER,OP42,");
            Assert.Equal("@YUSER,0,", eqpc.WaitFor("@YUSER"));
            // The lot ID is padded to a fixed 20 characters and the count is sent as the three
            // characters "025", so the values are cut by position rather than by comma.
            eqpc.Send("@RMOIN," + "LOT-A1".PadRight(20) + "025,");
            Assert.Equal("@YMOIN,0,", eqpc.WaitFor("@YMOIN"));

            // SVIDs 6, 7 and 8 read back the user, lot and count just sent. They are trimmed
            // because the stored values keep their padding.
            KSecsItem values = cv_Adaptor.OnlineHost().Send(1, 3, Item.L(Item.U4(6), Item.U4(7), Item.U4(8))).RootItem;
            Assert.Equal("OP42", values.Items[0].AsString.Trim());
            Assert.Equal("LOT-A1", values.Items[1].AsString.Trim());
            Assert.Equal("025", values.Items[2].AsString.Trim());
        }

        [Fact]
        public void ANewEquipmentPcLinkClosesTheOldOne()
        {
            EqPc first = cv_Adaptor.EqPc();
            // Opening a second link should make the adaptor close the first. Disposing the second
            // one at the end of the block leaves no extra link behind.
            using (EqPc second = new EqPc())
            {
                Assert.True(Adaptor.WaitUntil(() => first.Closed));
                second.Send("@RONL,");
                Assert.Equal("@YONL,", second.WaitFor("@YONL"));
            }
        }

        [Fact]
        public void EquipmentPcAlarmIsAckedAndReported()
        {
            Host host = cv_Adaptor.OnlineHost();
            host.ClearPrimaries();
            EqPc eqpc = cv_Adaptor.EqPc();
            // The alarm text follows the literal "EQALM" in the same field. The host expects to
            // receive only "Pump stopped".
            eqpc.Send("@RALARM,EQALMPump stopped,");
            Assert.Equal("@YALARM,0,", eqpc.WaitFor("@YALARM"));

            KSecsItem alarm = host.WaitPrimary(5, 1).RootItem;
            // 0x81 has the high bit 0x80 set together with the low bits 0x01. The alarm is
            // reported as ALID 3 and also raises CEID 50.
            Assert.Equal(0x81, alarm.Items[0].AsByte);
            Assert.Equal(3u, alarm.Items[1].AsU4);
            Assert.Equal("Pump stopped", alarm.Items[2].AsString.Trim());
            Assert.NotNull(host.WaitEvent(50));
        }

        [Fact]
        public void RemoteCommandChecksRefuseUnknownCommandsWrongParametersAndLongBodies()
        {
            Host host = cv_Adaptor.OnlineHost();
            host.ClearPrimaries();
            // An unknown command word is refused with code 1 before any parameter is looked at.
            Assert.Equal(1, Ack(host.Send(2, 41, Command("JUMP"))));

            // PP-SELECT without LOTID and PANEL returns code 3 and lists each missing name with
            // code 1. START with an unexpected SPEED lists it with code 2.
            KSecsItem missing = host.Send(2, 41, Command("PP-SELECT", "PPID", "RCP001")).RootItem;
            Assert.Equal(3, missing.Items[0].AsByte);
            Assert.Equal(new[] { "LOTID:1", "PANEL:1" }, Errors(missing));
            KSecsItem extra = host.Send(2, 41, Command("START", "SPEED", "9")).RootItem;
            Assert.Equal(3, extra.Items[0].AsByte);
            Assert.Equal(new[] { "SPEED:2" }, Errors(extra));
            // LOT_INFO with a PPID is accepted with 0 and goes through without being relayed.
            Assert.Equal(0, Ack(host.Send(2, 41, Command("LOT_INFO", "PPID", "RCP001"))));

            // A body with a third top-level item gets no reply within 3000 ms. The adaptor sends
            // S9F7 (illegal data) instead.
            Assert.Null(host.Send(2, 41, Item.L(Item.A("START"), Item.L(), Item.A("x")), 3000));
            Assert.NotNull(host.WaitPrimary(9, 7));
        }

        [Fact]
        public void LocalAndRemoteCommandsSwitchTheControlStateAndThePlcFlag()
        {
            // Host() rather than OnlineHost(), because the test brings the session online itself
            // with S1F17 and waits for CEID 3 before switching control states.
            Host host = cv_Adaptor.Host();
            host.ClearPrimaries();
            host.Send(1, 17, null);
            Assert.NotNull(host.WaitEvent(3));

            Assert.Equal(0, Ack(host.Send(2, 41, Command("LOCAL"))));
            // The path Items[2].Items[0].Items[1].Items[0] is the first value of the first report
            // in the S6F11. LOCAL raises CEID 2 with 4 there and drops the PLC word to 0. REMOTE
            // raises CEID 3 with 5 and sets the word back to 1.
            Assert.Equal(4u, host.WaitEvent(2).RootItem.Items[2].Items[0].Items[1].Items[0].AsU4);
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 0));
            Assert.Equal(0, Ack(host.Send(2, 41, Command("REMOTE"))));
            Assert.Equal(5u, host.WaitEvent(3).RootItem.Items[2].Items[0].Items[1].Items[0].AsU4);
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 1));
        }

        [Fact]
        public void RunCommandsGoToTheEquipmentPcAndItsAnswerIsReplied()
        {
            string[] commands = { "START", "STOP", "PAUSE", "RESUME" };
            for (int i = 0; i < commands.Length; i++)
            {
                string request;
                // Answers alternate with i % 2: START and PAUSE get 0, which the host sees as 0,
                // while STOP and RESUME get 1, which the host sees as 3.
                KSecsMessage reply = Relay(41, Command(commands[i]), "@QCMD", "@PCMD," + (i % 2), out request);
                // The command word is padded to 49 characters in the forwarded line.
                Assert.StartsWith("@QCMD," + commands[i].PadRight(49) + ",", request);
                Assert.Equal(i % 2 == 0 ? 0 : 3, Ack(reply));
            }
        }

        [Fact]
        public void PpSelectOfAKnownRecipeGoesToTheEquipmentPcAndReportsTheSelectOnce()
        {
            // Word 302 is cleared first so the later change to 1 is a fresh rising edge.
            cv_Adaptor.SetWord(302, 0);
            Host host = cv_Adaptor.OnlineHost();
            string request;
            KSecsMessage reply = Relay(41, Command("PP-SELECT", "PPID", "RCP002", "LOTID", "LOT-B7", "PANEL", "12"), "@QCMD", "@PCMD,0", out request);
            // The PPID and lot are each padded to 20 characters and the panel "12" to 3, after the
            // word SELECT, with no separators between them.
            Assert.StartsWith("@QCMD,SELECT" + "RCP002".PadRight(20) + "LOT-B7".PadRight(20) + "12 ,", request);
            Assert.Equal(0, Ack(reply));

            host.ClearPrimaries();
            // The first rise of word 302 after the select raises CEID 103. The second rise, after
            // a one-second drop, raises nothing within 2000 ms, so the select is reported only
            // once. The word is cleared again afterwards.
            cv_Adaptor.SetWord(302, 1);
            Assert.NotNull(host.WaitEvent(103));
            cv_Adaptor.SetWord(302, 0);
            Thread.Sleep(1000);
            cv_Adaptor.SetWord(302, 1);
            Assert.Null(host.WaitEvent(103, 2000));
            cv_Adaptor.SetWord(302, 0);

            // An unknown recipe is refused with 2 and no Relay is used, because the request is
            // never forwarded to the equipment PC.
            Assert.Equal(2, Ack(host.Send(2, 41, Command("PP-SELECT", "PPID", "RCP999", "LOTID", "LOT-B7", "PANEL", "12"))));
        }

        [Fact]
        public void EquipmentConstantsGoToTheEquipmentPcUnlessAnEcidIsUnknown()
        {
            string request;
            // ECID 30001 with value "120" is forwarded as "1  D200 120   ". An answer of 0 gives
            // the host 0, and an answer of 1 gives 3.
            Assert.Equal(0, Relay(15, Constants(30001), "@QECID", "@PECID,0", out request).RootItem.AsByte);
            Assert.StartsWith("@QECID,1  D200 120   ,", request);
            Assert.Equal(3, Relay(15, Constants(30001), "@QECID", "@PECID,1", out request).RootItem.AsByte);
            // When one ECID in the list (99) is unknown, the whole request is refused with 1
            // before anything is forwarded.
            Assert.Equal(1, cv_Adaptor.OnlineHost().Send(2, 15, Constants(30001, 99)).RootItem.AsByte);
        }

        [Fact]
        public void BusConnectAsksTheEquipmentProgramForStatusVariables()
        {
            Assert.NotNull(cv_Adaptor.Bus().WaitFor("HOST_REQUEST_STATUS_VARIABLE"));
        }

        [Fact]
        public void EquipmentOnlineRequestIsRefusedWithoutHsmsAndElseTakesTheHostOnlineThroughS1F1()
        {
            cv_Adaptor.Host();
            // After the reconnect the host side has no session, so the bus request is refused with
            // Ack 2 and the Tick 8 is echoed back.
            cv_Adaptor.ReconnectHost();
            Bus bus = cv_Adaptor.Bus();
            bus.Send("EQ_ON_LINE_REQUEST", "<Data><Tick>8</Tick></Data>");
            KXmlItem refused = bus.WaitFor("EQ_ON_LINE_REPLY");
            Assert.Equal("8", refused.ItemsByName["Tick"].AsString);
            Assert.Equal("2", refused.ItemsByName["Ack"].AsString);

            Host host = cv_Adaptor.Host();
            // Function 0 means the adaptor aborted S1F3 because the host is not online yet.
            Assert.Equal(0, host.Send(1, 3, Item.L(Item.U4(1))).Function);
            bus.Send("EQ_ON_LINE_REQUEST", "<Data><Tick>7</Tick></Data>");
            Assert.NotNull(host.WaitPrimary(1, 1));
            // Accepting the request sends S1F1 to the host and an S6F11 whose CEID (Items[1]) is 2
            // or 3. After that, S1F3 is answered with function 4.
            Assert.NotNull(host.WaitPrimary(6, 11, m => m.RootItem.Items[1].AsU4 == 2 || m.RootItem.Items[1].AsU4 == 3));
            Assert.Equal(4, host.Send(1, 3, Item.L(Item.U4(1))).Function);
        }

        [Fact]
        public void EquipmentDateTimeRequestIsAnsweredWithTheHostTime()
        {
            Host host = cv_Adaptor.OnlineHost();
            cv_Adaptor.Bus().Send("DATE_TIME_REQUEST", "<Data><Tick>9</Tick></Data>");
            KXmlItem reply = cv_Adaptor.Bus().WaitFor("DATE_TIME_REQUEST_REPLY");
            Assert.Equal("9", reply.ItemsByName["Tick"].AsString);
            // The adaptor's TIME must match the host's clock string exactly, and the Tick 9 comes
            // back unchanged.
            Assert.Equal(host.HostTime, reply.ItemsByName["TIME"].AsString);
        }

        [Fact]
        public void EquipmentEventReportsGoToTheHostAndLoginsNeedUserAndPassword()
        {
            Host host = cv_Adaptor.OnlineHost();
            host.ClearPrimaries();
            Bus bus = cv_Adaptor.Bus();
            bus.Send("EQ_EVENT_REPORT", EventReport(101, "1", "5"));
            Assert.NotNull(host.WaitEvent(101));
            // SV 2013 carries the user and 2014 the password. CEID 6 with both present reaches the
            // host.
            bus.Send("EQ_EVENT_REPORT", EventReport(6, "2013", "OP42", "2014", "secret1"));
            Assert.NotNull(host.WaitEvent(6));

            // A login without SV 2014 and one with a password of the wrong length are both turned
            // back to the equipment program as HOST_MESSAGE_SEND warnings.
            bus.Send("EQ_EVENT_REPORT", EventReport(12, "2013", "OP42"));
            Assert.Equal("Warning! User name or pass is empty!", bus.WaitFor("HOST_MESSAGE_SEND").ItemsByName["TEXT"].AsString);
            bus.Send("EQ_EVENT_REPORT", EventReport(13, "2013", "OP42", "2014", "abc"));
            Assert.Equal("Warning! Password length error!", bus.WaitFor("HOST_MESSAGE_SEND").ItemsByName["TEXT"].AsString);
            // Neither refused login (CEID 12 or 13) reaches the host as an S6F11 within 1000 ms.
            Assert.Null(host.WaitPrimary(6, 11, m => m.RootItem.Items[1].AsU4 >= 12, 1000));
        }
    }
}
