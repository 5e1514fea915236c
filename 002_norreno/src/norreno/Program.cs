/*
 * Registers the exit callback, enables visual styles and runs Form1 as the main window.
 */
using System;
using System.Windows.Forms;

namespace norreno
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DemoServerUtil.Util.registerExitCallback();
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
