/*
 * Parses and builds single WebSocket frames. The byte constructor reads the two-byte header, then
 * a 2- or 8-byte extended length when the header length is 126 or 127, then a 4-byte mask when one
 * is flagged. It then copies as much payload as the buffer holds and unmasks it. The string
 * constructor builds an unmasked frame from UTF-8 text with the matching length encoding, and
 * GetBytes writes header, extension, mask and payload back out in that order.
 */
using System;
using System.Text;

namespace WebSocketsServer
{
    public class DataFrame
    {
        private DataFrameHeader _header;
        /// <summary>
        /// The empty defaults let the offset arithmetic and GetBytes treat a missing extension or
        /// mask as zero bytes.
        /// </summary>
        private byte[] _extend = new byte[0];
        private byte[] _mask = new byte[0];
        private byte[] _content = new byte[0];
        public DataFrame(byte[] buffer)
        {
            _header = new DataFrameHeader(buffer);
            //处理Extend数据
            if (_header.Length == 126)
            {
                _extend = new byte[2];
                // The extended length starts right after the two header bytes.
                Buffer.BlockCopy(buffer, 2, _extend, 0, 2);
            }
            else if (_header.Length == 127)
            {
                _extend = new byte[8];
                Buffer.BlockCopy(buffer, 2, _extend, 0, 8);
            }
            //处理Mask
            if (_header.HasMask)
            {
                _mask = new byte[4];
                // The mask follows the extended length, so its offset is 2 plus 0, 2 or 8.
                Buffer.BlockCopy(buffer, _extend.Length + 2, _mask, 0, 4);
            }
            //处理Content
            if (_extend.Length == 0)
            {
                // The payload length is clamped to the bytes actually in the buffer, so a short
                // buffer yields a truncated payload rather than an exception.
                _content = new byte[Math.Min((int)_header.Length, buffer.Length - _extend.Length - _mask.Length - 2)];
                Buffer.BlockCopy(buffer, _extend.Length + _mask.Length + 2, _content, 0, _content.Length);
            }
            else if (_extend.Length == 2)
            {
                // Big-endian 16-bit length: bytes 1 and 44 give 1*256+44 = 300.
                Int32 len = _extend[0] * 256 + _extend[1];
                _content = new byte[Math.Min(len, buffer.Length - _extend.Length - _mask.Length - 2)];
                Buffer.BlockCopy(buffer, _extend.Length + _mask.Length + 2, _content, 0, _content.Length);
            } 
            //处理长度
            else
            {
                long len = 0;
                long n = 1;
                // Big-endian 64-bit length, accumulated from the last byte upward, with each
                // earlier byte weighted 256 times more.
                for (int i = 7; i >= 0; i--)
                {
                    len += _extend[i] * n;
                    n *= 256;
                }
                _content = new byte[Math.Min(len, buffer.Length - _extend.Length - _mask.Length - 2)];
                Buffer.BlockCopy(buffer, _extend.Length + _mask.Length + 2, _content, 0, _content.Length);
            }
            //解密数据
            if (_header.HasMask)
                _content = Mask(_content, _mask);
        }

        public DataFrame(string content)
        {
            _content = Encoding.UTF8.GetBytes(content);
            Int32 len = _content.Length;
            //小于126
            if (len < 126)
            {
                _extend = new byte[0];
                // Payloads under 126 bytes put their length straight into the header with no
                // extension bytes.
                _header = new DataFrameHeader(true, false, false, false, 1, false, len);
            }
            //小于65536
            else if (len < 65536)
            {
                _extend = new byte[2];
                _header = new DataFrameHeader(true, false, false, false, 1, false, 126);
                // For 300 bytes this writes 1 and 44, which the byte constructor decodes back to
                // 300.
                _extend[0] = (byte)(len / 256);
                _extend[1] = (byte)(len % 256);
            }
            //大于65536
            else
            {
                _extend = new byte[8];
                _header = new DataFrameHeader(true, false, false, false, 1, false, 127);
                Int32 left = len;
                Int32 unit = 256;
                // Fills bytes 7 down to 2 from the low end; bytes 0 and 1 stay zero, which is
                // enough for an Int32 length.
                for (int i = 7; i > 1; i--)
                {
                    _extend[i] = (byte)(left % unit);
                    left = left / unit;
                    if (left == 0)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// 返回字节数组
        /// </summary>
        /// <returns></returns>
        public Byte[] GetBytes()
        {
            byte[] buffer = new byte[2 + _extend.Length + _mask.Length + _content.Length];
            // Only two header bytes are written, so the frame is header, extension, mask and
            // payload with no gaps.
            Buffer.BlockCopy(_header.GetBytes(), 0, buffer, 0, 2);
            Buffer.BlockCopy(_extend, 0, buffer, 2, _extend.Length);
            Buffer.BlockCopy(_mask, 0, buffer, 2 + _extend.Length, _mask.Length);
            Buffer.BlockCopy(_content, 0, buffer, 2 + _extend.Length + _mask.Length, _content.Length);
            return buffer;
        }
        /// <summary>
        /// 返回文本
        /// </summary>
        public String Text
        {
            get
            {
                // Only frames with opcode 1 yield text; any other opcode gives an empty string.
                return _header.OpCode != 1 ? String.Empty : Encoding.UTF8.GetString(_content);
            }
        }

        private Byte[] Mask(Byte[] data, Byte[] mask)
        {
            for (Int32 i = 0; i < data.Length; i++)
            {
                // XOR with the 4-byte key, cycling by position; applying it twice restores the
                // input, and data is changed in place.
                data[i] = (Byte)(data[i] ^ mask[i % 4]);
            }
            return data;
        }
    }
}
