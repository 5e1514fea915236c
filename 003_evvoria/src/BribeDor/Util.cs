/*
 * Helpers that convert MAC addresses between a 64-bit integer and colon-separated hex text, and
 * render byte arrays as hex.
 */
using System;
using System.Text;
using System.Globalization;



namespace BribeDor
{
    public partial class Util
    {
        public static string LongMac2String(UInt64 mac)
        {
            string returnmac = null;
            try
            {
                // "X12" gives uppercase hex padded to at least 12 digits, e.g. 0x1A2B3C4D5E6F
                // becomes "1A2B3C4D5E6F", then "1A:2B:3C:4D:5E:6F" after the inserts.
                returnmac = mac.ToString("X12");
                // Each insert index counts the colons already added, so the separators land after
                // every second digit.
                returnmac = returnmac.Insert(2, ":");
                returnmac = returnmac.Insert(5, ":");
                returnmac = returnmac.Insert(8, ":");
                returnmac = returnmac.Insert(11, ":");
                returnmac = returnmac.Insert(14, ":");
                return returnmac;
            }
            catch (FormatException)
            {
                return returnmac;
            }

        }
        public static string ByteArrayToString(byte[] ba)
        {
            // Emits two lowercase digits per byte with no separators, e.g. {0x0A, 0xFF} gives
            // "0aff"; a null array throws here.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        public static UInt64 StringMac2Long(string mac)
        {
            UInt64 returnmac = 0;
            try
            {
                // Strips colons so "1A:2B:3C:4D:5E:6F" parses as 0x1A2B3C4D5E6F; null or non-hex
                // input returns 0, while more than 16 hex digits raise an uncaught
                // OverflowException.
                string hexDigits = mac.Replace(":", "");


                returnmac = UInt64.Parse(hexDigits, NumberStyles.HexNumber);
                return returnmac;
            }
            catch (FormatException)
            {
                return returnmac;
            }
            catch (NullReferenceException)
            {
                return returnmac;
            }

        }
        public Util()
        { }
    }
}
