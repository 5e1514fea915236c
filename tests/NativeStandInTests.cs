using System.Diagnostics;
using DrateRo.HID;
using Xunit;

namespace norreno.Tests
{
    [Collection("program")]
    public class NativeStandInTests
    {
        [Fact]
        public void UsbPenServiceRefusesEveryLicence()
        {
            Assert.Contains("USB pen service: no licence", ProgramFixture.Text);
            DigitalPenHID hid = DigitalPenHID.GetInstance(new sbyte[] { 1, 2, 3 });
            Assert.Equal(ERROR_CODE.ERROR_LICENSE_VALIDATION_FAILED, hid.Start());
            hid.Stop();
        }
    }

    /// <summary>
    /// Runs after the other collections (see SecondProgramLast): the second program started here stays in the
    /// program's Kafka consumer group when it ends, and the broker holds that group's forwarding until it drops it.
    /// </summary>
    [Collection(SecondProgramLast.Collection)]
    public class SecondProgramTests
    {
        [Fact]
        public void ConsoleCloseFreesThePenSdk()
        {
            var program = Process.Start(new ProcessStartInfo("mono", "norreno.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var output = new System.Text.StringBuilder();
            program.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            string text() { lock (output) return output.ToString(); }
            for (int i = 0; i < 600 && !text().Contains("USB pen service"); i++) System.Threading.Thread.Sleep(50);
            Process.Start("kill", "-HUP " + program.Id).WaitForExit();
            Assert.True(program.WaitForExit(20000));
            program.WaitForExit(); // and its output read to the end
            Assert.Contains("AFAP_free", text());
        }
    }
}
