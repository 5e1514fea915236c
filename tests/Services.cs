using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("norreno.Tests.SecondProgramLast", "norreno.Tests")]

namespace norreno.Tests
{
    /// <summary>
    /// Runs the collections in the order they are found, the one that starts a second program last.
    /// </summary>
    public class SecondProgramLast : ITestCollectionOrderer
    {
        public const string Collection = "second program";

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) => testCollections.OrderBy(c => c.DisplayName == Collection);
    }

    /// <summary>
    /// The tests share the program's statics and services: the program is started once, as Program.Main does,
    /// and its console log is kept for the tests to read.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    public class ProgramFixture : IDisposable
    {
        static readonly StringWriter log = new StringWriter();
        static readonly TextWriter console = TextWriter.Synchronized(log);

        /// <summary>
        /// What the program has written to the console so far.
        /// </summary>
        public static string Text { get { lock (console) return log.ToString(); } }
        public static Form1 Form;

        public ProgramFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Console.SetOut(console);
            DemoServerUtil.Util.registerExitCallback();
            var ui = new Thread(() => { Form = new Form1(); Application.Run(Form); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitLog("USB pen service", 60000);
        }

        /// <summary>
        /// Closes the window as a user does, and stops the pen-data consumer, so that the test domain can unload.
        /// </summary>
        public void Dispose()
        {
            norreno.Code.kfkLogic.GetKfkServer(norreno.Code.kfkLogic.PenDataTopic).ConsumerCancelToken?.Cancel();
            Form.Invoke(new Action(Form.Close));
        }

        /// <summary>
        /// Waits until the condition holds (it is met on another thread).
        /// </summary>
        public static bool Until(Func<bool> ok, int ms = 20000)
        {
            for (int t = 0; t < ms; t += 50)
            {
                if (ok())
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Waits until the log holds the text.
        /// </summary>
        public static bool WaitLog(string text, int ms = 10000) => Until(() => Text.Contains(text), ms);

        /// <summary>
        /// How many lines of the log hold the text.
        /// </summary>
        public static int CountLog(string text) => Text.Split('\n').Count(l => l.Contains(text));
    }
}
