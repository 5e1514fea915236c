// Stand-in for a Wi-Fi pen speaking the pen link (device firmware not available here).
using System;
using System.IO;
using System.Threading;

namespace PenStandIn
{
    /// <summary>
    /// pen.exe &lt;mac 12 hex&gt; &lt;ws://127.0.0.1:8181&gt; [--dots N | --dots-file F] [--record IDX FILE]... [--long-hello]
    ///         [--draw N] [--stall N] [--relay PORT]
    /// Prints every frame as a hex line; after sync (the 0x85 offline task ready command) draws --draw N dots.
    /// Stdin lines: "draw N", "ping", "close", "drop", "quit". Runs until Ctrl-C or stdin closes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: pen.exe <mac 12 hex> <ws://127.0.0.1:8181> [--dots N | --dots-file F] [--record IDX FILE]... [--long-hello] [--draw N] [--stall N] [--relay PORT]");
                return 2;
            }
            Pen pen = new Pen(Pen.ParseMac(args[0])) { DrawIntervalMs = 20 };
            string url = null;
            bool longHello = false;
            int draw = 0, relay = 0;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dots": pen.AddDots(int.Parse(args[++i])); break;
                    case "--dots-file": pen.LoadDots(args[++i]); break;
                    case "--record": pen.AddRecording(ushort.Parse(args[++i]), File.ReadAllBytes(args[++i])); break;
                    case "--long-hello": longHello = true; break;
                    case "--draw": draw = int.Parse(args[++i]); break;
                    case "--stall": pen.StallAfterBlocks = int.Parse(args[++i]); break;
                    case "--relay": relay = int.Parse(args[++i]); break;
                    default: url = args[i]; break;
                }
            }
            object console = new object();
            Action<string> say = s => { lock (console) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); };
            pen.Trace += (dir, f) => say($"{dir} {Pen.Hex(f)}");
            pen.Closed += () => say("link closed");
            int drawn = 0;
            pen.CommandAnswered += c =>
            {
                if (c == 0x85 && draw > 0 && Interlocked.Exchange(ref drawn, 1) == 0)
                    ThreadPool.QueueUserWorkItem(_ => { say($"drawing {draw} dots"); pen.Draw(draw); });
            };
            say($"pen {pen.Mac:X12}: {pen.DotCount} dots, {pen.RecordingIds.Length} recordings");
            try
            {
                if (relay > 0)
                {
                    pen.Listen(relay);
                    say($"relay listening on ws://127.0.0.1:{relay}/");
                }
                else
                    pen.Connect(url ?? "ws://127.0.0.1:8181", longHello);
            }
            catch (Exception e)
            {
                say("error: " + e.Message);
                return 1;
            }

            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string[] w = line.Trim().Split(' ');
                    switch (w[0])
                    {
                        case "draw": pen.Draw(w.Length > 1 ? int.Parse(w[1]) : 5); break;
                        case "ping": say("ping " + pen.SendPing()); break;
                        case "close": pen.Close(); break;
                        case "drop": pen.Drop(); break;
                        case "quit": quit.Set(); return;
                    }
                }
                quit.Set();
            }) { IsBackground = true }.Start();
            quit.WaitOne();
            pen.Close();
            pen.StopListening();
            say("bye");
            return 0;
        }
    }
}
