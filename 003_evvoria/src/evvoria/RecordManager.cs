/*
 * Turns a pen's player and recorder responses into MediaPlayerBusEvent objects queued on
 * iBribeDorMediaPlayer, and builds a record file from downloaded blocks. A GetInfoByIdx response
 * fills infoMap and, depending on actionAfterFectchRecordInfo, asks PenCtrl to play or download
 * that record. setNewDownload must pick an index already present in infoMap, and startTimer starts
 * a 2-second watchdog. Each ReadFile response stores a block by offset, recomputes the contiguous
 * received length and requests more until the file is complete. Meanwhile the watchdog retries a
 * stalled transfer three times before giving up, and thisLock guards the download state shared by
 * the response path and the timer thread.
 */
namespace evvoria
{
    using BribeDor;
    using BribeDor.Public.EvtStruct;
    using evvoria.Public.SocketEvt;
    using evvoria.NetCoreServer;
    using NetCoreServer;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using AFAWifiPlayerActionType = BribeDor.Public.ActStructure.AFAWifiPlayer.AFAWifiPlayerActionType;
    using AFAWifiRecorderActionType = BribeDor.Public.ActStructure.AFAWifiRecorder.AFAWifiRecorderActionType;
 
  class RecordManager
    {
      /// <summary>
      /// One record on the device: its index, startOffset and length, plus received, the number of
      /// bytes held without a gap from offset 0.
      /// </summary>
      public class WifiRecordFile
      {
        public ushort idx;
        public uint startOffset;
        public uint length;
        public uint resv1;
        public uint resv2;
        public uint received = 0;
        public byte[] totalbytes = new byte[0];
        public WifiRecordFile(ushort idx, uint startOffset, uint length)
        {
          this.idx = idx;
          this.startOffset = startOffset;
          this.length = length;
        }
        /// <summary>
        /// The copy carries only idx, startOffset and length; received and totalbytes start fresh.
        /// </summary>
        public static WifiRecordFile Copy(WifiRecordFile mWifiRecordFile)
        {
          return new WifiRecordFile(mWifiRecordFile.idx, mWifiRecordFile.startOffset, mWifiRecordFile.length);
        }
      }

      /// <summary>
      /// state holds a status code, count, record index or value depending on t. data is null
      /// except in download results and download timeouts.
      /// </summary>
      public class MediaPlayerBusEvent
      {
        public string macstr;
        public AFE_MediaPlayer_EVENT_TYPE t;
        public int state;
        public byte[] data;
        public MediaPlayerBusEvent(string macstr, AFE_MediaPlayer_EVENT_TYPE t, int state, byte[] data)
        {
          this.macstr = macstr;
          this.t = t;
          this.state = state;
          this.data = data;
        }
      }


      public enum MediaPlayerStatus
      {
        MediaPlayerStatusNone,
        MediaPlayerStatusPlaying,
        MediaPlayerStatusPause,
        MediaPlayerStatusRecordInit,
        MediaPlayerStatusRecording
      }

      /// <summary>
      /// Receives every event this class produces.
      /// </summary>
      public interface IAFPenMediaPlayer
      {
        void MediaPlayerEnqueueEvent(MediaPlayerBusEvent evt);
      }

      private MediaPlayerStatus lastMediaPlayerStatus = MediaPlayerStatus.MediaPlayerStatusNone;

      /// <summary>
      /// 1 makes a successful record-info response start playback and 2 makes it start a download.
      /// Any other value only affects which error is reported. The value is reset to 0 after each
      /// info response.
      /// </summary>
      public int actionAfterFectchRecordInfo = 0;

      public IAFPenMediaPlayer iBribeDorMediaPlayer;

      public string macstr;

      /// <summary>
      /// Held weakly. Once PenCtrl has been collected, follow-up requests and retries are skipped
      /// without notice.
      /// </summary>
      public WeakReference<PenCtrl> super;

      private int cnt;

      /// <summary>
      /// After this call, the next GETSTATUS response is forwarded even if its code equals the last
      /// one.
      /// </summary>
      public void resetLastPlayerStatus()
      {
        this.lastPlayerStatus = -1;
      }

