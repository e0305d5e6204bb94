/*
 * Exercises how the adaptor stores and uses the host's definitions: reports (S2F33), event links
 * (S2F35), event enables (S2F37), traces (S2F23), equipment constants and alarm enables.
 * Definitions sent from the host are checked by reloading the adaptor's XML files from its config
 * folder, so each assertion sees what was written to disk. Their effect is checked through the
 * S6F11 and S6F1 messages that follow. Most requests share a body shape of L[U4 0, L[entries]],
 * built by Body and Report.
 */
using System.Linq;
using System.Xml.Linq;
using KgsCommon;
using Xunit;

namespace SecsAdaptor.Tests
{
    /// <summary>Report and event definitions, event reports, trace, equipment
    /// constants, alarms.</summary>
    public class HostReportTests : IClassFixture<ProgramFixture>
    {
        private readonly Adaptor cv_Adaptor;

        public HostReportTests(ProgramFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
        }

        /// <summary>
        /// Report(100, 1001, 4) gives L[U4 100, L[U4 1001, U4 4]]. The same shape serves S2F35,
        /// with a CEID in place of the report ID and report IDs as the list.
        /// </summary>
        private static KSecsItem Report(uint m_Id, params uint[] m_Ids)
        {
            return Item.L(Item.U4(m_Id), Item.L(m_Ids.Select(id => Item.U4(id)).ToArray()));
        }

        private static KSecsItem Body(params KSecsItem[] m_Entries)
        {
            return Item.L(Item.U4(0), Item.L(m_Entries));
        }

        /// <summary>
        /// Builds L[Bool enable, L[CEID...]]. An empty CEID list applies the flag to every event
        /// the test checks.
        /// </summary>
        private static KSecsItem CeidList(bool m_Enable, params uint[] m_Ceids)
        {
            return Item.L(Item.Bool(m_Enable), Item.L(m_Ceids.Select(id => Item.U4(id)).ToArray()));
        }

        /// <summary>
        /// Reloads the file on every call and returns the first root child whose ID attribute
        /// matches. It returns null if there is none, which the delete tests rely on.
        /// </summary>
        private XElement Entry(string m_File, string m_Id)
        {
            return XDocument.Load(cv_Adaptor.Config("id_table/" + m_File)).Root.Elements().FirstOrDefault(e => (string)e.Attribute("ID") == m_Id);
        }

        private uint[] Ids(string m_File, string m_Id)
        {
            // Takes the ID list from the last child element of the entry and parses each inner
            // element as a uint. Calling it for a missing entry throws.
            return Entry(m_File, m_Id).Elements().Last().Elements().Select(e => uint.Parse(e.Value)).ToArray();
        }

        private string Trigger(string m_Ceid)
        {
            XDocument layout = XDocument.Load(cv_Adaptor.Config("id_table/EventLayout.xml"));
            // Returns the Trigger attribute of the CEID under CEIDs in EventLayout.xml: "1" when
            // enabled, "0" when disabled.
            return (string)layout.Root.Element("CEIDs").Elements().First(e => (string)e.Attribute("ID") == m_Ceid).Attribute("Trigger");
        }

        private string AlarmEnable(string m_Id)
        {
            return (string)XDocument.Load(cv_Adaptor.Config("Alarm.xml")).Descendants("Item").First(e => (string)e.Attribute("ID") == m_Id).Attribute("Enable");
        }

        private static byte Ack(KSecsMessage m_Reply)
        {
            return m_Reply.RootItem.AsByte;
        }

        /// <summary>Report 100 of Temperature and Clock linked to CEID 3, which S1F17 raises.</summary>
        private void LinkReportToOnlineEvent(Host m_Host)
        {
            // Report 1 is linked to CEID 3 without being defined here, so it must already exist in
            // the adaptor's definitions.
            Assert.Equal(0, Ack(m_Host.Send(2, 33, Body(Report(100, 1001, 4)))));
            Assert.Equal(0, Ack(m_Host.Send(2, 35, Body(Report(3, 100, 1)))));
            Assert.Equal(0, Ack(m_Host.Send(2, 37, CeidList(true, 3))));
        }

