/*
 * Builds the operator window that drives EqBase and keeps it in step with events from the rest of
 * the program. Menu items either call an EqBase action at once or first collect its arguments
 * through AskArguments. Host messages, control-state requests and EQ PC connection changes arrive
 * on the KUIEventReceiver's worker. OnAppEvent hands them to the UI thread, where DoAppEvent acts
 * on them. The status line is rebuilt by a 500 ms timer and after every such event. The
 * constructor creates cv_EqBase and its logs before it registers any event handler, so neither
 * path ever meets a null cv_EqBase.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using KgsCommon;
using ZALBETOR;

namespace SecsAdaptor
{
    /// <summary>
    /// The main window: it creates EqBase, gives it its logs, offers the operator one menu item
    /// per EqBase action, shows the host's messages and a status line. Closing it ends the
    /// program.
    /// </summary>
    public class MainForm : Form
    {
        public enum KUILevel
        {
            klGuest,
        }

        /// <summary>
        /// Receives the app events meant for the window on its own worker; the window handles
        /// them on its UI thread.
        /// </summary>
        private class KUIEventReceiver : KCommonIF
        {
            /// <summary>
            /// cv_ChannelId becomes the channel id of anything this receiver publishes.
            /// cv_Initialized is set here rather than later, so the worker the base constructor
            /// already started begins delivering as soon as handlers are added. No Log is ever
            /// given to this receiver, so the worker's WriteLog calls for it write nothing.
            /// </summary>
            public KUIEventReceiver()
            {
                cv_ChannelId = "MainForm";
                cv_LogModule = "MainForm";
                cv_Initialized = true;
            }
        }

        private EqBase cv_EqBase;
        /// <summary>
        /// Created by the field initializer, before the constructor body runs, so its worker thread
        /// is already running when the form is built. It delivers nothing until AddEventHandler
        /// subscribes it to message ids.
        /// </summary>
        private KUIEventReceiver cv_UIEvents = new KUIEventReceiver();
        private ToolStripStatusLabel cv_StatusLabel = new ToolStripStatusLabel();
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread, the same thread as
        /// DoAppEvent. UpdateStatus therefore never runs twice at once.
        /// </summary>
        private Timer cv_StatusTimer = new Timer();
        /// <summary>
        /// Written only from EQCONNECT events. It stays false until the first one arrives, so the
        /// status line shows the EQ PC as not connected at start.
        /// </summary>
        private bool cv_EqConnected = false;

        public MainForm()
        {
            Text = "SecsAdaptor";
            Size = new Size(860, 400);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem operation = new ToolStripMenuItem("Operation");
            operation.DropDownItems.Add("Move In", null, OnMoveIn);
            operation.DropDownItems.Add("First Move In", null, OnFirstMoveIn);
            // These lambdas read cv_EqBase when the item is clicked, not when it is added. That is
            // why cv_EqBase can be assigned further down in the constructor.
            operation.DropDownItems.Add("EDC Report", null, (s, e) => cv_EqBase.EDC_report());
            operation.DropDownItems.Add("Stop", null, (s, e) => cv_EqBase.dostop());
            operation.DropDownItems.Add("Local", null, (s, e) => cv_EqBase.dolocal());
            operation.DropDownItems.Add("Remote", null, (s, e) => cv_EqBase.doremote());
            operation.DropDownItems.Add("PP Select", null, OnPPSelect);
            operation.DropDownItems.Add("Speed Set", null, OnSpeedSet);
            operation.DropDownItems.Add("S10F1 Test", null, (s, e) => cv_EqBase.DoS10F1TEST());
            ToolStripMenuItem settings = new ToolStripMenuItem("Settings");
            settings.DropDownItems.Add("SECS Settings", null, OnSECSSettings);
            settings.DropDownItems.Add("aE2talk Settings", null, OnaE2talkSettings);
            menu.Items.Add(operation);
            menu.Items.Add(settings);
            // The strip still has to be in Controls, which happens below; MainMenuStrip only marks
            // it as the form's main menu.
            MainMenuStrip = menu;

            StatusStrip status = new StatusStrip();
            status.Items.Add(cv_StatusLabel);
            Controls.Add(status);
            Controls.Add(menu);

            cv_EqBase = new EqBase();
            // The six logs below share this one ini file, each under its own section name.
            string logIni = Common.PATH_MODULE_CONFIGS + "logs.ini";
            cv_EqBase.GeneralLog = NewLog(logIni, "GeneralLog");
            // Log gets the very same KMemoLog object as GeneralLog, so both properties write
            // through one log.
            cv_EqBase.Log = cv_EqBase.GeneralLog;
            cv_EqBase.EqLog = NewLog(logIni, "EqLog");
            cv_EqBase.SecsLog = NewLog(logIni, "SecsLog");
            cv_EqBase.PlcLog = NewLog(logIni, "PlcLog");
            cv_EqBase.MoveInLog = NewLog(logIni, "MoveInLog");
            cv_EqBase.MoveOutLog = NewLog(logIni, "MoveOutLog");
            cv_EqBase.WriteLog("SecsAdaptor started");
            cv_EqBase.DoInitReportObj();

            // Handlers are registered only after cv_EqBase and its logs exist. Before these calls
            // the receiver is subscribed to nothing, so DoAppEvent cannot run against a half-built
            // EqBase. All five ids share one handler and are told apart in DoAppEvent.
            cv_UIEvents.AddEventHandler("EQBASE_RECV_S10F3", OnAppEvent);
            cv_UIEvents.AddEventHandler("EQBASE_RECV_S10F5", OnAppEvent);
            cv_UIEvents.AddEventHandler("change_local", OnAppEvent);
            cv_UIEvents.AddEventHandler("change_remote", OnAppEvent);
            cv_UIEvents.AddEventHandler("EQCONNECT", OnAppEvent);

            // With 500 ms, the status line lags a connection change by at most about half a second
            // when no event reports it.
            cv_StatusTimer.Interval = 500;
            cv_StatusTimer.Tick += (s, e) => UpdateStatus();
            cv_StatusTimer.Start();
            FormClosed += OnFormClosed;
        }

        /// <summary>
        /// Calls LoadFromIni and then SaveToIni with the same file and section, and only then hands
        /// out the log.
        /// </summary>
        private static KMemoLog NewLog(string m_IniPathName, string m_SectionId)
        {
            KMemoLog log = new KMemoLog();
            log.LoadFromIni(m_IniPathName, m_SectionId);
            log.SaveToIni(m_IniPathName, m_SectionId);
            return log;
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer is stopped before EqBase is closed, so no later tick calls UpdateStatus
            // against a closed EqBase.
            cv_StatusTimer.Stop();
            // recon is cleared before close() is called. Keep this order when changing the
            // shutdown.
            cv_EqBase.recon = false;
            cv_EqBase.close();
        }

        /// <summary>
        /// This runs on the receiver's worker thread, not the UI thread, so it must not touch
        /// controls. BeginInvoke queues the work and returns without waiting, so a slow UI never
        /// holds up the worker. Queued calls run in the order they were posted. The channel id is
        /// not used.
        /// </summary>
        private void OnAppEvent(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            BeginInvoke(new Action(() => DoAppEvent(m_MessageId, m_Message)));
        }

        /// <summary>
        /// Runs on the UI thread. It is called only for the five message ids registered in the
        /// constructor; any other id would do nothing but refresh the status line.
        /// </summary>
        private void DoAppEvent(string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "EQBASE_RECV_S10F3")
            {
                // S10F3 carries one text under the item named MSG, shown as one host message.
                ShowHostMessage(m_Message.ItemsByName["MSG"].AsString);
            }
            else if (m_MessageId == "EQBASE_RECV_S10F5")
            {
                // For S10F5 each child of LIST is one line of text. For example, children "A", "B"
                // and "C" become one message with "A", "B" and "C" on separate lines. A LIST with
                // no children shows an empty message.
                KXmlItem lines = m_Message.ItemsByName["LIST"];
                List<string> texts = new List<string>();
                for (int i = 0; i < lines.ItemNumber; i++)
                {
                    texts.Add(lines.Items[i].AsString);
                }
                ShowHostMessage(string.Join(Environment.NewLine, texts));
            }
            else if (m_MessageId == "change_local")
            {
                // The second argument is true for both control-state requests; only the target
                // state differs between the two branches.
                cv_EqBase.DoChangeEQControlState(EqBase.KEQControlState.ecLocal, true);
            }
            else if (m_MessageId == "change_remote")
            {
                cv_EqBase.DoChangeEQControlState(EqBase.KEQControlState.ecRemote, true);
            }
            else if (m_MessageId == "EQCONNECT")
            {
                // The comparison is exact and case-sensitive. "true" marks the EQ PC connected,
                // while "True", "1" or an empty text all mark it not connected.
                cv_EqConnected = m_Message.ItemsByName["MSG"].AsString == "true";
            }
            // Refreshes the status line right away for every event, so it does not wait for the
            // next timer tick.
            UpdateStatus();
        }

        /// <summary>
        /// Only one host message window exists at a time, and cv_EqBase.hostmsgform holds it. When
        /// it already exists, the new text is appended to it instead of opening a second window.
        /// Show(this) makes the main form its owner, and the window is modeless, so the operator
        /// can keep using the menu.
        /// </summary>
        private void ShowHostMessage(string m_Text)
        {
            if (cv_EqBase.hostmsgform == null)
            {
                cv_EqBase.hostmsgform = new HostMsgForm(m_Text);
                // The handler is attached before Show. When the window is disposed,
                // cv_EqBase.hostmsgform_Disposed runs; until the field is null again, later
                // messages go to AddText.
                cv_EqBase.hostmsgform.Disposed += cv_EqBase.hostmsgform_Disposed;
                cv_EqBase.hostmsgform.Show(this);
            }
            else
            {
                cv_EqBase.hostmsgform.AddText(m_Text);
            }
        }

        private void UpdateStatus()
        {
            // Builds one line from four parts. For example: "HSMS: connected   PLC: not connected
            // Control: <ControlState> / <EQControlState>   EQ PC: not connected". The two control
            // states are shown as their ToString() text.
            cv_StatusLabel.Text = "HSMS: " + (cv_EqBase.GetSECSConnect() ? "connected" : "not connected") +
                                  "   PLC: " + (cv_EqBase.GetPLCConnect() ? "connected" : "not connected") +
                                  "   Control: " + cv_EqBase.ControlState + " / " + cv_EqBase.EQControlState +
                                  "   EQ PC: " + (cv_EqConnected ? "connected" : "not connected");
        }

        /// <summary>
        /// The one dialog that asks for an action's arguments; null when the operator cancels.
        /// </summary>
        private string[] AskArguments(string m_Title, string[] m_Labels, string[] m_Values)
        {
            // The dialog is modal, built fresh on every call and disposed by the using block, so
            // no text carries over from one call to the next.
            using (Form dialog = new Form())
            {
                dialog.Text = m_Title;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                // Each row adds 28 px to the height. With three labels the client area is 360 x
                // 124, and the buttons sit at y = 8 + 28 * 3 = 92.
                dialog.ClientSize = new Size(360, 40 + 28 * m_Labels.Length);
                TextBox[] boxes = new TextBox[m_Labels.Length];
                for (int i = 0; i < m_Labels.Length; i++)
                {
                    dialog.Controls.Add(new Label { Text = m_Labels[i], Location = new Point(8, 10 + 28 * i), Width = 110 });
                    // m_Values is either null, which leaves every box empty, or indexed in step
                    // with m_Labels. It must therefore have at least as many entries as there are
                    // labels.
                    boxes[i] = new TextBox { Text = m_Values == null ? "" : m_Values[i], Location = new Point(120, 8 + 28 * i), Width = 230 };
                    dialog.Controls.Add(boxes[i]);
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(190, 8 + 28 * m_Labels.Length) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(275, 8 + 28 * m_Labels.Length) };
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                // With these two set, Enter acts as OK and Escape as Cancel.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }
                // Returns one trimmed text per label, in label order. A blank field gives ""
                // rather than null, so callers get null only when the dialog was cancelled.
                return Array.ConvertAll(boxes, b => b.Text.Trim());
            }
        }

        private void OnMoveIn(object sender, EventArgs e)
        {
            // The three texts go to movein in the order asked: user, lot, quantity. The quantity
            // stays text, and empty fields are passed on as empty strings.
            string[] args = AskArguments("Move In", new[] { "User ID", "Lot ID", "Quantity" }, null);
            if (args != null)
            {
                cv_EqBase.movein(args[0], args[1], args[2]);
            }
        }

        private void OnFirstMoveIn(object sender, EventArgs e)
        {
            string[] args = AskArguments("First Move In", new[] { "User ID", "Lot ID", "Quantity" }, null);
            if (args != null)
            {
                cv_EqBase.f_movein(args[0], args[1], args[2]);
            }
        }

        private void OnPPSelect(object sender, EventArgs e)
        {
            string[] args = AskArguments("PP Select", new[] { "Recipe" }, null);
            if (args != null)
            {
                cv_EqBase.DoPPSELECT(args[0]);
            }
        }

        private void OnSpeedSet(object sender, EventArgs e)
        {
            // The PPID goes as its own argument. The other four go as one list in the order
            // column, value, column, value, so the list always has exactly four entries.
            string[] args = AskArguments("Speed Set", new[] { "PPID", "Column 1", "Value 1", "Column 2", "Value 2" }, null);
            if (args != null)
            {
                cv_EqBase.SpeedSet(args[0], new List<string> { args[1], args[2], args[3], args[4] });
            }
        }

        private void OnSECSSettings(object sender, EventArgs e)
        {
            string deviceId, mode, role, ip, port, mdln, softrev;
            // The current settings fill the boxes first, so pressing OK unchanged writes the same
            // values back. The second value is read into mode and shown under the label "Entity".
            // Read, display and SetSECSIniFile must keep the same seven-value order.
            cv_EqBase.ReadSECSIniFile(out deviceId, out mode, out role, out ip, out port, out mdln, out softrev);
            string[] args = AskArguments("SECS Settings", new[] { "Device ID", "Entity", "Role", "IP", "Port", "MDLN", "SOFTREV" },
                                         new[] { deviceId, mode, role, ip, port, mdln, softrev });
            if (args != null)
            {
                cv_EqBase.SetSECSIniFile(args[0], args[1], args[2], args[3], args[4], args[5], args[6]);
            }
        }

        private void OnaE2talkSettings(object sender, EventArgs e)
        {
            string ip, port;
            // Same read, edit and write-back pattern as the SECS settings, with two values.
            cv_EqBase.ReadaE2talkIniFile(out ip, out port);
            string[] args = AskArguments("aE2talk Settings", new[] { "IP", "Port" }, new[] { ip, port });
            if (args != null)
            {
                cv_EqBase.SetaE2talkIniFile(args[0], args[1]);
            }
        }
    }
}
