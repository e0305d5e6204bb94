/*
 * Drives the real MainForm inside the test process. The fixture points the working directory and
 * config paths at a fresh Adaptor copy, runs the form on its own STA thread, and waits for the
 * form to show and for HSMS to come up. Tests click menu items through Act, which answers any
 * argument dialog by filling its text boxes. They then check what reaches the host, the equipment
 * PC, the PLC words, the ini file or the form's own windows. Every read or change of a control
 * goes through OnUI, since WinForms controls may only be touched on the thread that created them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using KgsCommon;
using Xunit;
using ZALBETOR;

namespace SecsAdaptor.Tests
{
    /// <summary>
    /// The main window, run in this process on its own UI thread with its layout in a fresh copy
    /// (the program's config paths pointed there), as the operator uses it: menu items and the
    /// argument dialog. PLC recipe 1 is named RCP002 before the start.
    /// </summary>
    public class WindowFixture : IDisposable
    {
        public readonly Adaptor Adaptor = new Adaptor();
        public MainForm Form;

        public WindowFixture()
        {
            Adaptor.SetText(1100, "RCP002");
            // The working directory and config paths must be set before MainForm is created on the
            // UI thread, so that it reads this copy's config.
            Environment.CurrentDirectory = Path.Combine(Adaptor.Root, "bin");
            Common.PATH_MODULE_CONFIGS = Path.Combine(Adaptor.Root, "config") + "/";
            Common.PATHNAME_MODULE_INI = Common.PATH_MODULE_CONFIGS + "SecsAdaptor.ini";
            // Set from the UI thread once the form is shown; the constructor waits up to a minute
            // for it, then for HSMS.
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // WinForms needs an STA thread, and a background thread does not keep the test process
            // alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.WaitOne(60000);
            Adaptor.WaitForHsms();
        }

        public void Dispose()
        {
            // Closes the form on its own thread before the program copy is disposed.
            Form.Invoke(new Action(() => Form.Close()));
            Adaptor.Dispose();
        }
    }

    public class WindowTests : IClassFixture<WindowFixture>
    {
        private readonly Adaptor cv_Adaptor;
        private readonly MainForm cv_Form;

        public WindowTests(WindowFixture m_Fixture)
        {
            cv_Adaptor = m_Fixture.Adaptor;
            cv_Form = m_Fixture.Form;
        }

        private T OnUI<T>(Func<T> m_Function)
        {
            // Invoke runs the function on the UI thread and blocks until its boxed result returns.
            return (T)cv_Form.Invoke(m_Function);
        }

        /// <summary>Clicks the menu item; when it asks for arguments, answers its dialog (null
        /// keeps a shown value) and returns the values the dialog showed.</summary>
        private string[] Act(string m_Menu, params string[] m_Answers)
        {
            // Searches the drop-down items of every top-level menu and takes the first with this
            // text; First throws if none matches.
            ToolStripItem item = OnUI(() => cv_Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>()
                .SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).First(i => i.Text == m_Menu));
            // BeginInvoke rather than Invoke, because a click that opens a modal dialog would not
            // return until the dialog closes.
            cv_Form.BeginInvoke(new Action(() => item.PerformClick()));
            if (m_Answers.Length == 0)
                return null;
            Form dialog = null;
            // The dialog is polled for as whichever open form is modal.
            Assert.True(Adaptor.WaitUntil(() => (dialog = OnUI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal))) != null));
            return OnUI(() =>
            {
                // Boxes are taken in Controls order and must be at least as many as the answers;
                // shown texts are read before any is replaced, so Act("X", null, "5") keeps box 0
                // and sets box 1 to 5.
                TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                string[] shown = boxes.Select(b => b.Text).ToArray();
                for (int i = 0; i < m_Answers.Length; i++)
                {
                    if (m_Answers[i] != null)
                        boxes[i].Text = m_Answers[i];
                }
                dialog.AcceptButton.PerformClick();
                return shown;
            });
        }

        private static string Value(KSecsMessage m_Event, int m_Report, int m_Value)
        {
            // Returns item m_Value, as a string, from the value list of report m_Report in an
            // S6F11 body.
            return m_Event.RootItem.Items[2].Items[m_Report].Items[1].Items[m_Value].AsString;
        }

        private string HostMessage()
        {
            // Null while no host message window is open; otherwise the text of its first control.
            return OnUI(() => EqBase.g_EqBase.hostmsgform == null ? null : EqBase.g_EqBase.hostmsgform.Controls[0].Text);
        }

        private string RecipeValue(Host m_Host, string m_Ppid, string m_Column)
        {
            // Sends S7F25 and matches the first parameter field of each command against the
            // column; returns null when none matches.
            KSecsItem commands = m_Host.Send(7, 25, Item.A(m_Ppid)).RootItem.Items[3];
            for (int i = 0; i < commands.ItemNumber; i++)
            {
                if (commands.Items[i].Items[1].Items[0].AsString == m_Column)
                    return commands.Items[i].Items[1].Items[3].AsString;
            }
            return null;
        }

        [Fact]
        public void MoveInReportsTheLotAndShowsANotice()
        {
            Host host = cv_Adaptor.OnlineHost();
            // Move In takes three boxes, CEID 201 carries them in its first report in the same
            // order, and a HostMsgForm2 notice appears.
            Act("Move In", "OP01", "LOT123", "25");
            KSecsMessage moveIn = host.WaitEvent(201);
            Assert.Equal(new[] { "OP01", "LOT123", "25" }, new[] { Value(moveIn, 0, 0), Value(moveIn, 0, 1), Value(moveIn, 0, 2) });
            Assert.True(Adaptor.WaitUntil(() => OnUI(() => Application.OpenForms.OfType<HostMsgForm2>().Any(f => f.Controls[0].Text == "已下達MOVEIN"))));

            Act("First Move In", "OP02", "LOT124", "5");
            // First Move In reports CEID 214, with the lot in second place.
            Assert.Equal("LOT124", Value(host.WaitEvent(214), 0, 1));
            Assert.True(Adaptor.WaitUntil(() => OnUI(() => Application.OpenForms.OfType<HostMsgForm2>().Any(f => f.Controls[0].Text == "已下達初片MOVEIN"))));
        }

        [Fact]
        public void EdcReportAndStopReportTheirEvents()
        {
            Host host = cv_Adaptor.OnlineHost();
            EqPc eqpc = cv_Adaptor.EqPc();
            Act("EDC Report");
            Assert.NotNull(host.WaitEvent(230));
            Act("Stop");
            Assert.NotNull(host.WaitEvent(215));
            // Stop also sends @QCMD with STOP padded by spaces to 49 characters, followed by the
            // field 0.
            Assert.Equal("@QCMD,STOP  " + new string(' ', 43) + ",0,", eqpc.WaitFor("@QCMD"));
        }

        [Fact]
        public void LocalAndRemoteChangeTheControlState()
        {
            Host host = cv_Adaptor.OnlineHost();
            Act("Local");
            Assert.NotNull(host.WaitEvent(2));
            // SVID 1 holds the control state, 4 after Local, and the PLC local/remote word follows
            // to 0.
            Assert.Equal(4u, host.Send(1, 3, Item.L(Item.U4(1))).RootItem.Items[0].AsU4);
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 0));

            // The lock word is cleared first so the wait sees Remote write it again, along with
            // the local/remote word.
            cv_Adaptor.SetWord(Adaptor.LockWord, 0);
            Act("Remote");
            Assert.NotNull(host.WaitEvent(3));
            Assert.Equal(5u, host.Send(1, 3, Item.L(Item.U4(1))).RootItem.Items[0].AsU4);
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(Adaptor.LocalRemoteWord) == 1 && cv_Adaptor.GetWord(Adaptor.LockWord) == 1));
        }

        [Fact]
        public void PPSelectNeedsTheRecipeScreenThenWritesTheRecipeNumber()
        {
            // With word 900 at 0, PP Select fails with a host message; that window must close
            // before the next step, because HostMessage reads whichever window is open.
            cv_Adaptor.SetWord(900, 0);
            Act("PP Select", "RCP002");
            Assert.True(Adaptor.WaitUntil(() => HostMessage() != null && HostMessage().Contains("PPID Select Fail !!")));
            OnUI(() => { EqBase.g_EqBase.hostmsgform.Close(); return 0; });
            Assert.True(Adaptor.WaitUntil(() => HostMessage() == null));

            // With word 900 at 202 the select goes through: word 901 gets 1, the PLC recipe the
            // fixture named RCP002, 902 gets 0, and 903 reaches 210 within 15 s.
            cv_Adaptor.SetWord(900, 202);
            Act("PP Select", "RCP002");
            Assert.True(Adaptor.WaitUntil(() => cv_Adaptor.GetWord(903) == 210, 15000));
            Assert.Equal(1, cv_Adaptor.GetWord(901));
            Assert.Equal(0, cv_Adaptor.GetWord(902));
        }

        [Fact]
        public void SpeedSetUpdatesTheRecipeRowOfAKnownPPIDOnly()
        {
            Host host = cv_Adaptor.OnlineHost();
            // Speed Set takes a PPID and then two column/value pairs, and updates that row; the
            // wait polls S7F25 until the change shows.
            Act("Speed Set", "RCP003", "transfer_speed", "9.9", "Blower_Frequency", "61");
            Assert.True(Adaptor.WaitUntil(() => RecipeValue(host, "RCP003", "Blower_Frequency") == "61"));
            Assert.Equal("9.9", RecipeValue(host, "RCP003", "transfer_speed"));

            // An unknown PPID changes nothing: after a second the known row still holds its value,
            // and S7F19 does not list the new name.
            Act("Speed Set", "NOPE", "transfer_speed", "1.1", "Blower_Frequency", "1");
            Thread.Sleep(1000);
            Assert.Equal("9.9", RecipeValue(host, "RCP003", "transfer_speed"));
            KSecsItem ppids = host.Send(7, 19, null).RootItem;
            Assert.DoesNotContain("NOPE", Enumerable.Range(0, ppids.ItemNumber).Select(i => ppids.Items[i].AsString.Trim()));
        }

        [Fact]
        public void S10F1TestGoesToTheHost()
        {
            Host host = cv_Adaptor.OnlineHost();
            Act("S10F1 Test");
            KSecsMessage test = host.WaitPrimary(10, 1);
            // S10F1 carries TID 0 and the test text.
            Assert.Equal(0, test.RootItem.Items[0].AsByte);
            Assert.Equal("S10F1 TEST", test.RootItem.Items[1].AsString);
        }

        [Fact]
        public void SettingsAreShownAndSaved()
        {
            cv_Adaptor.Host();
            int newPort = cv_Adaptor.HsmsPort + 1;
            // Only the fifth box, the port, is changed; the shown values end with the model and
            // revision that S1F14 also reports.
            string[] shown = Act("SECS Settings", null, null, null, null, newPort.ToString());
            Assert.Equal(new[] { "0", "Passive", "Equipment", "127.0.0.1", cv_Adaptor.HsmsPort.ToString(), "SECSADPT", "1.0.0" }, shown);
            Assert.True(Adaptor.WaitUntil(() => new KIniFile(cv_Adaptor.Config("SecsAdaptor.ini")).ReadString("SECS", "Port", "") == newPort.ToString()));
            // The program listens on the new port at once and answers S1F13 there.
            using (Host moved = new Host(cv_Adaptor.Root, newPort))
            {
                Assert.Equal(14, moved.Send(1, 13, Item.L()).Function);
            }
            // The old port is restored and the test host reconnected, so later tests find the
            // usual link.
            Act("SECS Settings", null, null, null, null, cv_Adaptor.HsmsPort.ToString());
            Thread.Sleep(500);
            cv_Adaptor.ReconnectHost();
            Assert.NotNull(cv_Adaptor.Host());

            // In the aE2talk dialog the first box shows the address and the second sets the port,
            // which is saved under AE2TALK.
            Assert.Equal("127.0.0.1", Act("aE2talk Settings", null, "5300")[0]);
            Assert.True(Adaptor.WaitUntil(() => new KIniFile(cv_Adaptor.Config("SecsAdaptor.ini")).ReadString("AE2TALK", "Port", "") == "5300"));
        }

        [Fact]
        public void HostMessagesAreShownInOneWindowWhileItIsOpen()
        {
            Host host = cv_Adaptor.OnlineHost();
            // The S10F3 and S10F5 texts both land in the one open window, with the second added to
            // the first.
            host.Send(10, 3, Item.L(Item.B(1), Item.A("Hello operator")));
            Assert.True(Adaptor.WaitUntil(() => HostMessage() != null && HostMessage().Contains("Hello operator")));
            host.Send(10, 5, Item.L(Item.B(1), Item.L(Item.A("line one"), Item.A("line two"))));
            Assert.True(Adaptor.WaitUntil(() => HostMessage().Contains("line two")));
            Assert.Contains("Hello operator", HostMessage());
            // Closing the window clears hostmsgform, so HostMessage returns null again.
            OnUI(() => { EqBase.g_EqBase.hostmsgform.Close(); return 0; });
            Assert.True(Adaptor.WaitUntil(() => HostMessage() == null));
        }

        [Fact]
        public void StatusLineShowsTheLinksAndTheControlState()
        {
            cv_Adaptor.OnlineHost();
            cv_Adaptor.EqPc();
            // Reads the first status strip item; the EQ PC part is waited for because the
            // connection made by EqPc() may still be settling.
            Func<string> status = () => OnUI(() => cv_Form.Controls.OfType<StatusStrip>().First().Items[0].Text);
            Assert.True(Adaptor.WaitUntil(() => status().Contains("EQ PC: connected")), status());
            Assert.Contains("HSMS: connected", status());
            Assert.Contains("PLC: connected", status());
            Assert.Contains("csOnLine", status());
        }
    }
}
