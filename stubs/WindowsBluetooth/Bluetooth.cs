// Stand-in for the WinRT Bluetooth types (Windows only) that GattDevice names: plain types, no Bluetooth here.
namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice { }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public class GattCharacteristic { }
    public class GattDeviceService { }
    public class GattSession { }
}
