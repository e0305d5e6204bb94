using System;
using System.Drawing;
using System.Windows.Forms;

namespace SecsAdaptor
{
    /// <summary>
    /// Shows the host's terminal messages (S10F3, S10F5) to the operator; while it is open, later
    /// messages are added to it.
    /// </summary>
    public class HostMsgForm : Form
    {
        private TextBox cv_Text = new TextBox();

        public HostMsgForm(string m_Text)
        {
            Text = "Host Message";
            Size = new Size(480, 320);
            cv_Text.Multiline = true;
            cv_Text.ReadOnly = true;
            cv_Text.ScrollBars = ScrollBars.Vertical;
            cv_Text.Dock = DockStyle.Fill;
            Controls.Add(cv_Text);
            AddText(m_Text);
        }

        public void AddText(string m_Text)
        {
            if (cv_Text.TextLength > 0)
            {
                cv_Text.AppendText(Environment.NewLine);
            }
            cv_Text.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + m_Text);
        }
    }
}