        [Fact]
        public void S2F33DefinesReplacesClearsAndDeletesReports()
        {
            Host host = cv_Adaptor.OnlineHost();
            Assert.Equal(0, Ack(host.Send(2, 33, Body(Report(100, 1001, 1002), Report(101, 6)))));
            Assert.Equal(new uint[] { 1001, 1002 }, Ids("HostReportDef.xml", "100"));
            Assert.Equal(new uint[] { 6 }, Ids("HostReportDef.xml", "101"));

            // Sending report 100 again replaces its list, and sending it with no IDs clears the
            // list while keeping the entry.
            Assert.Equal(0, Ack(host.Send(2, 33, Body(Report(100, 4)))));
            Assert.Equal(new uint[] { 4 }, Ids("HostReportDef.xml", "100"));
            Assert.Equal(0, Ack(host.Send(2, 33, Body(Report(100)))));
            Assert.Empty(Ids("HostReportDef.xml", "100"));

            // An empty body deletes every report definition, so 101 is gone.
            Assert.Equal(0, Ack(host.Send(2, 33, Body())));
            Assert.Null(Entry("HostReportDef.xml", "101"));

            host.ClearPrimaries();
            // A third top-level item gets no reply within 3000 ms, only S9F7, and report 102 is
            // never stored.
            Assert.Null(host.Send(2, 33, Item.L(Item.U4(0), Item.L(Report(102, 1)), Item.U4(1)), 3000));
            Assert.NotNull(host.WaitPrimary(9, 7));
            Assert.Null(Entry("HostReportDef.xml", "102"));
        }

        [Fact]
        public void S2F35LinksReportsAndRefusesAnUnknownCeid()
        {
            Host host = cv_Adaptor.OnlineHost();
            Assert.Equal(0, Ack(host.Send(2, 33, Body(Report(110, 1002)))));
            Assert.Equal(0, Ack(host.Send(2, 35, Body(Report(4, 110, 1)))));
            Assert.Equal(new uint[] { 110, 1 }, Ids("HostCeidDef.xml", "4"));

            // A single unknown CEID (999) refuses the whole request with 1. The valid link for
            // CEID 4 in the same request is not applied either, and CEID 4 keeps [110, 1].
            Assert.Equal(1, Ack(host.Send(2, 35, Body(Report(4, 2), Report(999, 110)))));
            Assert.Equal(new uint[] { 110, 1 }, Ids("HostCeidDef.xml", "4"));
            Assert.Null(Entry("HostCeidDef.xml", "999"));
        }

