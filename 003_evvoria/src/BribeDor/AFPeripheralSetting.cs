/*
 * Plain holder for a peripheral's name prefix and its service, read and write characteristic UUID
 * string lists.
 */
using System.Collections.Generic;

namespace BribeDor
{
    class AFPeripheralSetting
    {
        public AFPeripheralSetting() { }

        public string namePrefix;
        public List<string> serviceUUID;
        public List<string> readCharacteristic;
        public List<string> writeCharacteristic;

    }
}
