/*
 * Pairs a message kind with a raw byte payload; OnClose takes the implicit value 2.
 */
using System;

namespace evvoria.NetCoreServer.BleCmd
{
    public struct EchoMsgStruct
    {
        public enum EchoMsgType
        {
            FromPkt = 1,
            OnClose
        }
        /// <summary>
        /// A default-initialised struct holds 0 here, which matches neither enum member.
        /// </summary>
        public EchoMsgType msgType;
        public Byte[] rawData;

        public EchoMsgStruct(EchoMsgType msgType, Byte[] rawData)
        {
            this.msgType = msgType;
            this.rawData = rawData;
        }
    }
}
