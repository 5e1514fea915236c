/*
 * Holds the WinRT Bluetooth LE handles for one connected device: its device, GATT service and
 * session, read and write characteristics, plus a pending operation task and a disconnect flag.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Threading;
using System.Threading.Tasks;

namespace evvoria.NetCoreServer.BleCmd
{
    class GattDevice
    {
        public GattCharacteristic writeGattCharacteristic, readGattCharacteristic;
        /// <summary>
        /// Starts unsignalled; each Set releases one waiting thread and then resets automatically.
        /// </summary>
        public AutoResetEvent stopWaitHandle = new AutoResetEvent(false);
        public BluetoothLEDevice curBluetoothLEDevice;
        public GattDeviceService curservice;
        public String name;
        public Task<Int32> taskFactoryOperation;
        public Boolean bWatnsDisconnect = false;
        public GattSession mGattSession;
    }
}
