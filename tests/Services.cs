using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace norreno.Tests
{
    /// <summary>
    /// The tests share the program's statics and services: the program is started once, as Program.Main does,
    /// and its console log is kept for the tests to read.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    public class ProgramFixture
    {
        public static readonly StringWriter Log = new StringWriter();
        public static Form1 Form;

        public ProgramFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Console.SetOut(TextWriter.Synchronized(Log));
            DemoServerUtil.Util.registerExitCallback();
            Form = new Form1();
            Form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Waits until the log holds the text (written from another thread).
        /// </summary>
        public static bool WaitLog(string text, int ms = 10000)
        {
            for (int t = 0; t < ms; t += 50)
            {
                if (Log.ToString().Contains(text))
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
