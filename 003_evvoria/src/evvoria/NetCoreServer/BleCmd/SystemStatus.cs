/*
 * Carries a BLE error message and integer status codes for the adapter and scanner.
 */
namespace evvoria.NetCoreServer.BleCmd
{
    class AFE_BLEErr
    {
        public AFE_BLEErr(string err)
        {
            this.err = err;
        }
        public string err;
    }
    class AFE_SystemStatus
    {
        public int ble_status;
        public int ble_scanner_status;
    }
}