      public void setNewDownload(ushort num)
      {
        // The Dictionary indexer throws KeyNotFoundException if num has not been stored by a
        // GetInfoByIdx response.
        this.transferingWifiRecordFile = this.infoMap[num];
      }

      /// <summary>
      /// Restores three retries, drops the stored blocks and stops the watchdog.
      /// transferingWifiRecordFile itself is left unchanged.
      /// </summary>
      public void resetDownloadCache()
      {
        this.retryCnt = 3;
        this.downloadFileBlocks.Clear();
        if (this.timerTransferingWifiRecordFile != null)
        {
          this.timerTransferingWifiRecordFile.Dispose();
          this.timerTransferingWifiRecordFile = null;
        }
      }

      /// <summary>
      /// Progress is judged against lstTransferingWifiRecordFile, which every ReadFile response
      /// replaces with a received value of 0. Trace: a block brings received to 2B. The next tick
      /// sees 0 ≠ 2B and copies 2B into the snapshot. A following tick with no new block finds the
      /// two equal and retries. If received is still 0 because no block at offset 0 has arrived,
      /// the first tick already retries.
      /// </summary>
      private void timeoutTransferingWifiRecordFile()
      {
        // Checked outside the lock. It stops ticks that arrive after resetDownloadCache has
        // cleared the field.
        if (this.timerTransferingWifiRecordFile == null) return;
        lock (this.thisLock)
        {
          if (this.transferingWifiRecordFile != null)
          {
            // Until the first block arrives the snapshot is null, so the watchdog neither retries
            // nor times out.
            if (this.lstTransferingWifiRecordFile != null && this.lstTransferingWifiRecordFile.received == this.transferingWifiRecordFile.received)
            {
              if (this.transferingWifiRecordFile.length - this.transferingWifiRecordFile.received != 0)
              {
                if (this.super.TryGetTarget(out PenCtrl penCtrl))
                {
                  // Each ReadFile response restores retryCnt to 3. So three stalled ticks in a row
                  // re-request the file, and the fourth gives up.
                  if (this.retryCnt > 0)
                  {
                    this.retryCnt--;
                    penCtrl.AFAP_RequestRecorderDownloadFile(this.macstr, this.transferingWifiRecordFile);
                  }
                  else
                  {
                    // On giving up, the stored blocks are joined in offset order and delivered
                    // with the timeout event, even if they contain gaps.
                    List<uint> offsets = this.downloadFileBlocks.Keys.OrderBy(key => key).ToList();
                    byte[] fileData = new byte[0];
                    foreach (uint offset in offsets)
                    {
                      fileData = fileData.Concat(this.downloadFileBlocks[offset]).ToArray();
                    }
                    this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventDownloadErrorTimeout, this.transferingWifiRecordFile.idx, fileData));
                    this.resetDownloadCache();
                  }
                }
              }
            }
            else if (this.lstTransferingWifiRecordFile != null)
            {
              this.lstTransferingWifiRecordFile.received = this.transferingWifiRecordFile.received;
            }
          }
        }
      }

      public void startTimer()
      {
        // The first tick runs at once, then one every 2000 ms on a thread-pool thread.
        this.timerTransferingWifiRecordFile = new System.Threading.Timer((object _) => this.timeoutTransferingWifiRecordFile(), null, 0, 2000);
      }

      public void processPlayerRetObj(AFEWifiPlayer_ objstruct)
      {
        // Each player action maps to one event that carries statecode. Action types not listed
        // produce nothing.
        switch (objstruct.t)
        {
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypePlay:
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerPlay, objstruct.statecode, null));
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypePAUSE:
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerPause, objstruct.statecode, null));
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypeResume:
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerResume, objstruct.statecode, null));
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypeSTOP:
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerStop, objstruct.statecode, null));
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypeCHANGEVOL:
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerChangeVolume, objstruct.statecode, null));
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypeGETSTATUS:
            // Status is sent only when it changes. lastPlayerStatus starts at -1, so the first
            // status is sent unless it is -1.
            if (this.lastPlayerStatus != objstruct.statecode)
            {
              this.lastPlayerStatus = objstruct.statecode;
              this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerGetStatus, objstruct.statecode, null));
            }
            break;
          case AFAWifiPlayerActionType.AFAWifiPlayerActionTypeGETVOL:
            // Only the bits above the low 8 reach the event, e.g. a statecode of 0x0A00 (2560)
            // gives 10.
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerGetVolume, objstruct.statecode >> 8, null));
            break;
        }
      }

      public unsafe void processRecordRetObj(AFEWifiRecorder_ objstruct)
      {
        // The watchdog takes the same lock, so storing a block and handling a timeout never
        // interleave.
        lock (this.thisLock)
        {
          MemoryStream memoryStream = new MemoryStream();
          BigEndianBinaryReader binaryReader = null;
          // The payload is copied from native pData into a managed array and read big-endian. With
          // datalen 0 no reader exists, so branches that need data either skip or fall back to
          // zeros.
          if (objstruct.datalen > 0U)
          {
            byte[] rawData = new byte[objstruct.datalen];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)objstruct.pData, rawData, 0, objstruct.datalen);
            memoryStream = new MemoryStream(rawData);
            binaryReader = new BigEndianBinaryReader(memoryStream);
          }
          if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionGetCnt)
          {
            if (binaryReader != null)
            {
              int count = binaryReader.ReadUInt16();
              this.cnt = count;
              this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderFileCnt, count, null));
            }
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionGetInfoByIdx)
          {
            // Without a payload all three values read as 0, which leads to the error branch.
            ushort recordIdx = binaryReader?.ReadUInt16() ?? 0;
            uint startOffset = binaryReader?.ReadUInt32() ?? 0U;
            uint length = binaryReader?.ReadUInt32() ?? 0U;
            // A zero offset or a zero length is treated as no record at that index.
            if (startOffset != 0U && length != 0U)
            {
              this.infoMap[recordIdx] = new WifiRecordFile(recordIdx, startOffset, length);
              if (this.super.TryGetTarget(out PenCtrl penCtrl))
              {
                if (this.actionAfterFectchRecordInfo == 1)
                {
                  penCtrl.AFAP_RequestPlayerPlayRecord(this.macstr, recordIdx);
                }
                else if (this.actionAfterFectchRecordInfo == 2)
                {
                  penCtrl.AFAP_RequestRecorderDownloadIdx(this.macstr, recordIdx);
                }
              }
            }
            else
            {
              if (this.actionAfterFectchRecordInfo == 1)
              {
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayErrorInfo, recordIdx, null));
              }
              else if (this.actionAfterFectchRecordInfo == 2)
              {
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventDownloadErrorInfo, recordIdx, null));
              }
              else
              {
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventPlayerErr, recordIdx, null));
              }
            }
            // The follow-up action applies to one info response only.
            this.actionAfterFectchRecordInfo = 0;
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionRecordStart)
          {
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderStart, objstruct.statecode, null));
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionRecordStop)
          {
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderStop, objstruct.statecode, null));
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionRecordReadFile)
          {
            if (binaryReader != null)
            {
              // Any block reply restores the retry budget, even one that is discarded below.
              this.retryCnt = 3;
              // Payload layout is a 2-byte index, a 4-byte offset, a 4-byte length, then the block
              // bytes. The bytes read are capped at what remains, e.g. datalen 110 with
              // blockLength 512 yields 100 bytes.
              ushort fileIdx = binaryReader.ReadUInt16();
              uint blockOffset = binaryReader.ReadUInt32();
              uint blockLength = binaryReader.ReadUInt32();
              long available = memoryStream.Length - memoryStream.Position;
              if (available < 0L)
              {
                available = 0L;
              }
              byte[] blockData = binaryReader.ReadBytes((int)Math.Min(blockLength, available));
              // A block for another file, or one starting past the file's length, is dropped
              // without a further request.
              if (this.transferingWifiRecordFile == null || fileIdx != this.transferingWifiRecordFile.idx)
              {
                return;
              }
              if (blockOffset >= this.transferingWifiRecordFile.length)
              {
                return;
              }
              // A repeated offset replaces the earlier block.
              this.downloadFileBlocks[blockOffset] = blockData;
              List<uint> offsets = this.downloadFileBlocks.Keys.OrderBy(key => key).ToList();
              // Fresh snapshot with received 0, for the watchdog's comparison.
              this.lstTransferingWifiRecordFile = new WifiRecordFile(fileIdx, this.transferingWifiRecordFile.startOffset, this.transferingWifiRecordFile.length);
              // Counts bytes held without a gap from offset 0, stepping by
              // PenCtrl.RecordBlockSize. With block size B and offsets 0, B and 3B, the first two
              // match and 3B ≠ 2B stops the walk, so received becomes 2B.
              uint contiguous = 0U;
              for (int i = 0; i < offsets.Count; i++)
              {
                if (offsets[i] == contiguous)
                {
                  contiguous += PenCtrl.RecordBlockSize;
                }
                else
                {
                  break;
                }
              }
              this.transferingWifiRecordFile.received = contiguous;
              // Each block counts as a full B, even a short last block. For example, a 1000-byte
              // file with B = 512 completes after offsets 0 and 512, with received at 1024.
              if (this.transferingWifiRecordFile.length > this.transferingWifiRecordFile.received)
              {
                if (this.super.TryGetTarget(out PenCtrl penCtrl))
                {
                  // PenCtrl gets the file with its updated received value, which it uses for the
                  // next request.
                  penCtrl.AFAP_RequestRecorderDownloadFile(this.macstr, this.transferingWifiRecordFile);
                }
              }
              else
              {
                // Every kept block starts below length and, at this point, they form one run from
                // 0. Joining them in offset order therefore gives the whole file.
                byte[] fileData = new byte[0];
                foreach (uint offset in offsets)
                {
                  fileData = fileData.Concat(this.downloadFileBlocks[offset]).ToArray();
                }
                // Cleared before resetDownloadCache stops the watchdog and before the event is
                // queued.
                this.transferingWifiRecordFile = null;
                this.resetDownloadCache();
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderDownloadFile, objstruct.statecode, fileData));
              }
            }
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionRecordErase)
          {
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderErase, objstruct.statecode, null));
          }
          else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionGetStatus)
          {
            this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderGetStatus, objstruct.statecode, null));
          }
          else if (objstruct.t != AFAWifiRecorderActionType.AFAWifiRecorderActionGetPktSize)
          {
            if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionSetRecordMaxDuration)
            {
              this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderSetMaxDuration, objstruct.statecode, null));
            }
            else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionGetRecordMaxDuration)
            {
              if (binaryReader != null)
              {
                uint maxDuration = binaryReader.ReadUInt32();
                // The unsigned value is cast to int for the event's state.
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderGetMaxDuration, (int)maxDuration, null));
              }
            }
            else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionSetAllowBtnRecord)
            {
              this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderSetAllowBtnRecord, objstruct.statecode, null));
            }
            else if (objstruct.t == AFAWifiRecorderActionType.AFAWifiRecorderActionGetAllowBtnRecord)
            {
              if (binaryReader != null)
              {
                ushort allowBtnRecord = binaryReader.ReadUInt16();
                this.iBribeDorMediaPlayer.MediaPlayerEnqueueEvent(new MediaPlayerBusEvent(this.macstr, AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderGetAllowBtnRecord, allowBtnRecord, null));
              }
            }
          }
          // Also closes the empty stream created when there is no payload.
          if (memoryStream != null)
          {
            memoryStream.Close();
          }
        }
      }

      /// <summary>
      /// Record info keyed by record index, filled by GetInfoByIdx responses.
      /// </summary>
      public Dictionary<ushort, WifiRecordFile> infoMap = new Dictionary<ushort, WifiRecordFile>();

      /// <summary>
      /// Received blocks keyed by their offset within the file being downloaded.
      /// </summary>
      private Dictionary<uint, byte[]> downloadFileBlocks = new Dictionary<uint, byte[]>();

      private object thisLock = new object();

      private WifiRecordFile transferingWifiRecordFile;

      private WifiRecordFile lstTransferingWifiRecordFile;

      private System.Threading.Timer timerTransferingWifiRecordFile;

      private int retryCnt = 3;

      /// <summary>
      /// -1 means no status has been seen yet.
      /// </summary>
      private int lastPlayerStatus = -1;
    }
}
