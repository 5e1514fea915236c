// Stand-in for a Wi-Fi pen speaking the pen link (device firmware not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PenStandIn
{
    /// <summary>One stored dot, laid out on the link as AFEDot_ (int X, int Y, ushort force, byte type, uint page).</summary>
    public struct PenDot
    {
        public int X, Y;
        public ushort Force;
        public byte Type;   // 0 down, 1 move, 2 up (stroke end)
        public uint Page;

        public void Write(BinaryWriter w) { w.Write(X); w.Write(Y); w.Write(Force); w.Write(Type); w.Write(Page); }
        public override string ToString() => $"{X} {Y} {Force} {Type} {Page}";
    }

    /// <summary>
    /// A pen: its stored offline dots, its recordings, its player/recorder/OTA state, and one link to the program,
    /// either as a WebSocket client of the pen server (Connect) or as the relay server the program's WSClient dials (Listen).
    /// Every answer is computed from that state.
    /// </summary>
    public class Pen
    {
        public const int DotsPerChunk = 10, BlockSize = 4096, StrokeLength = 5;
        public const uint FirstRecordOffset = 0x1000;

        public readonly ulong Mac;
        public readonly byte[] MacBytes;          // big-endian, as in the hello
        public int StorageSize = 100000;
        public int StallAfterBlocks = -1;          // recorder file blocks sent per read before stalling; -1 never
        public int DrawIntervalMs = 0;
        public byte[] RecordOnStop;                // what a RecordStop after RecordStart stores as a new recording

        public byte Mode { get; private set; }     // 0 normal, 4 OTA
        public bool RealtimeOn { get; private set; }
        public bool Recording { get; private set; }
        public int PlayerStatus { get; private set; }   // 0 none, 1 playing, 2 paused
        public int Volume { get; private set; } = 8;
        public uint MaxDuration { get; private set; } = 60;
        public ushort AllowBtnRecord { get; private set; } = 1;

        public event Action<string, byte[]> Trace;      // ("send" | "recv", frame)
        public event Action<byte[]> FrameReceived;
        public event Action<byte> CommandAnswered;
        public event Action Closed;

        private readonly object gate = new object();
        private readonly List<PenDot> dots = new List<PenDot>();
        private readonly SortedDictionary<ushort, byte[]> records = new SortedDictionary<ushort, byte[]>();
        private readonly MemoryStream ota = new MemoryStream();
        private readonly List<byte> commands = new List<byte>();
        private readonly List<byte[]> received = new List<byte[]>(), sent = new List<byte[]>();
        private WebSocket sock;
        private WebSocketServer server;

        public Pen(ulong mac)
        {
            Mac = mac;
            MacBytes = BitConverter.GetBytes(mac).Take(6).Reverse().ToArray();
        }

        public static ulong ParseMac(string hex) => Convert.ToUInt64(hex.Replace(":", "").Replace("-", ""), 16);
        public static string Hex(byte[] b) => BitConverter.ToString(b).Replace('-', ' ');

        public PenDot[] Dots { get { lock (gate) return dots.ToArray(); } }
        public int DotCount { get { lock (gate) return dots.Count; } }
        public ushort[] RecordingIds { get { lock (gate) return records.Keys.ToArray(); } }
        public byte[] OtaBytes { get { lock (gate) return ota.ToArray(); } }
        public byte[] ReceivedCommands { get { lock (gate) return commands.ToArray(); } }
        public byte[][] Received { get { lock (gate) return received.ToArray(); } }
        public byte[][] Sent { get { lock (gate) return sent.ToArray(); } }
        public bool IsOpen => sock != null && sock.ReadyState == WebSocketState.Open;

        // ---- what the pen holds ----

        private PenDot MakeDot(int k, byte type) => new PenDot
        {
            X = 1000 + 37 * k, Y = 2000 + 23 * (k % 40), Force = (ushort)(200 + k % 300), Type = type, Page = 1 + (uint)(k / 1000)
        };

        private static byte StrokeType(int i, int n) => (byte)(i == n - 1 ? 2 : i == 0 ? 0 : 1);

        /// <summary>Stores n dots as strokes of StrokeLength dots (0 down, 1 move..., 2 at each stroke end).</summary>
        public void AddDots(int n)
        {
            lock (gate)
                for (int i = 0; i < n; i++)
                    dots.Add(MakeDot(dots.Count, StrokeType(i % StrokeLength, Math.Min(StrokeLength, n - i + i % StrokeLength))));
        }

        /// <summary>Stores the dots of a file, one a line: "x y force type page".</summary>
        public void LoadDots(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5 || f[0].StartsWith("#"))
                    continue;
                PenDot d = new PenDot { X = int.Parse(f[0]), Y = int.Parse(f[1]), Force = ushort.Parse(f[2]), Type = byte.Parse(f[3]), Page = uint.Parse(f[4]) };
                lock (gate) dots.Add(d);
            }
        }

        public void AddRecording(ushort idx, byte[] data) { lock (gate) records[idx] = data; }

        /// <summary>Where recording idx lies in the record memory: recordings in idx order from FirstRecordOffset, each 4096-aligned.</summary>
        public (uint start, uint length) Locate(ushort idx)
        {
            lock (gate)
            {
                uint start = FirstRecordOffset;
                foreach (var r in records)
                {
                    if (r.Key == idx)
                        return (start, (uint)r.Value.Length);
                    start += (uint)((r.Value.Length + BlockSize - 1) / BlockSize * BlockSize);
                }
                return (0, 0);
            }
        }

        // ---- the link ----

        public void Connect(string url, bool longHello = false)
        {
            WebSocket ws = new WebSocket(url);
            Wire(ws);
            ws.Connect();
            if (ws.ReadyState != WebSocketState.Open)
                throw new IOException("cannot connect to " + url);
            sock = ws;
            if (longHello)
            {
                byte[] hello = new byte[22];
                new byte[] { 0xFF, 0xFE, 0x00, 0x11, 0x00, 0x0C }.CopyTo(hello, 0);
                System.Text.Encoding.ASCII.GetBytes(Mac.ToString("X12")).CopyTo(hello, 6);
                Send(hello);
            }
            else
                Send(Hello());
            Send(CountFrame());   // like a real pen: its count right after the hello
        }

        private void Wire(WebSocket ws)
        {
            ws.OnMessage += (s, e) => { if (e.IsBinary) Handle(e.RawData); };
            ws.OnClose += (s, e) => Closed?.Invoke();
        }

        /// <summary>Relay mode: serves the program's WSClient on 127.0.0.1:port, path "/".</summary>
        public void Listen(int port)
        {
            server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Relay>("/", r => r.Pen = this);
            server.Start();
        }

        private class Relay : WebSocketBehavior
        {
            public Pen Pen;
            protected override void OnOpen() => Pen.sock = Context.WebSocket;
            protected override void OnMessage(MessageEventArgs e) { if (e.IsBinary) Pen.Handle(e.RawData); }
            protected override void OnClose(CloseEventArgs e) => Pen.Closed?.Invoke();
        }

        public void StopListening() => server?.Stop();

        private byte[] Hello() => new byte[] { 0xAB, 0xBA }.Concat(MacBytes).ToArray();

        public void Close()
        {
            if (!IsOpen)
                return;
            Send(Hello().Concat(new byte[] { 0xDC, 0xEC }).ToArray());
            sock.Close();
        }

        public void Drop() { if (IsOpen) sock.Close(); }

        public bool SendPing() => IsOpen && sock.Ping();

        public void Send(byte[] frame)
        {
            lock (gate) sent.Add(frame);
            Trace?.Invoke("send", frame);
            WebSocket ws = sock;
            if (ws != null && ws.ReadyState == WebSocketState.Open)
                ws.Send(frame);
        }

        private static byte[] Frame(byte code, Action<BinaryWriter> fields)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(code);
            fields(w);
            return ms.ToArray();
        }

        private byte[] CountFrame() => Frame(0x01, w => { w.Write((uint)DotCount); w.Write((byte)0); w.Write((byte)0); });

        /// <summary>A realtime stroke of n dots: each is stored, and sent as 0x03 with its storage offset when realtime notify is on.</summary>
        public void Draw(int n)
        {
            for (int i = 0; i < n; i++)
            {
                PenDot d;
                int offset;
                lock (gate)
                {
                    offset = dots.Count;
                    d = MakeDot(offset, StrokeType(i, n));
                    dots.Add(d);
                }
                if (RealtimeOn)
                    Send(Frame(0x03, w => { d.Write(w); w.Write(offset); }));
                if (DrawIntervalMs > 0)
                    Thread.Sleep(DrawIntervalMs);
            }
        }

        // ---- answering the program ----

        private void Handle(byte[] f)
        {
            lock (gate) received.Add(f);
            Trace?.Invoke("recv", f);
            FrameReceived?.Invoke(f);
            if (f.Length == 8 && f[0] == 0xAB && f[1] == 0xBA)
            {
                Send(f.Concat(new byte[] { 0xEF, 0xAB }).ToArray());   // the relay hello of the program's WSClient
                return;
            }
            if (f.Length == 0 || f[0] < 0x81)
                return;
            lock (gate) commands.Add(f[0]);
            BinaryReader r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1));
            try
            {
                Answer(f[0], r);
            }
            catch (EndOfStreamException)
            {
                Trace?.Invoke("short", f);
            }
            CommandAnswered?.Invoke(f[0]);
        }

        private void Answer(byte code, BinaryReader r)
        {
            switch (code)
            {
                case 0x81: Send(CountFrame()); break;
                case 0x82: Send(Frame(0x02, w => w.Write(StorageSize))); break;
                case 0x83: SendRange(r.ReadUInt32(), r.ReadUInt32()); break;
                case 0x84:
                    RealtimeOn = r.ReadByte() != 0;
                    Send(Frame(0x05, w => w.Write((ushort)2)));   // SetOk
                    break;
                case 0x85: Send(Frame(0x0C, w => w.Write(0))); break;
                case 0x86: Send(Frame(0x06, w => w.Write(Mode))); break;
                case 0x87:
                    Mode = 4;
                    Send(Frame(0x07, w => w.Write((byte)0)));
                    break;
                case 0x88: Ota(r.ReadUInt16(), r.ReadUInt16(), r.ReadBytes(r.ReadUInt16())); break;
                case 0x89: Player(r.ReadByte(), r.ReadUInt16()); break;
                case 0x8A: Recorder(r.ReadByte(), r.ReadUInt16(), r.ReadUInt32(), r.ReadUInt32()); break;
            }
        }

        /// <summary>Stored dots [offset, offset+count) in 0x04 chunks of at most DotsPerChunk dots.</summary>
        private void SendRange(uint offset, uint count)
        {
            PenDot[] all = Dots;
            int total = (int)Math.Max(0, Math.Min((long)offset + count, all.Length) - offset);
            int done = 0;
            do
            {
                PenDot[] chunk = all.Skip((int)offset + done).Take(Math.Min(DotsPerChunk, total - done)).ToArray();
                done += chunk.Length;
                Send(Frame(0x04, w =>
                {
                    w.Write(chunk.Length); w.Write(done); w.Write(total); w.Write(0); w.Write(chunk.Length);
                    foreach (PenDot d in chunk)
                        d.Write(w);
                }));
            } while (done < total);
        }

        private void Ota(ushort page, ushort pages, byte[] data)
        {
            bool ok = Mode == 4;
            if (ok)
            {
                lock (gate)
                {
                    if (page == 0)
                        ota.SetLength(0);
                    ota.Write(data, 0, data.Length);
                }
                if (page + 1 >= pages)
                    Mode = 0;
            }
            Send(Frame(0x09, w => { w.Write((short)page); w.Write((byte)(ok ? 1 : 0)); w.Write((byte)(ok ? 0 : 12)); }));
        }

        private void Player(byte action, ushort value)
        {
            int st;
            switch (action)
            {
                case 1: st = Locate(value).length > 0 ? 0 : 1; if (st == 0) PlayerStatus = 1; break;
                case 2: st = PlayerStatus == 1 ? 0 : 1; if (st == 0) PlayerStatus = 2; break;
                case 3: st = PlayerStatus == 2 ? 0 : 1; if (st == 0) PlayerStatus = 1; break;
                case 4: st = 0; PlayerStatus = 0; break;
                case 5: Volume = Math.Min((int)value, 15); st = Volume; break;
                case 6: st = PlayerStatus; break;
                case 7: st = Volume << 8; break;
                default: st = 0xFFFF; break;
            }
            Send(Frame(0x0A, w => { w.Write(action); w.Write((ushort)st); }));
        }

        // recorder data is big-endian
        private static void BE(List<byte> b, uint v, int size)
        {
            for (int s = (size - 1) * 8; s >= 0; s -= 8)
                b.Add((byte)(v >> s));
        }

        private void Recorder(byte action, ushort idx, uint offset, uint length)
        {
            List<byte> data = new List<byte>();
            int st = 0;
            switch (action)
            {
                case 1: lock (gate) BE(data, (uint)records.Count, 2); break;
                case 2:
                    var (start, len) = Locate(idx);
                    BE(data, idx, 2); BE(data, start, 4); BE(data, len, 4);
                    break;
                case 3: Recording = true; break;
                case 4:
                    if (Recording && RecordOnStop != null)
                        lock (gate) records[(ushort)(records.Count == 0 ? 0 : records.Keys.Max() + 1)] = RecordOnStop;
                    Recording = false;
                    break;
                case 5: ReadFile(idx, offset, length); return;
                case 6: lock (gate) records.Clear(); break;
                case 7: st = Recording ? 1 : 0; break;
                case 9: MaxDuration = offset; break;
                case 10: BE(data, MaxDuration, 4); break;
                case 11: AllowBtnRecord = idx; break;
                case 12: BE(data, AllowBtnRecord, 2); break;
                default: st = 1; break;
            }
            SendRecorder(action, st, data);
        }

        private void SendRecorder(byte action, int st, List<byte> data)
            => Send(Frame(0x0B, w => { w.Write(action); w.Write((ushort)st); w.Write((ushort)data.Count); w.Write(data.ToArray()); }));

        /// <summary>Recording idx from offset for length bytes, one 0x0B frame per 4096-byte block.</summary>
        private void ReadFile(ushort idx, uint offset, uint length)
        {
            byte[] rec;
            lock (gate) records.TryGetValue(idx, out rec);
            uint end = rec == null ? 0 : (uint)Math.Min((long)offset + length, rec.Length);
            if (end <= offset)
            {
                SendRecorder(5, 1, new List<byte>());
                return;
            }
            int blocks = 0;
            for (uint at = offset; at < end; at += BlockSize)
            {
                if (StallAfterBlocks >= 0 && blocks++ >= StallAfterBlocks)
                {
                    Trace?.Invoke("stall", BitConverter.GetBytes(at));
                    break;
                }
                uint n = Math.Min(BlockSize, end - at);
                List<byte> data = new List<byte>();
                BE(data, idx, 2); BE(data, at, 4); BE(data, n, 4);
                data.AddRange(rec.Skip((int)at).Take((int)n));
                SendRecorder(5, 0, data);
            }
        }
    }
}
