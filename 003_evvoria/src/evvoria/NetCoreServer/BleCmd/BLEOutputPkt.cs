/*
 * Outgoing BLE message carrying an event type, device name, MAC address and text content.
 */
namespace evvoria.NetCoreServer.BleCmd
{
    class BLEOutputPkt
    {
        public BLEOutputPkt()
        {
        }
        /// <summary>
        /// Fills all four fields in one call; the cmdtype value is meant to be one of the
        /// AFBLEMsgEvtType constants.
        /// </summary>
        public BLEOutputPkt(string cmdtype, string name, string mac, string content)
        {
            this.cmdtype = cmdtype;
            this.name = name;
            this.mac = mac;
            this.content = content;
        }

        /// <summary>
        /// Event type names sent in cmdtype: system-level status and errors, pen connection events,
        /// and pen data replies such as dots, battery, version, offline count, storage clearing and
        /// paper size.
        /// </summary>
        public static class AFBLEMsgEvtType
        {
            public const string SYSTEM_ERR = "SYSTEM_ERR";
            public const string BLE_SYSTEM_STATUS = "BLE_SYSTEM_STATUS";
            public const string BLE_PEN_CONNECTION_SUCCESS = "BLE_PEN_CONNECTION_SUCCESS";
            public const string BLE_FIND_DEVICE = "BLE_FIND_DEVICE";
            public const string BLE_PEN_DISCONNECTED = "BLE_PEN_DISCONNECTED";
            public const string BLE_PEN_CONNECTION_FAILURE = "BLE_PEN_CONNECTION_FAILURE";
            public const string AFE_Dot = "AFE_Dot";
            public const string AFE_OfflineCount = "AFE_OfflineCount";
            public const string AFE_GetBattery = "AFE_GetBattery";
            public const string AFE_GetVersion = "AFE_GetVersion";
            public const string AFE_GetDots = "AFE_GetDots";
            public const string AFE_ClearStorage = "AFE_ClearStorage";
            public const string AFE_SetPapersize = "AFE_SetPapersize";

        }

        /// <summary>
        /// Fields start as empty strings, so a packet built with the parameterless constructor
        /// carries "" rather than null.
        /// </summary>
        public string cmdtype = "";
        public string name = "";
        public string mac = "";
        public string content = "";

    }
}
