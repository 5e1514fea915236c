/*
 * Wire structs and action codes of the pen link. AFEDot_ and AFEGetDots_ read and write their
 * fields with BinaryReader and BinaryWriter, little-endian in declaration order, which is how
 * PenCtrl decodes Dot and GetDots frames. The media event enum names the kinds of event passed to
 * a media player, and the two action enums give the byte that CmdPlayer and CmdRecorder frames
 * carry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace BribeDor.Public.EvtStruct
{
    /// <summary>
    /// One dot of the pen: position on its page, force, and type (0 down, 1 move, 2 up/stroke end).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEDot_
    {
        /// <summary>
        /// Packed with no padding, a dot is 15 bytes in memory and on the wire: 4 for X, 4 for Y, 2
        /// for force, 1 for type and 4 for page.
        /// </summary>
        public int X;
        public int Y;
        public ushort force;
        public byte type;
        public uint page;

        /// <summary>
        /// Reads the fields in the order Write emits them, so a dot written and read back comes out
        /// unchanged.
        /// </summary>
        public static AFEDot_ Read(BinaryReader br)
        {
            return new AFEDot_ { X = br.ReadInt32(), Y = br.ReadInt32(), force = br.ReadUInt16(), type = br.ReadByte(), page = br.ReadUInt32() };
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(X); bw.Write(Y); bw.Write(force); bw.Write(type); bw.Write(page);
        }

        public byte[] toBytes()
        {
            MemoryStream ms = new MemoryStream();
            Write(new BinaryWriter(ms));
            return ms.ToArray();
        }
    }

    /// <summary>
    /// A chunk of offline dots answering a dots range request.
    /// </summary>
    public struct AFEGetDots_
    {
        public int readcnt;
        public int readedcnt;
        public int totalCnt;
        public int skipCnt;
        public int dotCnt;
        public AFEDot_[] dots;

        public static AFEGetDots_ Read(BinaryReader br)
        {
            // Five int counts, 20 bytes, come before the dots, and dotCnt sets how many 15-byte
            // dots follow; a frame with 2 dots has 50 bytes after the code byte.
            AFEGetDots_ r = new AFEGetDots_ { readcnt = br.ReadInt32(), readedcnt = br.ReadInt32(), totalCnt = br.ReadInt32(), skipCnt = br.ReadInt32(), dotCnt = br.ReadInt32() };
            r.dots = new AFEDot_[r.dotCnt];
            for (int i = 0; i < r.dotCnt; i++)
                r.dots[i] = AFEDot_.Read(br);
            return r;
        }

        public byte[] toBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(readcnt); bw.Write(readedcnt); bw.Write(totalCnt); bw.Write(skipCnt); bw.Write(dotCnt);
            // dotCnt is written as stored, followed by each element of dots, and a null array
            // writes no dots.
            foreach (AFEDot_ d in dots ?? new AFEDot_[0])
                d.Write(bw);
            return ms.ToArray();
        }

        public string toString()
        {
            // Lists the counts only, not the dots.
            return string.Format("readcnt={0} readedcnt={1} totalCnt={2} skipCnt={3} dotCnt={4}", readcnt, readedcnt, totalCnt, skipCnt, dotCnt);
        }
    }

    /// <summary>
    /// Values run from 0 in declaration order; PenMediaPlayer writes a file only for
    /// MediaPlayerEventRecorderDownloadFile.
    /// </summary>
    public enum AFE_MediaPlayer_EVENT_TYPE
    {
        MediaPlayerEventPlayerPlay,
        MediaPlayerEventPlayerPause,
        MediaPlayerEventPlayerResume,
        MediaPlayerEventPlayerStop,
        MediaPlayerEventPlayerChangeVolume,
        MediaPlayerEventPlayerGetStatus,
        MediaPlayerEventPlayerGetVolume,
        MediaPlayerEventPlayerErr,
        MediaPlayerEventPlayErrorInfo,
        MediaPlayerEventDownloadErrorInfo,
        MediaPlayerEventDownloadErrorTimeout,
        MediaPlayerEventRecorderFileCnt,
        MediaPlayerEventRecorderStart,
        MediaPlayerEventRecorderStop,
        MediaPlayerEventRecorderDownloadFile,
        MediaPlayerEventRecorderErase,
        MediaPlayerEventRecorderGetStatus,
        MediaPlayerEventRecorderSetMaxDuration,
        MediaPlayerEventRecorderGetMaxDuration,
        MediaPlayerEventRecorderSetAllowBtnRecord,
        MediaPlayerEventRecorderGetAllowBtnRecord
    }
}

namespace BribeDor.Public.ActStructure
{
    public class AFAWifiPlayer
    {
        /// <summary>
        /// Starts at 1, so Play is 1 and GETVOL is 7; the value goes out as the action byte of a
        /// CmdPlayer frame.
        /// </summary>
        public enum AFAWifiPlayerActionType : byte
        {
            AFAWifiPlayerActionTypePlay = 1,
            AFAWifiPlayerActionTypePAUSE,
            AFAWifiPlayerActionTypeResume,
            AFAWifiPlayerActionTypeSTOP,
            AFAWifiPlayerActionTypeCHANGEVOL,
            AFAWifiPlayerActionTypeGETSTATUS,
            AFAWifiPlayerActionTypeGETVOL
        }
    }

    public class AFAWifiRecorder
    {
        /// <summary>
        /// Starts at 1, so GetInfoByIdx is 2 and RecordReadFile is 5; the value is sent as the
        /// action byte of a CmdRecorder frame.
        /// </summary>
        public enum AFAWifiRecorderActionType : byte
        {
            AFAWifiRecorderActionGetCnt = 1,
            AFAWifiRecorderActionGetInfoByIdx,
            AFAWifiRecorderActionRecordStart,
            AFAWifiRecorderActionRecordStop,
            AFAWifiRecorderActionRecordReadFile,
            AFAWifiRecorderActionRecordErase,
            AFAWifiRecorderActionGetStatus,
            AFAWifiRecorderActionGetPktSize,
            AFAWifiRecorderActionSetRecordMaxDuration,
            AFAWifiRecorderActionGetRecordMaxDuration,
            AFAWifiRecorderActionSetAllowBtnRecord,
            AFAWifiRecorderActionGetAllowBtnRecord
        }
    }
}
