using System;
using System.IO;
using System.Linq;
using System.Threading;
using BribeDor;
using PenStandIn;
using Xunit;
using Player = BribeDor.Public.ActStructure.AFAWifiPlayer.AFAWifiPlayerActionType;
using Recorder = BribeDor.Public.ActStructure.AFAWifiRecorder.AFAWifiRecorderActionType;

namespace norreno.Tests
{
    [Collection("program")]
    public class MediaTests
    {
        [Fact]
        public void DownloadSavesTheRecordingAndTimesOutOnAStall()
        {
            // The ulong is the same address as the colon-separated "A1:B2:C3:D4:00:11" used in the
            // requests and log lines.
            ulong mac = 0xA1B2C3D40011;
            // Bytes cycle through i × 7 so that any misplaced or dropped block changes the saved
            // file.
            byte[] recording = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
            Pen pen = PenTests.connect(mac, 0);
            pen.AddRecording(3, recording);
            // The last argument selects the result: here 2 leads to the download events, while 1
            // in the next test leads to the play events.
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:11", 3, 2);
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:11 MediaPlayerEventRecorderDownloadFile state=0 bytes=10000 saved "));
            string line = ProgramFixture.Text.Split('\n').First(l => l.Contains("A1:B2:C3:D4:00:11 MediaPlayerEventRecorderDownloadFile"));
            // The saved file's path is the rest of the log line after "saved ", trimmed of its
            // line ending, and its contents must equal the recording byte for byte.
            Assert.Equal(recording, File.ReadAllBytes(line.Substring(line.IndexOf("saved ") + 6).Trim()));

            Func<int> blocksSent = () => pen.Sent.Count(f => f[0] == 0x0B && f[1] == (byte)Recorder.AFAWifiRecorderActionRecordReadFile);
            int before = blocksSent();
            pen.StallAfterBlocks = 1;
            // Once a block beyond the earlier count has gone out, the next answered command sets
            // StallAfterBlocks back to 0.
            pen.CommandAnswered += c => { if (blocksSent() > before) pen.StallAfterBlocks = 0; };
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:11", 3, 2);
            // The log must show the timeout event with 4096 bytes received; the wait is longer
            // than the default because the timeout has to expire first.
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:11 MediaPlayerEventDownloadErrorTimeout state=3 bytes=4096", 20000));
        }

        [Fact]
        public void PlayAndMissingRecordings()
        {
            Pen pen = PenTests.connect(0xA1B2C3D40012, 0);
            pen.AddRecording(1, new byte[5000]);
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:12", 1, 1);
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:12 MediaPlayerEventPlayerPlay state=0"));
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:12", 9, 1);
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:12 MediaPlayerEventPlayErrorInfo state=9"));
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:12", 9, 2);
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:12 MediaPlayerEventDownloadErrorInfo state=9"));

            pen.FrameReceived += f => { if (f[0] == 0x8A) pen.Send(new byte[] { 0x0B, (byte)Recorder.AFAWifiRecorderActionGetInfoByIdx, 0, 0, 0, 0 }); };
            PenCtrl.Instance.AFAP_RequestRecorderInfo("A1:B2:C3:D4:00:12", 1, 1);
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:12 MediaPlayerEventPlayErrorInfo state=0"));
        }

        [Fact]
        public void EachResultReachesItsEvent()
        {
            // A MAC no other test uses keeps the CountLog checks below free of other tests' lines.
            const string mac = "A1:B2:C3:D4:00:13";
            Pen pen = PenTests.connect(0xA1B2C3D40013, 0);
            pen.AddRecording(1, new byte[100]);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeCHANGEVOL, 5);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeGETVOL, 0);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypePlay, 1);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypePAUSE, 0);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeGETSTATUS, 0);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeGETSTATUS, 0);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeResume, 0);
            PenCtrl.Instance.AFAP_RequestPlayer(mac, Player.AFAWifiPlayerActionTypeSTOP, 0);
            foreach (Recorder r in new[] { Recorder.AFAWifiRecorderActionGetCnt, Recorder.AFAWifiRecorderActionRecordStart, Recorder.AFAWifiRecorderActionGetStatus, Recorder.AFAWifiRecorderActionRecordStop,
                Recorder.AFAWifiRecorderActionSetRecordMaxDuration, Recorder.AFAWifiRecorderActionGetRecordMaxDuration, Recorder.AFAWifiRecorderActionSetAllowBtnRecord, Recorder.AFAWifiRecorderActionGetAllowBtnRecord, Recorder.AFAWifiRecorderActionRecordErase })
                PenCtrl.Instance.AFAP_RequestRecorder(mac, r, 0, r == Recorder.AFAWifiRecorderActionSetRecordMaxDuration ? 90u : 0u);
            // Erase is the last request sent, so its event appearing, followed by a short pause,
            // lets the earlier results be logged before they are counted.
            Assert.True(ProgramFixture.WaitLog(mac + " MediaPlayerEventRecorderErase"));
            Thread.Sleep(300);
            foreach (string e in new[] { "PlayerChangeVolume state=5", "PlayerGetVolume state=5", "PlayerPlay state=0", "PlayerPause", "PlayerGetStatus state=2", "PlayerResume", "PlayerStop",
                "RecorderFileCnt state=1", "RecorderStart", "RecorderGetStatus state=1", "RecorderStop", "RecorderSetMaxDuration", "RecorderGetMaxDuration state=90", "RecorderSetAllowBtnRecord", "RecorderGetAllowBtnRecord state=0", "RecorderErase" })
                Assert.Equal(1, ProgramFixture.CountLog(mac + " MediaPlayerEvent" + e));
        }

        [Fact]
        public void FirmwareUpdateSwitchesModeAndSendsTheFile()
        {
            Pen pen = PenTests.connect(0xA1B2C3D40014, 0);
            byte[] firmware = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            // A return value of 0 means the update was accepted, and its progress is then followed
            // through the log.
            Assert.Equal(0, PenCtrl.Instance.AFAP_UpdateFirmware("A1:B2:C3:D4:00:14", firmware));
            Assert.True(ProgramFixture.WaitLog("A1:B2:C3:D4:00:14 OTA BlocksWriteDone 100%"));
            Assert.Contains("A1:B2:C3:D4:00:14 OTA WokringModeChanged", ProgramFixture.Text);
            Assert.Contains("A1:B2:C3:D4:00:14 OTA Transfering 33%", ProgramFixture.Text);
            Assert.Equal(firmware, pen.OtaBytes);
            Assert.Equal(0, pen.Mode);
        }
    }
}
