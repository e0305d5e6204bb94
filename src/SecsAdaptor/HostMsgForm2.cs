using System.Drawing;
using System.Windows.Forms;

namespace SecsAdaptor
{
    /// <summary>
    /// A notice to the operator, such as the one EqBase shows after a Move In.
    /// </summary>
    public class HostMsgForm2 : Form
    {
        public HostMsgForm2(string m_Text)
        {
            Text = "Notice";
            Size = new Size(360, 160);
            Label label = new Label();
            label.Text = m_Text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);
        }
    }
}
