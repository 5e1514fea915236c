using System;
using System.IO;

namespace evvoria
{
    /// <summary>
    /// Reads the numbers of the pen's recorder data, which are big-endian.
    /// </summary>
    class BigEndianBinaryReader : BinaryReader
    {
        public BigEndianBinaryReader(Stream stream) : base(stream) { }

        public override ushort ReadUInt16()
        {
            byte[] b = ReadBytes(2);
            Array.Reverse(b);
            return BitConverter.ToUInt16(b, 0);
        }

        public override uint ReadUInt32()
        {
            byte[] b = ReadBytes(4);
            Array.Reverse(b);
            return BitConverter.ToUInt32(b, 0);
        }
    }
}
