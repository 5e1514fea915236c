/*
 * Checks from the shared console log that program start bound the database, connected Redis,
 * registered the Kafka topics and started the pen-data consumer, opened the Wi-Fi pen server on
 * port 8181 and reported the USB pen service. It then opens a WebSocket to that server, sends a
 * binary hello, and expects both a state log for the MAC taken from the hello and an echo with two
 * bytes appended.
 */
using System.Linq;
using System.Threading;
using WebSocketSharp;
using Xunit;

namespace norreno.Tests
{
    [Collection("program")]
    public class StartTests
    {
        [Fact]
        public void StartSetsEachPartGoing()
        {
            // The fixture has already started the program, so these lines were written during
            // start-up.
            string log = ProgramFixture.Text;
            Assert.Contains("DB bound: norreno", log);
            Assert.Contains("Redis connected: True", log);
            Assert.Contains("Kafka topics registered: penData,penDataSummary; consumer started on penData", log);
            Assert.Contains("Wi-Fi pen server listening on port 8181", log);
            Assert.Contains("USB pen service: no licence", log);

            byte[] hello = { 0xAB, 0xBA, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            byte[] answer = null;
            using (var ws = new WebSocket("ws://127.0.0.1:8181"))
            {
                ws.OnMessage += (s, e) => answer = answer ?? e.RawData;
                ws.Connect();
                ws.Send(hello);
                // The MAC in the expected line is the hello's last six bytes, 0A to 0F.
                Assert.True(ProgramFixture.WaitLog("0A:0B:0C:0D:0E:0F setState=1"));
                for (int i = 0; i < 100 && answer == null; i++) Thread.Sleep(50);
                // The reply must be the hello followed by 0xEF and 0xAB; only the first message is
                // kept, because answer is assigned only while it is null.
                Assert.Equal(hello.Concat(new byte[] { 0xEF, 0xAB }), answer);
            }
        }
    }
}
