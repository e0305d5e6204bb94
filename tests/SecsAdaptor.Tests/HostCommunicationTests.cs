/*
 * Exercises the adaptor's host session: establishing communication, the online/offline switch,
 * status variable values and names, date and time, loopback and terminal messages. Each test sends
 * SECS-II messages through the fixture's Host and checks the reply function, the item types and
 * values, and any event or stream 9 message the adaptor sends back.
 */
using System.Text.RegularExpressions;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>Host communication, online/offline, status variables, time, loopback,
    /// terminal messages.</summary>
    public class HostCommunicationTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// Shared through the class fixture, so a test that takes the host offline turns it back
        /// online before it ends.
        /// </summary>
        private readonly Adaptor cv_Adaptor;

        public HostCommunicationTests(ProgramFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
        }

        /// <summary>
        /// Reads value m_Value of report m_Report from an S6F11 laid out as L[DATAID, CEID,
        /// L[L[RPTID, L[values]]]]. ReportValue(e, 0, 0) is the first value of the first report.
        /// </summary>
        private static uint ReportValue(KSecsMessage m_Event, int m_Report, int m_Value)
        {
            return m_Event.RootItem.Items[2].Items[m_Report].Items[1].Items[m_Value].AsU4;
        }

        [Fact]
        public void S1F1AnswersModelAndSoftwareRevision()
        {
            KSecsMessage reply = cv_Adaptor.Host().Send(1, 1, null);
            Assert.Equal(2, reply.Function);
            // Model and revision are compared after trimming because they may arrive padded.
            Assert.Equal("SECSADPT", reply.RootItem.Items[0].AsString.Trim());
            Assert.Equal("1.0.0", reply.RootItem.Items[1].AsString.Trim());
        }

        [Fact]
        public void S1F17AndS1F15SwitchTheHostOnlineAndOffline()
        {
            Host host = cv_Adaptor.Host();
            host.ClearPrimaries();
            Assert.Equal(0, host.Send(1, 17, null).RootItem.AsByte);
            // Going online raises CEID 3 carrying 5, and S1F3 is then answered with function 4.
            Assert.Equal(5u, ReportValue(host.WaitEvent(3), 0, 0));
            Assert.Equal(4, host.Send(1, 3, Item.L(Item.U4(1))).Function);

            Assert.Equal(0, host.Send(1, 15, null).RootItem.AsByte);
            // Going offline raises CEID 1 carrying 3. After that S1F3 is aborted with function 0,
            // while S1F1 is still answered with 2.
            Assert.Equal(3u, ReportValue(host.WaitEvent(1), 0, 0));
            KSecsMessage aborted = host.Send(1, 3, Item.L(Item.U4(1)));
            Assert.Equal(0, aborted.Function);
            Assert.Equal(2, host.Send(1, 1, null).Function);
            // Brings the host back online for the tests that follow.
            Assert.Equal(0, host.Send(1, 17, null).RootItem.AsByte);
        }

        [Fact]
        public void S1F3AnswersTypedValuesAndS1F11TheirNames()
        {
            Host host = cv_Adaptor.OnlineHost();
            // SVID 1001 comes back as I4 and 7 as ASCII. The unknown 9999 still gets a slot, an
            // empty U4, so reply positions line up with the request.
            KSecsMessage reply = host.Send(1, 3, Item.L(Item.U4(1001), Item.U4(7), Item.U4(9999)));
            Assert.Equal(3, reply.RootItem.ItemNumber);
            Assert.Equal(KSecsItemType.Integer4, reply.RootItem.Items[0].ItemType);
            Assert.Equal(KSecsItemType.Ascii, reply.RootItem.Items[1].ItemType);
            Assert.Equal(KSecsItemType.UInteger4, reply.RootItem.Items[2].ItemType);
            Assert.Equal(0, reply.RootItem.Items[2].ItemNumber);
            // An empty SVID list asks for all 14 status variables. The same holds for S1F11 names.
            Assert.Equal(14, host.Send(1, 3, Item.L()).RootItem.ItemNumber);

            KSecsItem names = host.Send(1, 11, Item.L(Item.U4(1001))).RootItem;
            // Each S1F12 entry is L[SVID, name, unit].
            Assert.Equal(1001u, names.Items[0].Items[0].AsU4);
            Assert.Equal("Temperature", names.Items[0].Items[1].AsString.Trim());
            Assert.Equal("C", names.Items[0].Items[2].AsString.Trim());
            Assert.Equal(14, host.Send(1, 11, Item.L()).RootItem.ItemNumber);
        }

        [Fact]
        public void DateAndTimeAreReportedAndSetOnTheEquipmentPC()
        {
            Host host = cv_Adaptor.OnlineHost();
            // S2F17 answers the clock as exactly 14 digits.
            Assert.Matches(new Regex("^[0-9]{14}$"), host.Send(2, 17, null).RootItem.AsString);

            EqPc eqpc = cv_Adaptor.EqPc();
            // A 14-character time is accepted and forwarded to the equipment PC as
            // "@QTIME,<time>,". A 13-character one is refused with 1.
            Assert.Equal(0, host.Send(2, 31, Item.A("20240105133000")).RootItem.AsByte);
            Assert.Equal("@QTIME,20240105133000,", eqpc.WaitFor("@QTIME"));
            Assert.Equal(1, host.Send(2, 31, Item.A("2024010513300")).RootItem.AsByte);
        }

        [Fact]
        public void S2F25IsEchoed()
        {
            // The mixed body of ASCII and a two-value U4 array checks that S2F26 returns each item
            // with its type and values intact.
            KSecsItem body = Item.L(Item.A("loop"), Item.U4(7, 8));
            KSecsMessage reply = cv_Adaptor.OnlineHost().Send(2, 25, body);
            Assert.Equal(26, reply.Function);
            Assert.Equal("loop", reply.RootItem.Items[0].AsString);
            Assert.Equal(new uint[] { 7, 8 }, reply.RootItem.Items[1].AsU4s);
        }

        [Fact]
        public void TerminalMessagesAreAcknowledgedAndReported()
        {
            Host host = cv_Adaptor.OnlineHost();
            host.ClearPrimaries();
            // S10F3 is acknowledged with 0 and raises CEID 30.
            Assert.Equal(0, host.Send(10, 3, Item.L(Item.B(1), Item.A("Hello"))).RootItem.AsByte);
            Assert.NotNull(host.WaitEvent(30));

            // A 31001-character text is still acknowledged with 0, but the adaptor also sends
            // S9F11 (data too long).
            Assert.Equal(0, host.Send(10, 3, Item.L(Item.B(1), Item.A(new string('x', 31001)))).RootItem.AsByte);
            Assert.NotNull(host.WaitPrimary(9, 11));

            Assert.Equal(0, host.Send(10, 5, Item.L(Item.B(1), Item.L(Item.A("a"), Item.A("b")))).RootItem.AsByte);
            // An extra top-level item after the line list gets no S10F6 within 3000 ms, only S9F7.
            Assert.Null(host.Send(10, 5, Item.L(Item.B(1), Item.L(Item.A("a")), Item.A("extra")), 3000));
            Assert.NotNull(host.WaitPrimary(9, 7));
        }
    }
}
