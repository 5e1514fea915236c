/*
 * Declares fixed-layout value types for event payloads, plus an enum for the main message type.
 * Every struct uses sequential layout with Pack = 1, so fields sit back to back with no padding,
 * and field order alone fixes each offset. Several structs pair a ushort with a raw byte pointer
 * and are declared unsafe; they hold only the address, not the bytes. Two structs embed
 * action-type enums nested in AFAWifiPlayer and AFAWifiRecorder, which are declared elsewhere.
 */
using BribeDor.Public.ActStructure;
using System.Runtime.InteropServices;

namespace BribeDor.Public
{
    /// <summary>
    /// Int-backed with values starting at 1, so default(MSG_MAIN_TYPE), which is 0, matches no
    /// named member.
    /// </summary>
    public enum MSG_MAIN_TYPE : int
    {
        MAIN_TYPE_BLE = 1,
        MAIN_TYPE_PEN = 2
    }

    namespace EvtStruct
    {
        /// <summary>
        /// Holds a managed string reference next to an int, unlike the structs below, which hold
        /// only value fields or pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AFEAuth_
        {
            public string status;
            public int state;
        };

        /// <summary>
        /// Three single-byte fields, so the packed size is 3 bytes, with mode at offset 0 and
        /// failcode at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFECalibResult_
        {
            public byte mode;
            public byte rescode;
            public byte failcode;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEClearStorage_
        {
            public bool bSuccess;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetBattery_
        {
            public byte val;
            public byte status;
        };

        /// <summary>
        /// The array field stores only a reference, and the element bytes live in a separate
        /// managed array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetCalibPara_
        {
            public byte[] data;
        };

        /// <summary>
        /// Declared unsafe because DeviceName is a raw pointer; Len is a ushort, so it ranges from
        /// 0 to 65535.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetDeviceName_
        {
            public ushort Len;
            public byte* DeviceName;
        };

        /// <summary>
        /// Uses a ulong count, 8 bytes, which is wider than the uint count in AFEGetDotsCount_.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetDotsCountPublic_
        {
            public ulong count;
        };

        /// <summary>
        /// The packed size is 4 + 1 + 1 = 6 bytes; default alignment would instead pad it to 8
        /// after the two trailing bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetDotsCount_
        {
            public uint count;
            public byte type;
            public byte extraFunctionFlag;
        };

        /// <summary>
        /// Has the same ushort-plus-pointer shape as AFEGetDeviceName_, and the pointer sits at
        /// offset 2 because of Pack = 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetID_
        {
            public ushort count;
            public byte* ID;
        };

        /// <summary>
        /// Two ushorts, 4 bytes in total, each ranging from 0 to 65535.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetStandbyTime_
        {
            public ushort sec_standby;
            public ushort min_powerdown;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetStorageSize_
        {
            public int size;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetVersion_
        {
            public ushort count;
            public byte* version;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetWifiSSID_
        {
            public ushort count;
            public byte* content;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEGetWorkingMode_
        {
            public byte res;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEOfflineTaskReady_
        {
            public int state;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEOverlayCnt_
        {
            public uint cnt;
        };

        /// <summary>
        /// Two uints, time at offset 0 and cnt at offset 4, for 8 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEPktLog_
        {
            public uint time;
            public uint cnt;
        };

        /// <summary>
        /// Backed by ushort with implicit values StateOn = 0, StateOff = 1, SetOk = 2 and SetFail =
        /// 3, so a zeroed payload reads as StateOn.
        /// </summary>
        public enum AFERealtimeNotifyType : ushort
        {
            StateOn,

            StateOff,

            SetOk,

            SetFail
        }

        /// <summary>
        /// Real-time status notification structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFERealtimeNotify_
        {
            /// <summary>
            /// This is the only field, so the struct occupies exactly the 2 bytes of the
            /// ushort-backed enum.
            /// </summary>
            public AFERealtimeNotifyType ret;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFESetStandbyTime_
        {
            public bool bSuccess;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEUpdateFWProgress_
        {
            public byte progress;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEUpdateFW_
        {
            public byte res;
        };

        /// <summary>
        /// page is a signed short followed by two bytes, giving a packed size of 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFEUpdatingOTA_
        {
            public short page;
            public byte success;
            public byte errcode;
        };

        /// <summary>
        /// Has no access modifier, so this struct and AFEWifiRecorder_ are internal to the
        /// assembly, unlike the public structs here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct AFEWifiPlayer_
        {
            public AFAWifiPlayer.AFAWifiPlayerActionType t;
            public ushort statecode;
        };

        /// <summary>
        /// statecode and datalen follow the enum field with no padding, and the pointer comes right
        /// after them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        unsafe struct AFEWifiRecorder_
        {
            public AFAWifiRecorder.AFAWifiRecorderActionType t;
            public ushort statecode;
            public ushort datalen;
            public byte* pData;
        };

        /**
         * Read otaSize structure.
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFE_ReadOTASize_
        {
            public int size;
        };

        /**
         * set_working_mode return structure.
         */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct AFE_SetWorkingModeResult_
        {
            public byte result;
        };
    }
}
