/*
 * Helpers for a console server: registering a Windows console control handler that releases native
 * resources when the console closes, plus hex formatting of byte arrays and parsing of
 * colon-separated MAC strings.
 */
using PublicTool;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;


namespace DemoServerUtil
{
    class Util
    {

        private delegate bool ConsoleEventDelegate(int eventType);
        /// <summary>
        /// Kept in a static field so the delegate stays reachable while native code holds the
        /// callback.
        /// </summary>
        private static ConsoleEventDelegate handler;


        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);

        private static void OnProcessExit()
        {
            BribeDor.PenCtrl.Instance.AFAP_free();
        }

        /// <summary>
        /// Only event type 2 triggers cleanup. Returning false lets the next registered handler,
        /// and then the default termination, still run.
        /// </summary>
        private static bool ConsoleEventCallback(int eventType)
        {
            if (eventType == 2)
            {
                OnProcessExit();
            }
            return false;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// "00:1A:2B:3C:4D:5E" becomes 0x001A2B3C4D5E. More than 16 hex digits throws
        /// OverflowException, and non-hex characters throw FormatException.
        /// </summary>
        public static ulong StringMac2Long(string mac)
        {
            string hex = mac.Replace(":", "");
            return ulong.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        public static void registerExitCallback()
        {
            handler = new ConsoleEventDelegate(ConsoleEventCallback);
            SetConsoleCtrlHandler(handler, true);
        }

    }
}