        [Fact]
        public void S2F37EnablesAndDisablesListedOrAllEvents()
        {
            Host host = cv_Adaptor.OnlineHost();
            // Disabling CEIDs 4 and 14 and then enabling only 4 leaves 14 disabled, so only the
            // listed CEIDs change.
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(false, 4, 14))));
            Assert.Equal("0", Trigger("4"));
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(true, 4))));
            Assert.Equal("1", Trigger("4"));
            Assert.Equal("0", Trigger("14"));

            // An empty list disables CEIDs 1 to 14 but leaves CEID 30 at "1".
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(false))));
            Assert.All(Enumerable.Range(1, 14), c => Assert.Equal("0", Trigger(c.ToString())));
            Assert.Equal("1", Trigger("30"));
            // Re-enables everything so later tests can see their events.
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(true))));
            Assert.All(Enumerable.Range(1, 14), c => Assert.Equal("1", Trigger(c.ToString())));
        }

        [Fact]
        public void EnabledEventsAreReportedWithTheirLinkedReports()
        {
            Host host = cv_Adaptor.OnlineHost();
            LinkReportToOnlineEvent(host);
            cv_Adaptor.SetWord(100, 25);
            // The test waits until SVID 1001 reads 25, so the event is reported with the new word
            // value rather than an older one.
            Assert.True(Adaptor.WaitUntil(() => host.Send(1, 3, Item.L(Item.U4(1001))).RootItem.Items[0].AsI4 == 25));
            host.ClearPrimaries();

            Assert.Equal(0, Ack(host.Send(1, 17, null)));
            KSecsItem body = host.WaitEvent(3).RootItem;
            Assert.Equal(0u, body.Items[0].AsU4);
            // CEID 3 carries two reports: report 100 with Temperature (I4 25) and the clock (14
            // digits), then report 1.
            Assert.Equal(2, body.Items[2].ItemNumber);
            KSecsItem report = body.Items[2].Items[0];
            Assert.Equal(100u, report.Items[0].AsU4);
            Assert.Equal(25, report.Items[1].Items[0].AsI4);
            Assert.Matches("^[0-9]{14}$", report.Items[1].Items[1].AsString);
            Assert.Equal(1u, body.Items[2].Items[1].Items[0].AsU4);

            // With CEID 3 disabled, going online still succeeds but no event arrives within 2000
            // ms. The CEID is enabled again at the end.
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(false, 3))));
            Assert.Equal(0, Ack(host.Send(1, 17, null)));
            Assert.Null(host.WaitEvent(3, 2000));
            Assert.Equal(0, Ack(host.Send(2, 37, CeidList(true, 3))));
        }

        [Fact]
        public void S6F15AndS6F19AnswerEventAndReportData()
        {
            Host host = cv_Adaptor.OnlineHost();
            LinkReportToOnlineEvent(host);
            // S6F16 holds the CEID at Items[1] and report 100 with its two linked values, without
            // any PLC change being needed.
            KSecsItem body = host.Send(6, 15, Item.U4(3)).RootItem;
            Assert.Equal(3u, body.Items[1].AsU4);
            Assert.Equal(100u, body.Items[2].Items[0].Items[0].AsU4);
            Assert.Equal(2, body.Items[2].Items[0].Items[1].ItemNumber);

            // S6F20 returns the values of report 100 on their own, as a list of two with
            // Temperature first as I4.
            KSecsMessage values = host.Send(6, 19, Item.U4(100));
            Assert.Equal(20, values.Function);
            Assert.Equal(2, values.RootItem.ItemNumber);
            Assert.Equal(KSecsItemType.Integer4, values.RootItem.Items[0].ItemType);
        }

        /// <summary>
        /// Builds L[TRID, DSPER, TOTSMP, REPGSZ, L[SVID...]] for S2F23.
        /// </summary>
        private static KSecsItem Trace(uint m_Trid, string m_Dsper, uint m_Totsmp, uint m_Repgsz, params uint[] m_Svids)
        {
            return Item.L(Item.U4(m_Trid), Item.A(m_Dsper), Item.U4(m_Totsmp), Item.U4(m_Repgsz), Item.L(m_Svids.Select(id => Item.U4(id)).ToArray()));
        }

        [Fact]
        public void S2F23TraceSendsS6F1GroupsUntilTotsmpAndStops()
        {
            Host host = cv_Adaptor.OnlineHost();
            host.ClearPrimaries();
            // With TOTSMP 4 and REPGSZ 2, two S6F1 messages arrive. The first has sample number 2
            // and 4 values (2 samples × 2 SVIDs), the second has sample number 4, and then nothing
            // more arrives within 3000 ms.
            Assert.Equal(0, Ack(host.Send(2, 23, Trace(1, "000001", 4, 2, 1001, 1002))));
            KSecsItem first = host.WaitPrimary(6, 1, m => m.RootItem.Items[0].AsU4 == 1).RootItem;
            Assert.Equal(2u, first.Items[1].AsU4);
            // The S6F1 sample time has 16 digits, unlike the 14-digit clock.
            Assert.Matches("^[0-9]{16}$", first.Items[2].AsString);
            Assert.Equal(4, first.Items[3].ItemNumber);
            Assert.Equal(4u, host.WaitPrimary(6, 1, m => m.RootItem.Items[0].AsU4 == 1).RootItem.Items[1].AsU4);
            Assert.Null(host.WaitPrimary(6, 1, m => m.RootItem.Items[0].AsU4 == 1, 3000));

            Assert.Equal(0, Ack(host.Send(2, 23, Trace(2, "000001", 100, 1, 1001))));
            Assert.NotNull(host.WaitPrimary(6, 1, m => m.RootItem.Items[0].AsU4 == 2));
            // Sending trace 2 again with TOTSMP 0 stops it. ClearPrimaries drops any S6F1 that was
            // already queued, so only a new one would fail the check.
            Assert.Equal(0, Ack(host.Send(2, 23, Trace(2, "000001", 0, 1, 1001))));
            host.ClearPrimaries();
            Assert.Null(host.WaitPrimary(6, 1, m => m.RootItem.Items[0].AsU4 == 2, 3000));
        }

        [Fact]
        public void S2F23RefusesBadTraces()
        {
            Host host = cv_Adaptor.OnlineHost();
            // The rejections are: a 4-character DSPER, a zero period and REPGSZ 0 each give 3; an
            // unknown SVID gives 128; a repeated SVID gives 115; stopping (TOTSMP 0) a TRID that
            // was never started gives 119.
            Assert.Equal(3, Ack(host.Send(2, 23, Trace(5, "0001", 4, 1, 1001))));
            Assert.Equal(3, Ack(host.Send(2, 23, Trace(5, "000000", 4, 1, 1001))));
            Assert.Equal(3, Ack(host.Send(2, 23, Trace(5, "000001", 4, 0, 1001))));
            Assert.Equal(128, Ack(host.Send(2, 23, Trace(5, "000001", 4, 1, 9999))));
            Assert.Equal(115, Ack(host.Send(2, 23, Trace(5, "000001", 4, 1, 1001, 1001))));
            Assert.Equal(119, Ack(host.Send(2, 23, Trace(77, "000001", 0, 1, 1001))));
        }

        [Fact]
        public void S2F13AndS2F29AnswerEquipmentConstants()
        {
            Host host = cv_Adaptor.OnlineHost();
            cv_Adaptor.SetWord(200, 150);
            cv_Adaptor.SetWord(201, 10);
            cv_Adaptor.SetWord(202, 300);
            // The test waits until ECID 30001 reads word 200's value, 150. An empty list returns
            // only this one constant.
            Assert.True(Adaptor.WaitUntil(() => host.Send(2, 13, Item.L(Item.U4(30001))).RootItem.Items[0].AsU4 == 150));
            KSecsItem all = host.Send(2, 13, Item.L()).RootItem;
            Assert.Equal(1, all.ItemNumber);
            Assert.Equal(150u, all.Items[0].AsU4);

            KSecsItem info = host.Send(2, 29, Item.L(Item.U4(30001))).RootItem.Items[0];
            Assert.Equal(30001u, info.Items[0].AsU4);
            // S2F30 gives ECID, then name, word 201 (10), word 202 (300), word 200's 150 and the
            // unit, compared as trimmed strings. An unknown ECID returns an empty list.
            Assert.Equal(new[] { "ConveyorSpeed", "10", "300", "150", "mm/s" }, Enumerable.Range(1, 5).Select(i => info.Items[i].AsString.Trim()));
            Assert.Equal(0, host.Send(2, 29, Item.L(Item.U4(30099))).RootItem.ItemNumber);
        }

        [Fact]
        public void S5F3EnablesAlarmsAndS5F5S5F7ListThem()
        {
            Host host = cv_Adaptor.OnlineHost();
            // ALED 0x80 with an empty ALID list enables every alarm. 0 with ALID 2 disables only
            // alarm 2, and an unknown ALID 99 is refused with 1.
            Assert.Equal(0, Ack(host.Send(5, 3, Item.L(Item.B(0x80), Item.U4()))));
            Assert.Equal(0, Ack(host.Send(5, 3, Item.L(Item.B(0), Item.U4(2)))));
            Assert.Equal("0", AlarmEnable("2"));
            Assert.Equal("1", AlarmEnable("1"));
            Assert.Equal(1, Ack(host.Send(5, 3, Item.L(Item.B(0x80), Item.U4(99)))));

            KSecsItem one = host.Send(5, 5, Item.U4(2)).RootItem;
            Assert.Equal(1, one.ItemNumber);
            // ALCD 0x01 for alarm 2 is the disabled alarm's code without the 0x80 bit. An empty
            // ALID list returns all 3 alarms.
            Assert.Equal(0x01, one.Items[0].Items[0].AsByte);
            Assert.Equal("Over temperature", one.Items[0].Items[2].AsString.Trim());
            Assert.Equal(3, host.Send(5, 5, Item.U4()).RootItem.ItemNumber);
            KSecsItem enabled = host.Send(5, 7, null).RootItem;
            // S5F8 lists only the enabled alarms, 1 and 3.
            Assert.Equal(new uint[] { 1, 3 }, Enumerable.Range(0, enabled.ItemNumber).Select(i => enabled.Items[i].Items[1].AsU4));

            // Turns every alarm back on so the shared adaptor keeps its starting state.
            Assert.Equal(0, Ack(host.Send(5, 3, Item.L(Item.B(0x80), Item.U4()))));
            Assert.Equal("1", AlarmEnable("2"));
        }
    }
}
