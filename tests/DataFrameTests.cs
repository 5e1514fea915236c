/*
 * Checks DataFrame in both directions: text is built into an unmasked server frame whose length
 * field takes the 7-bit, 16-bit or 64-bit form of the WebSocket protocol, and a masked client
 * frame is unmasked back into UTF-8 text, even when the buffer holds less payload than the header
 * announces.
 */
using System.Linq;
using System.Text;
using WebSocketsServer;
using Xunit;

namespace norreno.Tests
{
    public class DataFrameTests
    {
        [Fact]
        public void TextToFrameForEachLengthForm()
        {
            byte[] shortFrame = new DataFrame("hi").GetBytes();
            // 0x81 is a final text frame; a 2-byte payload fits the 7-bit length, so the frame is
            // 4 bytes in all.
            Assert.Equal(new byte[] { 0x81, 2, (byte)'h', (byte)'i' }, shortFrame);

            byte[] mid = new DataFrame(new string('x', 300)).GetBytes();
            // 300 exceeds 125, so the length byte is 126 followed by 300 as two big-endian bytes:
            // 1 × 256 + 44.
            Assert.Equal(new byte[] { 0x81, 126, 1, 44 }, mid.Take(4));
            Assert.Equal(4 + 300, mid.Length);

            byte[] big = new DataFrame(new string('y', 70000)).GetBytes();
            // 70000 exceeds 65535, so 127 is followed by eight big-endian bytes: 70000 = 0x011170,
            // giving 0, 0, 0, 0, 0, 1, 0x11, 0x70.
            Assert.Equal(new byte[] { 0x81, 127, 0, 0, 0, 0, 0, 1, 0x11, 0x70 }, big.Take(10));
            Assert.Equal(10 + 70000, big.Length);
        }

        [Fact]
        public void MaskedClientFrameToText()
        {
            byte[] text = Encoding.UTF8.GetBytes("你好 pen");
            byte[] mask = { 1, 2, 3, 4 };
            // The length byte has 0x80 set to flag the mask; the 10 UTF-8 bytes each XOR with
            // mask[i % 4], and the DataFrame must undo this.
            byte[] frame = new byte[] { 0x81, (byte)(0x80 | text.Length) }.Concat(mask).Concat(text.Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
            Assert.Equal("你好 pen", new DataFrame(frame).Text);

            // Only the 4-byte header and the first 100 of the 300 payload bytes are passed, and
            // Text decodes just what is present.
            byte[] firstBuffer = new DataFrame(new string('x', 300)).GetBytes().Take(4 + 100).ToArray();
            Assert.Equal(new string('x', 100), new DataFrame(firstBuffer).Text);
        }
    }
}
