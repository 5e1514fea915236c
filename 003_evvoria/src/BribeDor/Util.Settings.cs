using System;
using System.IO;
using System.Linq;

namespace BribeDor
{
    public partial class Util
    {
        /// <summary>
        /// Write the pens' packet logs (logs/pktsdk*.txt); set from the program's settings.
        /// </summary>
        public static bool LOG_ENABLE = false;
        /// <summary>
        /// Sync the pen's offline dots right after it connects; set from the program's settings.
        /// </summary>
        public static bool SyncAfterConnect = true;
        /// <summary>
        /// The relay that WSClient connects the relay pens through; set from the program's settings.
        /// </summary>
        public static string WSServerPath = "";

        private static readonly object lckLog = new object();
        private static StreamWriter logWriter;
        private static readonly Random random = new Random();

        public static void Log(string s, int level)
        {
            string line = string.Format("{0} [{1}] {2}", DateTime.Now.ToString("MMdd HH:mm:ss.fff"), level, s);
            Console.WriteLine(line);
            lock (lckLog)
            {
                try
                {
                    if (logWriter == null)
                        logWriter = new StreamWriter(Path.Combine("logs", "sdk" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), true);
                    logWriter.WriteLine(line);
                }
                catch (IOException) { }
            }
        }

        public static void Flush()
        {
            lock (lckLog)
            {
                logWriter?.Flush();
            }
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            lock (random)
                return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>
        /// "AABBCCDDEEFF" to "AA:BB:CC:DD:EE:FF"
        /// </summary>
        public static string stringMacToColon(string mac)
        {
            return LongMac2String(StringMac2Long(mac));
        }

        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
