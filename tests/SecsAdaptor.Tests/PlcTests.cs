/*
 * Tests the PLC side of the adaptor by writing words into the PLC memory file through the shared
 * Adaptor and watching what reaches the host link and the equipment PC. Each test takes an online
 * host from the fixture's single running program and first sets its words to a known level. It
 * then changes them and waits for the S1F4 values, S6F11 events, S5F1 alarms or the words the
 * adaptor writes back. All tests share one program and one memory file, so each resets its own
 * words and clears queued host primaries before the edge it checks.
 */
using System.Threading;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>The program with one more IOLIST signal, of the Exposure type.</summary>
    public class PlcFixture : ProgramFixture
    {
        /// <summary>
        /// Adds an Exposure IOLIST item on port 104, reported as SVID 1006, and declares VID 1006
        /// as F4 in the event layout, by inserting text just before each closing tag.
        /// </summary>
        public PlcFixture() : base(m_Adaptor => m_Adaptor
            .Edit("PLCIO.xml", "</IOLIST>", "<Item Name=\"Exposure\" SVID=\"1006\" Port=\"104\" Length=\"1\" Type=\"Exposure\" Scale=\"1\" Round=\"1\" /></IOLIST>")
            .Edit("id_table/EventLayout.xml", "</VIDs>\n  <RPTs>", "<VID ID=\"1006\" Name=\"Exposure\" Unit=\"\" KGS_TYPE=\"F4\" /></VIDs>\n  <RPTs>"))
        {
        }
    }

    /// <summary>The PLC: IOLIST values, EVENT words, ALARMLIST words, the local/remote word 12100
    /// and the lock word, played by writing the PLC memory file.</summary>
    public class PlcTests : IClassFixture<PlcFixture>
    {
        private readonly Adaptor cv_Adaptor;

        public PlcTests(PlcFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
        }

        // Sets words and gives the PLC kernel time to poll them.
        private void Set(params int[] m_PortValues)
        {
            // Arguments are read as port/value pairs, so an odd count throws at the last index.
            for (int i = 0; i < m_PortValues.Length; i += 2)
                cv_Adaptor.SetWord(m_PortValues[i], m_PortValues[i + 1]);
            Thread.Sleep(300);
        }

        /// <summary>
        /// An S6F11 body is {DATAID, CEID, reports} and each report is {RPTID, values}, so this
        /// returns the value list of report m_Report.
        /// </summary>
        private static KSecsItem Report(KSecsMessage m_Event, int m_Report)
        {
            return m_Event.RootItem.Items[2].Items[m_Report].Items[1];
        }

        private static KSecsItem Param(string m_Name, string m_Value)
        {
            return Item.L(Item.A(m_Name), Item.A(m_Value));
        }

        // S2F41; returns HCACK.
        private static int Command(Host m_Host, string m_Rcmd, params KSecsItem[] m_Params)
        {
            // The body is {RCMD, {CPNAME, CPVAL}...} built from Param pairs; Items[0] of the S2F42
            // reply is HCACK, which is 0 when accepted.
            return m_Host.Send(2, 41, Item.L(Item.A(m_Rcmd), Item.L(m_Params))).RootItem.Items[0].AsByte;
        }

        private void AssertControlState(KSecsMessage m_Event, uint m_State)
        {
            Assert.NotNull(m_Event);
            // The control state is the first value of the event's first report; the tests expect 4
            // after going local and 5 after going remote.
            Assert.Equal(m_State, Report(m_Event, 0).Items[0].AsU4);
        }

        [Fact]
        public void IolistValuesReachS1F4AndEventReports()
        {
            Host host = cv_Adaptor.OnlineHost();
            // Holds event word 301 low so the later write of 1 is a rising edge.
            Set(301, 0);
            // Temperature D(1) 1234, Counter D(2) low word first, Pressure S scale 100 round 1,
            // Exposure 0..65535 onto -100..100 (scale 1, round 1).
            Set(104, 49151, 100, 1234, 101, 2, 102, 1, 103, 1000);
            KSecsItem values = null;
            Assert.True(Adaptor.WaitUntil(() =>
            {
                values = host.Send(1, 3, Item.L(Item.U4(1001), Item.U4(1002), Item.U4(1003), Item.U4(1006))).RootItem;
                // Polls S1F3 until the temperature arrives, since the kernel may not have polled
                // yet; the last reply stays in values.
                return values.Items[0].AsI4 == 1234;
            }));
            // Counter is two words, low first: 2 + 1 × 65536 = 65538.
            Assert.Equal(65538u, values.Items[1].AsU4);
            Assert.Equal(1.5, values.Items[2].AsF4, 3);
            // 49151 of 65535 is 0.75 of the range, and -100 + 0.75 × 200 = 50.
            Assert.Equal(50.0, values.Items[3].AsF4, 3);

            host.ClearPrimaries();
            // The rising edge on word 301 raises CEID 102, whose first report carries the same
            // values that S1F4 returned.
            Set(301, 1);
            KSecsItem report = Report(host.WaitEvent(102), 0);
            Assert.Equal(1234, report.Items[0].AsI4);
            Assert.Equal(65538u, report.Items[1].AsU4);
            Assert.Equal(1.5, report.Items[2].AsF4, 3);
        }

        [Fact]
        public void EventWordsReportTheirCeidAndPPSelectCompletedOnlyWhilePending()
        {
            Host host = cv_Adaptor.OnlineHost();
            EqPc eqpc = cv_Adaptor.EqPc();
            // Both event words start low so that setting them to 1 is an edge.
            Set(300, 0, 302, 0);
            host.ClearPrimaries();
            Set(300, 1);
            Assert.NotNull(host.WaitEvent(101));

            Set(302, 1);
            // Word 302 raises CEID 103 only while a PP-SELECT is pending, so with none pending
            // nothing arrives within 1.5 s.
            Assert.Null(host.WaitEvent(103, 1500));
            Set(302, 0);

            // The equipment PC answer must be running before S2F41 is sent, because Command blocks
            // until S2F42 and the adaptor replies only after the equipment PC answers; the third
            // comma field of the SELECT query is echoed back in @PCMD with result 0.
            Thread answer = new Thread(() =>
            {
                string select = eqpc.WaitFor("@QCMD,SELECT");
                if (select != null)
                    eqpc.Send("@PCMD,0," + select.Split(',')[2] + ",");
            });
            answer.Start();
            int ack = Command(host, "PP-SELECT", Param("PPID", "RCP001"), Param("LOTID", "LOT1"), Param("PANEL", "1"));
            answer.Join();
            Assert.Equal(0, ack);
            Set(302, 1);
            Assert.NotNull(host.WaitEvent(103));
            Set(302, 0);
            // One CEID 103 uses up the pending select, so a fresh edge on 302 stays silent.
            Set(302, 1);
            Assert.Null(host.WaitEvent(103, 1500));
        }

        [Fact]
        public void AlarmWordsSetAndClearEnabledAlarms()
        {
            Host host = cv_Adaptor.OnlineHost();
            // S5F3 with ALED 0x80 enables ALID 2; the reply byte is ACKC5, 0 when accepted.
            Assert.Equal(0, host.Send(5, 3, Item.L(Item.B(0x80), Item.U4(2))).RootItem.AsByte);
            Set(401, 0);
            host.ClearPrimaries();

            Set(401, 1);
            KSecsItem set = host.WaitPrimary(5, 1).RootItem;
            // ALCD 0x81 is the set bit 0x80 plus category 1; the matching clear below carries
            // 0x01.
            Assert.Equal(0x81, set.Items[0].AsByte);
            Assert.Equal(2u, set.Items[1].AsU4);
            Assert.Equal("Over temperature", set.Items[2].AsString.Trim());
            // Event 50 follows the set and event 51 the clear, each with the ALID as the first
            // report value.
            Assert.Equal(2u, Report(host.WaitEvent(50), 0).Items[0].AsU4);

            Set(401, 0);
            KSecsItem clear = host.WaitPrimary(5, 1).RootItem;
            Assert.Equal(0x01, clear.Items[0].AsByte);
            Assert.Equal(2u, clear.Items[1].AsU4);
            Assert.NotNull(host.WaitEvent(51));

            // Disabling ALID 2 with ALED 0 stops both the S5F1 messages and the events for a full
            // set/clear cycle.
            Assert.Equal(0, host.Send(5, 3, Item.L(Item.B(0), Item.U4(2))).RootItem.AsByte);
            Set(401, 1);
            Set(401, 0);
            Assert.Null(host.WaitPrimary(5, 1, null, 1500));
            Assert.Null(host.WaitEvent(50, 100));
            Assert.Null(host.WaitEvent(51, 100));
        }

        [Fact]
        public void LocalRemoteWordSwitchesTheControlStateAndFollowsIt()
        {
            // The word starts at local, so going online must itself write 1 (remote), which the
            // wait confirms.
            cv_Adaptor.SetWord(Adaptor.LocalRemoteWord, 0);
            Host host = cv_Adaptor.OnlineHost();
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 1));
            host.ClearPrimaries();

            // A PLC write of 0 gives event 2 and state 4; a write of 1 gives event 3 and state 5.
            cv_Adaptor.SetWord(Adaptor.LocalRemoteWord, 0);
            AssertControlState(host.WaitEvent(2), 4);
            cv_Adaptor.SetWord(Adaptor.LocalRemoteWord, 1);
            AssertControlState(host.WaitEvent(3), 5);

            Assert.Equal(0, Command(host, "LOCAL"));
            AssertControlState(host.WaitEvent(2), 4);
            // The LOCAL command writes the word back to 0, and that write must not be read as a
            // PLC switch, so no event 3 follows within 600 ms.
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 0));
            Assert.Null(host.WaitEvent(3, 600));
        }

        [Fact]
        public void GoingRemoteLocksThePlc()
        {
            // The lock word is cleared by hand before each step so every wait proves a fresh write
            // of 1: on going online, on REMOTE, and when the PLC word turns remote.
            cv_Adaptor.SetWord(Adaptor.LockWord, 0);
            Host host = cv_Adaptor.OnlineHost();
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LockWord) == 1));

            Assert.Equal(0, Command(host, "LOCAL"));
            cv_Adaptor.SetWord(Adaptor.LockWord, 0);
            Assert.Equal(0, Command(host, "REMOTE"));
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LockWord) == 1));

            Assert.Equal(0, Command(host, "LOCAL"));
            cv_Adaptor.SetWord(Adaptor.LockWord, 0);
            host.ClearPrimaries();
            cv_Adaptor.SetWord(Adaptor.LocalRemoteWord, 1);
            Assert.NotNull(host.WaitEvent(3));
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LockWord) == 1));
        }
    }
}
