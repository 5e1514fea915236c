/*
 * Sits between the pens and the program. Frames from Wi-Fi pen sessions (AFAP_ReceivedData) and
 * relay pen clients (NotifyDataDelegateImpl) are sorted into hello, close or data frames. Data
 * frames are decoded by their code byte in receivedFrame, passed to the pen's BLEDevice,
 * RecordManager or DataUpdater, and emitted to penEventSink as BLEOutputPkt. Commands go the other
 * way through write, which builds a code byte plus little-endian fields and sends it to a Wi-Fi
 * pen directly or to a relay pen through its WSClient. A pen's device is created on first contact
 * and needs state 1, set by a hello frame, before commands are sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BribeDor.Public.EvtStruct;
using BribeDorDemoWithNetCoreServer;
using evvoria;
using evvoria.NetCoreServer;
using evvoria.NetCoreServer.BleCmd;
using evvoria.Public.SocketEvt;
using Newtonsoft.Json;
using AFAWifiPlayerActionType = BribeDor.Public.ActStructure.AFAWifiPlayer.AFAWifiPlayerActionType;
using AFAWifiRecorderActionType = BribeDor.Public.ActStructure.AFAWifiRecorder.AFAWifiRecorderActionType;

namespace BribeDor
{
    /// <summary>
    /// The SDK side: keeps one BLEDevice per pen, reads every frame a pen sends and hands it to its BLEDevice,
    /// and writes the commands of the BLEDevice and RecordManager to the pen (Wi-Fi pens through the pen server,
    /// relay pens through their WSClient).
    /// </summary>
    class PenCtrl
    {
        /// <summary>
        /// The pen link: every frame but the hello/close control frames is one code byte followed by
        /// the fields of its event struct, little-endian, in declaration order.
        /// </summary>
        public enum PenLinkCode : byte
        {
            // pen to program
            DotsCount = 0x01,           // AFEGetDotsCount_
            StorageSize = 0x02,         // AFEGetStorageSize_
            /// <summary>
            /// A Dot frame is 20 bytes: the code, the 15-byte dot, then the 4-byte storage offset.
            /// </summary>
            Dot = 0x03,                 // AFEDot_, int storage offset
            GetDots = 0x04,             // AFEGetDots_
            RealtimeNotify = 0x05,      // AFERealtimeNotify_
            WorkingMode = 0x06,         // AFEGetWorkingMode_
            WorkingModeChanged = 0x07,  // AFE_SetWorkingModeResult_
            OverlayCnt = 0x08,          // AFEOverlayCnt_
            UpdatingOTA = 0x09,         // AFEUpdatingOTA_
            WifiPlayer = 0x0A,          // AFEWifiPlayer_
            /// <summary>
            /// The layout is a byte action, a ushort state code and a ushort datalen, then up to
            /// datalen bytes.
            /// </summary>
            WifiRecorder = 0x0B,        // AFEWifiRecorder_ (datalen, then the data)
            OfflineTaskReady = 0x0C,    // AFEOfflineTaskReady_
            // program to pen
            CmdGetDotsCount = 0x81,
            /// <summary>
            /// Command codes have the high bit set and run from 0x81 to 0x8A, while the codes a pen
            /// sends run from 0x01 to 0x0C.
            /// </summary>
            CmdGetStorageSize = 0x82,
            CmdRequestDotsRange = 0x83,     // uint offset, uint count
            CmdRealtimeDotNotify = 0x84,    // byte on
            CmdOfflineTaskReady = 0x85,
            CmdGetWorkingMode = 0x86,
            CmdSetWorkingModeOTA = 0x87,
            CmdOTAData = 0x88,              // ushort page, ushort pages, ushort len, data
            CmdPlayer = 0x89,               // byte action, ushort value
            CmdRecorder = 0x8A,             // byte action, ushort idx, uint offset, uint length
        }

        /// <summary>
        /// sendOTAFile cuts firmware files into pages of this size.
        /// </summary>
        public const int OTAPageSize = 1024;
        public const uint RecordBlockSize = 4096;

        private static PenCtrl instance;
        public static PenCtrl Instance
        {
            get
            {
                if (instance == null)
                    instance = new PenCtrl();
                return instance;
            }
        }

        /// <summary>
        /// Keyed by the numeric form of the MAC; relayClients holds the WSClient of each relay pen,
        /// added by Form1.ConnectRelayPen.
        /// </summary>
        public ConcurrentDictionary<ulong, BLEDevice> devices = new ConcurrentDictionary<ulong, BLEDevice>();
        public ConcurrentDictionary<ulong, WSClient> relayClients = new ConcurrentDictionary<ulong, WSClient>();

        /// <summary>
        /// The program's sinks: pen events, media events and firmware update reports.
        /// </summary>
        public Action<BLEOutputPkt> penEventSink;
        /// <summary>
        /// Read by getDevice when a device is created, so a device made before these are set keeps
        /// the references it saw then.
        /// </summary>
        public RecordManager.IAFPenMediaPlayer mediaPlayer;
        public DataUpdater dataUpdater;

        /// <summary>
        /// Page count of the firmware file last sent to each pen, set by sendOTAFile and used by
        /// otaReport for percentages.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, int> otaPages = new ConcurrentDictionary<ulong, int>();

        public BLEDevice getDevice(ulong mac, BLEDevice.DEVICE_TYPE type)
        {
            // GetOrAdd keeps one device per MAC; type and sinks apply only when the device is
            // first made, so a later call with another type returns the existing device unchanged.
            return devices.GetOrAdd(mac, m =>
            {
                BLEDevice dev = BLEDevice.ByMac(m, dataUpdater, this, type);
                dev.mRecordManager = new RecordManager { macstr = Util.LongMac2String(m), super = new WeakReference<PenCtrl>(this), iBribeDorMediaPlayer = mediaPlayer };
                return dev;
            });
        }

        private BLEDevice find(string mac)
        {
            // Null for a MAC that has no device yet.
            devices.TryGetValue(Util.StringMac2Long(mac), out BLEDevice dev);
            return dev;
        }

        private void output(string cmdtype, ulong mac, object content)
        {
            // Strings go out as they are and anything else as JSON, with the MAC turned back into
            // its text form.
            penEventSink?.Invoke(new BLEOutputPkt(cmdtype, "", Util.LongMac2String(mac), content is string s ? s : JsonConvert.SerializeObject(content)));
        }

        /// <summary>
        /// Frames of a Wi-Fi pen, from its session: hello, close, server drop (each followed by the session id), or data.
        /// </summary>
        public void AFAP_ReceivedData(string mac, int len, byte[] data)
        {
            ulong lmac = Util.StringMac2Long(mac);
            // Hello and close frames start with AB BA and carry the session id as text after the
            // marker. The id starts at byte 8 for a hello and at byte 10 when bytes 8-9 are DC EC
            // or DC EE, so a 20-byte hello gives a 12-byte id.
            if (len >= 8 && data[0] == 0xAB && data[1] == 0xBA)
            {
                BLEDevice dev = getDevice(lmac, BLEDevice.DEVICE_TYPE.WIFI);
                bool isClose = len >= 10 && data[8] == 0xDC && (data[9] == 0xEC || data[9] == 0xEE);
                string sessionId = System.Text.Encoding.Default.GetString(data, isClose ? 10 : 8, len - (isClose ? 10 : 8));
                // A close disconnects the pen only when it names the current session of a
                // connected pen, so a late close from an earlier session is ignored.
                if (!isClose)
                    connected(dev, sessionId);
                else if (dev.wifiSessionId == sessionId && dev.state == 1)
                    disconnected(dev);
            }
            else if (len >= 22 && data[0] == 0xFF && data[1] == 0xFE)
            {
                // Frames starting with FF FE also connect the pen, with the session id taken from
                // byte 22 on.
                connected(getDevice(lmac, BLEDevice.DEVICE_TYPE.WIFI), System.Text.Encoding.Default.GetString(data, 22, len - 22));
            }
            else if (devices.TryGetValue(lmac, out BLEDevice dev))
            {
                // Data from a pen that has no device is dropped; the rest is cut to len because
                // the buffer may be longer.
                receivedFrame(dev, data.Take(len).ToArray());
            }
        }

        /// <summary>
        /// Frames of a relay pen, from its WSClient: the hello answer, its close, or data.
        /// </summary>
        public void NotifyDataDelegateImpl(ulong mac, IntPtr handle, int len)
        {
            byte[] data = new byte[len];
            // The relay data lives in unmanaged memory, so it is copied out first; the device is
            // created as BLE type on the first frame.
            Marshal.Copy(handle, data, 0, len);
            BLEDevice dev = getDevice(mac, BLEDevice.DEVICE_TYPE.BLE);
            if (len >= 10 && data[0] == 0xAB && data[1] == 0xBA)
            {
                // Bytes 8-9 EF AB answer the hello with an empty session id, while DC at byte 8
                // closes only a connected pen.
                if (data[8] == 0xEF && data[9] == 0xAB)
                    connected(dev, "");
                else if (data[8] == 0xDC && dev.state == 1)
                    disconnected(dev);
            }
            else
            {
                receivedFrame(dev, data);
            }
        }

        private void connected(BLEDevice dev, string sessionId)
        {
            dev.Log("connected " + sessionId);
            // State 1 is what write checks before sending any command.
            dev.wifiSessionId = sessionId;
            dev.setState(1);
            output(BLEOutputPkt.AFBLEMsgEvtType.BLE_PEN_CONNECTION_SUCCESS, dev.longmac, "");
        }

        private void disconnected(BLEDevice dev)
        {
            dev.Log("disconnected");
            dev.setState(2);
            output(BLEOutputPkt.AFBLEMsgEvtType.BLE_PEN_DISCONNECTED, dev.longmac, "");
        }

        private unsafe void receivedFrame(BLEDevice dev, byte[] data)
        {
            // The raw frame reaches the device before decoding, even when it is empty or has an
            // unknown code.
            dev.onReceivedRawPacket(data);
            dev.onReceivedRaw(data);
            if (data.Length == 0)
                return;
            // The reader starts after the code byte, so each case reads its fields from the first
            // field on.
            BinaryReader br = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            try
            {
                // Codes with no case, including command codes, are ignored.
                switch ((PenLinkCode)data[0])
                {
                    case PenLinkCode.DotsCount:
                        // Count, type and flag take 6 bytes, so a full frame is 7 bytes.
                        AFEGetDotsCount_ count = new AFEGetDotsCount_ { count = br.ReadUInt32(), type = br.ReadByte(), extraFunctionFlag = br.ReadByte() };
                        dev.afterFetchedCount((int)count.count);
                        output(BLEOutputPkt.AFBLEMsgEvtType.AFE_OfflineCount, dev.longmac, count.count.ToString());
                        // On a relay pen that is still connecting, each count or storage answer
                        // runs the next queued command.
                        nextConnectCommand(dev);
                        break;
                    case PenLinkCode.StorageSize:
                        dev.storagesize = br.ReadInt32();
                        nextConnectCommand(dev);
                        break;
                    case PenLinkCode.Dot:
                        AFEDot_ dot = AFEDot_.Read(br);
                        int offset = br.ReadInt32();
                        // The device may change the dot through ref before the offset is stored
                        // and the dot is emitted.
                        dev.onCreateOnlineData(ref dot);
                        dev.updateOffset(dot, offset);
                        output(BLEOutputPkt.AFBLEMsgEvtType.AFE_Dot, dev.longmac, dot);
                        break;
                    case PenLinkCode.GetDots:
                        AFEGetDots_ dots = AFEGetDots_.Read(br);
                        int readCnt = dots.readcnt, readedCnt = dots.readedcnt, totalCnt = dots.totalCnt;
                        // The device may change the three counts, and the emitted JSON uses the
                        // changed values together with the received dots.
                        dev.onCreateOfflineData(ref dots, ref readCnt, ref readedCnt, ref totalCnt);
                        output(BLEOutputPkt.AFBLEMsgEvtType.AFE_GetDots, dev.longmac, new AFEGetDotsJson_ { readcnt = readCnt, readedcnt = readedCnt, totalCnt = totalCnt, dotCnt = dots.dotCnt, dots = dots.dots.ToList() });
                        break;
                    case PenLinkCode.RealtimeNotify:
                        AFERealtimeNotify_ notify = new AFERealtimeNotify_ { ret = (AFERealtimeNotifyType)br.ReadUInt16() };
                        dev.Log("realtime notify " + notify.ret);
                        dev.postTaskAfterOffline();
                        break;
                    case PenLinkCode.WorkingMode:
                        dev.WorkingModeReceived(br.ReadByte());
                        break;
                    case PenLinkCode.WorkingModeChanged:
                        AFE_SetWorkingModeResult_ changed = new AFE_SetWorkingModeResult_ { result = br.ReadByte() };
                        // The result byte is passed where a progress value would go.
                        dataUpdater?.reportStatus(dev.longmac, BLEDataSessionStatus.WokringModeChanged, changed.result);
                        dev.WorkingModeChanged();
                        break;
                    case PenLinkCode.OverlayCnt:
                        dev.UpdateDeviceOverlayCnt((int)br.ReadUInt32());
                        break;
                    case PenLinkCode.UpdatingOTA:
                        otaReport(dev, new AFEUpdatingOTA_ { page = br.ReadInt16(), success = br.ReadByte(), errcode = br.ReadByte() });
                        break;
                    case PenLinkCode.WifiPlayer:
                        dev.mRecordManager.processPlayerRetObj(new AFEWifiPlayer_ { t = (AFAWifiPlayerActionType)br.ReadByte(), statecode = br.ReadUInt16() });
                        break;
                    case PenLinkCode.WifiRecorder:
                        AFEWifiRecorder_ rec = new AFEWifiRecorder_ { t = (AFAWifiRecorderActionType)br.ReadByte(), statecode = br.ReadUInt16(), datalen = br.ReadUInt16() };
                        byte[] recData = br.ReadBytes(rec.datalen);
                        // The record manager takes a raw pointer, so the bytes are copied into
                        // unmanaged memory of at least 1 byte, which gives an empty payload a
                        // pointer too. The memory is freed once processRecordRetObj returns, so
                        // pData must not be kept past that call.
                        IntPtr p = Marshal.AllocHGlobal(Math.Max(1, recData.Length));
                        try
                        {
                            Marshal.Copy(recData, 0, p, recData.Length);
                            // ReadBytes returns fewer bytes when the frame ends early, so datalen
                            // is set to what was actually read.
                            rec.datalen = (ushort)recData.Length;
                            rec.pData = (byte*)p;
                            dev.mRecordManager.processRecordRetObj(rec);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(p);
                        }
                        break;
                    case PenLinkCode.OfflineTaskReady:
                        dev.Log("offline task ready " + br.ReadInt32());
                        break;
                }
            }
            catch (EndOfStreamException)
            {
                // A frame too short for its fields is logged in hex; other exceptions are not
                // caught here.
                dev.Log("short frame " + Util.ByteArrayToString(data));
            }
        }

        /// <summary>
        /// A relay pen's connect queue: after each answer the next command runs.
        /// </summary>
        private void nextConnectCommand(BLEDevice dev)
        {
            // Only relay (BLE) devices that are not yet ready have a connect queue to advance.
            if (dev.devType != BLEDevice.DEVICE_TYPE.BLE || dev.phaseConnect == InternalConnectStatus.InternalConnectStatusReady)
                return;
            // The phase moves on once per answer, and when the queue is empty the device is marked
            // ready.
            dev.phaseConnect++;
            if (dev.commandQueue.Count > 0)
                dev.commandQueue.Dequeue()();
            else
                dev.phaseConnect = InternalConnectStatus.InternalConnectStatusReady;
        }

        private void otaReport(BLEDevice dev, AFEUpdatingOTA_ r)
        {
            otaPages.TryGetValue(dev.longmac, out int pages);
            // Percent of pages done: with 10 pages, a report for page 4 gives (4+1)*100/10 = 50
            // and page 9 gives 100; with no page count stored it is 0.
            int progress = pages > 0 ? (r.page + 1) * 100 / pages : 0;
            if (dataUpdater == null)
                return;
            // A success byte of 0 means a failed page; two error codes have their own updater
            // callbacks and the rest are reported as a status.
            if (r.success == 0)
            {
                if (r.errcode == (byte)BLEDataSessionStatus.StatusErrorModeErr)
                    dataUpdater.errorResetMode(dev.longmac);
                else if (r.errcode == (byte)BLEDataSessionStatus.StatusErrorWritePageTimeout)
                    dataUpdater.timeoutAfterWrited();
                else
                    dataUpdater.reportStatus(dev.longmac, (BLEDataSessionStatus)r.errcode, progress);
            }
            else
            {
                dataUpdater.reportStatus(dev.longmac, progress >= 100 ? BLEDataSessionStatus.BlocksWriteDone : BLEDataSessionStatus.Transfering, progress);
                // At 100 percent the device's batch update flag is cleared.
                if (progress >= 100)
                    dev.bBatchUpdate = false;
            }
        }

        private int write(string mac, PenLinkCode code, Action<BinaryWriter> fields = null)
        {
            BLEDevice dev = find(mac);
            // Returns -1 for an unknown or unconnected pen, -2 for a relay pen with no WSClient,
            // and 0 once the frame is sent.
            if (dev == null || dev.state != 1)
                return -1;
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // BinaryWriter writes little-endian, which matches the pen link layout.
            bw.Write((byte)code);
            fields?.Invoke(bw);
            byte[] data = ms.ToArray();
            // The outgoing frame is also passed to the device's raw packet handler.
            dev.onReceivedRawPacket(data);
            if (dev.devType == BLEDevice.DEVICE_TYPE.WIFI)
                dev.writeToPen(data, data.Length);
            else if (relayClients.TryGetValue(dev.longmac, out WSClient client))
                client.sendPkt(data);
            else
                return -2;
            return 0;
        }

        public int AFAP_GetDotsCount(string mac) => write(mac, PenLinkCode.CmdGetDotsCount);

        public int _AFAP_GetStorageSize(string mac) => write(mac, PenLinkCode.CmdGetStorageSize);

        /// <summary>
        /// An offset of 100 and a cnt of 50 give the 9-byte frame 83 64 00 00 00 32 00 00 00.
        /// </summary>
        public int AFAP_RequestDotsRange(string mac, uint offset, uint cnt) => write(mac, PenLinkCode.CmdRequestDotsRange, bw => { bw.Write(offset); bw.Write(cnt); });

        public int _AFAP_SetPenEnableRealtimeDotNotify(string mac, bool enable) => write(mac, PenLinkCode.CmdRealtimeDotNotify, bw => bw.Write((byte)(enable ? 1 : 0)));

        public int _AFAP_OfflineTaskReady(string mac) => write(mac, PenLinkCode.CmdOfflineTaskReady);

        public int requestGetWorkingMode(string mac) => write(mac, PenLinkCode.CmdGetWorkingMode);

        public int requestSetWorkingModeOTA(string mac) => write(mac, PenLinkCode.CmdSetWorkingModeOTA);

        public int sendOTAFile(string mac, byte[] file)
        {
            // Rounds up, so a 2500-byte file gives 3 pages of 1024, 1024 and 452 bytes; an empty
            // file sends nothing and returns 0.
            int pages = (file.Length + OTAPageSize - 1) / OTAPageSize;
            otaPages[Util.StringMac2Long(mac)] = pages;
            for (int page = 0; page < pages; page++)
            {
                byte[] chunk = file.Skip(page * OTAPageSize).Take(OTAPageSize).ToArray();
                // Each page frame is the code, then page, page count and length as ushorts, then
                // the bytes.
                int ret = write(mac, PenLinkCode.CmdOTAData, bw => { bw.Write((ushort)page); bw.Write((ushort)pages); bw.Write((ushort)chunk.Length); bw.Write(chunk); });
                // The first failing page stops the loop and its code is returned; earlier pages
                // have already gone out.
                if (ret != 0)
                    return ret;
            }
            return 0;
        }

        /// <summary>
        /// Updates the firmware of a pen: asks its working mode, which switches it to OTA mode and then sends the file.
        /// </summary>
        public int AFAP_UpdateFirmware(string mac, byte[] file)
        {
            BLEDevice dev = find(mac);
            if (dev == null)
                return -1;
            // The file and flag are stored on the device before asking for the working mode, and
            // the device handles the answer.
            dev.fwUpdateBytes = file;
            dev.bBatchUpdate = true;
            return requestGetWorkingMode(mac);
        }

        public int AFAP_RequestPlayer(string mac, AFAWifiPlayerActionType action, ushort value) => write(mac, PenLinkCode.CmdPlayer, bw => { bw.Write((byte)action); bw.Write(value); });

        public int AFAP_RequestPlayerPlayRecord(string mac, ushort idx) => AFAP_RequestPlayer(mac, AFAWifiPlayerActionType.AFAWifiPlayerActionTypePlay, idx);

        /// <summary>
        /// The frame is 12 bytes: code, action byte, ushort idx, uint offset and uint length, with
        /// offset and length defaulting to 0.
        /// </summary>
        public int AFAP_RequestRecorder(string mac, AFAWifiRecorderActionType action, ushort idx, uint offset = 0, uint length = 0)
            => write(mac, PenLinkCode.CmdRecorder, bw => { bw.Write((byte)action); bw.Write(idx); bw.Write(offset); bw.Write(length); });

        /// <summary>
        /// Asks the pen for a recording's info; then plays it (action 1) or downloads it (action 2).
        /// </summary>
        public int AFAP_RequestRecorderInfo(string mac, ushort idx, int action)
        {
            BLEDevice dev = find(mac);
            if (dev == null)
                return -1;
            // Stored before the request so it is in place when the info answer arrives.
            dev.mRecordManager.actionAfterFectchRecordInfo = action;
            return AFAP_RequestRecorder(mac, AFAWifiRecorderActionType.AFAWifiRecorderActionGetInfoByIdx, idx);
        }

        public int AFAP_RequestRecorderDownloadIdx(string mac, ushort idx)
        {
            BLEDevice dev = find(mac);
            if (dev == null)
                return -1;
            // The download state is reset and its timer started before the request; the file info
            // comes from infoMap for idx.
            dev.mRecordManager.resetDownloadCache();
            dev.mRecordManager.setNewDownload(idx);
            dev.mRecordManager.startTimer();
            return AFAP_RequestRecorderDownloadFile(mac, dev.mRecordManager.infoMap[idx]);
        }

        /// <summary>
        /// Asks for the rest of the file from the first block not received yet, in 4096-byte blocks.
        /// </summary>
        public int AFAP_RequestRecorderDownloadFile(string mac, RecordManager.WifiRecordFile file)
        {
            // Asks from the received count to the end, so a length of 10000 with 4096 received
            // asks for offset 4096 and length 5904.
            return AFAP_RequestRecorder(mac, AFAWifiRecorderActionType.AFAWifiRecorderActionRecordReadFile, file.idx, file.received, file.length - file.received);
        }

        public void AFAP_free()
        {
            Util.Log("AFAP_free", 3);
            foreach (BLEDevice dev in devices.Values)
            {
                // Connected pens are set to state 2 directly, with no disconnect event emitted.
                // Each device's database is closed, then the server stops and the log is flushed.
                if (dev.state == 1)
                    dev.setState(2);
                dev.closeDB();
            }
            NetCoreServerImpl.Instance.Stop();
            Util.Flush();
        }
    }
}
