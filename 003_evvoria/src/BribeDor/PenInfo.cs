/*
 * Holds identifying and display data for one pen, built either from a numeric address that also
 * becomes its id or from a separate id and text address.
 */
using _Util = BribeDor.Util;

namespace BribeDor
{
    internal class PenInfo
    {
        public ulong id;
        public string address;
        public string name;
        public string customName;
        public string keyForSetting;
        public string deviceID;
        public int writeType;

        public int lck = 0;
        public PenInfo(ulong address, string name, string keyForSetting)
        {
            // The numeric address doubles as the id.
            id = address;
            this.address = _Util.LongMac2String(address);
            this.name = name;
            customName = name;
            this.keyForSetting = keyForSetting;
        }
        public PenInfo(ulong id, string address, string name, string keyForSetting)
        {
            this.id = id;
            this.address = address;
            this.name = name;
            // Unlike the first constructor, the custom name here is keyForSetting followed by
            // address, e.g. "K" and "A1" give "KA1".
            customName = keyForSetting + address;
            this.keyForSetting = keyForSetting;
        }
    }
}
