/*
 * Starts the program: it sets up Windows Forms rendering and runs the message loop on an STA
 * thread with MainForm as the main window, so the program ends when that window closes. The
 * SecsAdaptor.Tests assembly may see internal members.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("SecsAdaptor.Tests")]

namespace SecsAdaptor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
