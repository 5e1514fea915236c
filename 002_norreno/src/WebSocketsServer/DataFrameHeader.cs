/*
 * Parses and builds the two-byte header of a WebSocket frame. One constructor splits received
 * bytes into FIN, three RSV flags, a 4-bit opcode, the mask flag and a 7-bit length. The other
 * constructor takes those values directly, and GetBytes packs the stored fields back into two
 * bytes.
 */
using System;

namespace WebSocketsServer
{
    /// <summary>
    /// 数据帧头(RFC 6455 前两个字节): FIN, RSV1-3, OpCode, Mask 标志, 7位长度
    /// </summary>
    public class DataFrameHeader
    {
        private bool _fin;
        private bool _rsv1;
        private bool _rsv2;
        private bool _rsv3;
        private sbyte _opcode;
        private bool _maskcode;
        private sbyte _payloadlength;

        public sbyte OpCode { get { return _opcode; } }
        public bool HasMask { get { return _maskcode; } }
        public sbyte Length { get { return _payloadlength; } }

        public DataFrameHeader(byte[] buffer)
        {
            // Only the first two bytes are read, and a shorter buffer is rejected before any field
            // is set.
            if (buffer.Length < 2)
                throw new Exception("无效的数据头.");
            //第一个字节
            _fin = (buffer[0] & 0x80) == 0x80;
            _rsv1 = (buffer[0] & 0x40) == 0x40;
            _rsv2 = (buffer[0] & 0x20) == 0x20;
            _rsv3 = (buffer[0] & 0x10) == 0x10;
            _opcode = (sbyte)(buffer[0] & 0x0f);
            //第二个字节
            _maskcode = (buffer[1] & 0x80) == 0x80;
            // Only the low seven bits are kept, so a second byte of 0x85 gives HasMask true and
            // Length 5.
            _payloadlength = (sbyte)(buffer[1] & 0x7f);
        }

        //发送封装数据
        public DataFrameHeader(bool fin, bool rsv1, bool rsv2, bool rsv3, sbyte opcode, bool hasmask, int length)
        {
            _fin = fin;
            _rsv1 = rsv1;
            _rsv2 = rsv2;
            _rsv3 = rsv3;
            _opcode = opcode;
            //第二个字节
            _maskcode = hasmask;
            _payloadlength = (sbyte)length;
        }

        //返回帧头字节
        public byte[] GetBytes()
        {
            byte[] buffer = new byte[2] { 0, 0 };
            // The buffer starts at zero and each flag has its own bit, so XOR sets it; fin with
            // opcode 1, no mask and length 5 gives 0x81, 0x05.
            if (_fin) buffer[0] ^= 0x80;
            if (_rsv1) buffer[0] ^= 0x40;
            if (_rsv2) buffer[0] ^= 0x20;
            if (_rsv3) buffer[0] ^= 0x10;
            buffer[0] ^= (byte)_opcode;
            if (_maskcode) buffer[1] ^= 0x80;
            buffer[1] ^= (byte)_payloadlength;
            return buffer;
        }
    }
}
