/*
 * Incoming BLE command: a command name matched against the string constants in BLECmdEnum, plus a
 * target MAC address and a free-form data string.
 */
namespace evvoria.NetCoreServer.BleCmd
{
    class BLECmd
    {

        /// <summary>
        /// Command names are compared as plain strings, so spelling and case must match exactly.
        /// </summary>
        public static class BLECmdEnum
        {
            public const string Scan = "ble_scan";
            public const string Connect = "ble_connect";
            public const string DisConnect = "ble_disconnect";
            public const string ReqBattery = "ble_reqBattery";
            public const string ble_getOfflineCount = "ble_getOfflineCount";
            public const string ble_getVersion = "ble_getVersion";
            public const string ble_requestAllOfflineData = "ble_requestAllOfflineData";
            public const string ble_deleteOfflineData = "ble_deleteOfflineData";
            public const string setPaperSize = "setPaperSize";
        }
        public string cmd;
        public string mac;
        public string data;
    }
}
