/*
 * Runs a WebSocket server whose sessions take a device identity from their first header packet and
 * pass device data to PenCtrl.Instance.AFAP_ReceivedData. PenSocketServer creates an EchoSession
 * for every connection, and every cast to EchoSession in this file depends on that. Each session
 * holds macstring and idlong, both set once by the registration packet. Later packets without the
 * header are forwarded under a key rebuilt from idlong. The server finds sessions by Guid or by
 * idlong to send data or close them, and a timer closes sessions that stop pinging or messaging.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NetCoreServer;
using System.Linq;
using evvoria;
using System.Threading;
using System.IO;
using BribeDor;
using _Util = BribeDor.Util;

namespace evvoria.NetCoreServer
{
  /// <summary>
  /// One WebSocket connection. Its identity fields keep their defaults ("FFFFFFFFFFFF" and 0) until
  /// OnWsReceived accepts a registration packet.
  /// </summary>
  class EchoSession : WsSession
  {
    public string macWithColon
    {
      get
      {
        return _Util.stringMacToColon(this.macstring);
      }
    }

    public EchoSession(WsServer server) : base(server)
    {
      // Id is the session Guid. Its text is cached for log lines and appended to the packet built
      // in onServerDisconnected.
      this.idstr = Id.ToString();
    }

    /// <summary>
    /// Called from PenSocketServer.OnDisconnected. The packet and its key both use idlong as 12
    /// uppercase hex digits, e.g. 0x1A2B3C4D5E6F gives "1A2B3C4D5E6F", and the session Guid text is
    /// appended after the packet.
    /// </summary>
    public void onServerDisconnected()
    {
      byte[] identifierBytes = _Util.StringToByteArray("ABBA" + idlong.ToString("X12") + "DCEE").Concat(System.Text.Encoding.Default.GetBytes(this.idstr)).ToArray();
      PenCtrl.Instance.AFAP_ReceivedData(idlong.ToString("X12"), identifierBytes.Length, identifierBytes);
    }

    // Handle client connected
    public override void OnWsConnected(global::NetCoreServer.HttpRequest request)
    {
      Log($"OnWsConnected sescnt={Server.ConnectedSessions} ");
      // The session accepts messages only once the handshake has completed and this flag is set.
      this.isValid = true;
    }

    public override void OnWsDisconnected()
    {
      Log($"OnWsDisconnected sescnt={Server.ConnectedSessions}");
      base.OnWsDisconnected();
    }


    public override void OnWsPing(byte[] buffer, long offset, long size)
    {
      // The ping payload is echoed back, and dtLastPing is refreshed so the cleanup sweep keeps
      // the session.
      base.SendPongAsync(buffer, offset, size);
      this.dtLastPing = DateTime.Now;
    }
    public override void OnWsPong(byte[] buffer, long offset, long size)
    {
      return;
    }


    // Handle WebSocket message
    public override void OnWsReceived(byte[] buffer, long offset, long size)
    {
      if (this.isValid==false)
      {
        Log("Ignoring message from invalid session"); return;
      }
      // Any message counts as activity for the cleanup sweep, the same as a ping.
      this.dtLastPing = DateTime.Now;
      // The frame is addressed by offset and size inside buffer, so it is copied into its own
      // array before it is parsed.
      byte[] segment = new byte[size];
      Array.Copy(buffer, offset, segment, 0L, size);
      this.lstMsgMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
      BleCmd.EchoMsgStruct msg = new BleCmd.EchoMsgStruct(BleCmd.EchoMsgStruct.EchoMsgType.FromPkt, segment);
      if(msg.msgType == BleCmd.EchoMsgStruct.EchoMsgType.FromPkt)
      {
        byte[] data = msg.rawData;
        // A header packet is either 8 or more bytes starting 0xAB 0xBA, or exactly 22 bytes with
        // the fixed six-byte prefix. For example, a 5-byte packet starting 0xAB 0xBA is too short
        // and is forwarded as plain data.
        if ((data.Length >= 8 && data[0] == 0xAB && data[1] == 0xBA)
              || (data.Length == 22 && data[0] == 0xFF && data[1] == 0xFE
              && data[2] == 0x00 && data[3] == 0x11 && data[4] == 0x00 && data[5] == 0x0C))
        {
          // Registration runs once. Only an 8-byte or 22-byte header packet clears
          // bNotifyConnected. A longer 0xAB 0xBA packet leaves the flag set and waits for a later
          // one.
          if (this.bNotifyConnected == true)
          {
            if (data.Length == 8 || data.Length == 22)
            {
              bNotifyConnected = false;
              if (data.Length == 8)
              {
                // Bytes 2 to 7 become macstring. The packet is then sent back with two bytes
                // appended, which makes it 10 bytes.
                macstring = _Util.ByteArrayToString(data.Skip(2).ToArray());
                Log($"OnWsReceived {_Util.ByteArrayToString(msg.rawData)} sescnt={Server.ConnectedSessions}");
                byte[] bytes = data.Concat(new byte[]{0xEF,0xAB}).ToArray();
                SendBinaryAsync(bytes, 0, bytes.Length);
              }
              else if (data.Length == 22)
              {
                // Bytes 6 to 17 are read as 12 ASCII characters.
                macstring = System.Text.Encoding.ASCII.GetString(data.Skip(6).Take(12).ToArray());
              }
              // idlong is the numeric form that PenSocketServer uses to find sessions and that
              // this class uses to rebuild forwarding keys.
              idlong = _Util.StringMac2Long(macstring);
              byte[] identifierBytes = data.Concat(System.Text.Encoding.Default.GetBytes(Id.ToString())).ToArray();

              PenCtrl.Instance.AFAP_ReceivedData(macstring, identifierBytes.Length, identifierBytes);
            }
                
          }
          // Bytes 8 and 9 of a header packet are checked for the close marker. An 8-byte
          // registration packet never reaches this branch, because the check needs at least 10
          // bytes.
          if (data.Length >= 10
              && data[8] == 0xDC && data[9] == 0xEC)
          {
            Log($"OnWsReceived {_Util.ByteArrayToString(msg.rawData)} received close");
            // On a little-endian host GetBytes puts the low byte first. Taking six bytes and
            // reversing them gives the low 48 bits with the most significant byte first, e.g.
            // 0x112233445566 becomes 11 22 33 44 55 66.
            byte[] macbytes = BitConverter.GetBytes(this.idlong).Take(6).Reverse().ToArray();
            string mac2charStr = _Util.ByteArrayToString( macbytes);
            byte[] identifierBytes = data.Concat(System.Text.Encoding.Default.GetBytes(Id.ToString())).ToArray();
            PenCtrl.Instance.AFAP_ReceivedData(mac2charStr, identifierBytes.Length, identifierBytes);
          }
        }
        else
        {
          // Plain data is forwarded unchanged. Before registration idlong is 0, so such data is
          // keyed from six zero bytes.
          byte[] macbytes = BitConverter.GetBytes(idlong).Take(6).Reverse().ToArray();
          string mac2charStr = _Util.ByteArrayToString( macbytes);
          PenCtrl.Instance.AFAP_ReceivedData(mac2charStr, data.Length, data);
        }
      }

    }

    public void Log(string s)
    {
      // Every log line starts with the colon form of macstring and the Guid text.
      _Util.Log(macWithColon + " " + idstr +" "+ s, 2);
    }

    protected override void OnError(SocketError error)
    {
      Console.WriteLine($"Session caught an error with code {error}");
    }


    /// <summary>
    /// A send exception is logged, not passed on to the caller.
    /// </summary>
    public void sendData(byte[] data)
    {
      try
      {
        Log(" send " + _Util.ByteArrayToString(data));

        this.SendBinaryAsync(data, 0, data.Length);
      }
      catch (Exception ex)
      {
        Log(" send ex" + ex.Message);
      }
    }

    public void disconnectDevice()
    {
      if (this.IsConnected)
      {
        // 1000 is the WebSocket normal-closure status code.
        this.Close(1000);
      }
    }

    public ulong idlong = 0;
    public string macstring = "FFFFFFFFFFFF";
    public string idstr = "";
    /// <summary>
    /// CleanupSessions reads this flag on a timer thread and closes the session at the next sweep
    /// if it is false.
    /// </summary>
    public volatile bool isValid = true;
    public System.IO.StreamWriter sw = null;
    public string swName = null;
    private string _name;
    /// <summary>
    /// Time of the last ping or message, which CleanupSessions compares against a two-minute limit.
    /// </summary>
    public DateTime dtLastPing = DateTime.Now;
    private long lstMsgMilliseconds = 0L;

    private static int _number;

    private string _prefix;
    private bool bNotifyConnected = true;
  }
  class PenSocketServer : WsServer
  {
    private Timer cleanupTimer;
    public PenSocketServer(IPAddress address, int port) : base(address, port)
    {
      // 每五分鐘檢查並清理非活動連接
      cleanupTimer = new Timer(CleanupSessions, null, TimeSpan.Zero, TimeSpan.FromSeconds(300));
    }

    /// <summary>
    /// A session that goes quiet 119 s before a sweep survives that sweep. It is closed at the next
    /// one, about 419 s after its last activity. So a silent session is closed after somewhere
    /// between 2 and about 7 minutes.
    /// </summary>
    private void CleanupSessions(object state)
    {
      var now = DateTime.Now;
      var timeout = TimeSpan.FromMinutes(2); // 設置非活動超時時間

      foreach (var session in Sessions)
      {
        if (!((EchoSession)session.Value).isValid || now - ((EchoSession)session.Value).dtLastPing > timeout)
        {
          // 關閉不活躍的連接
          _Util.Log( ((EchoSession)session.Value).macWithColon +" "+ ((EchoSession)session.Value).idstr + " ina clean", 2);
            ((EchoSession)session.Value).disconnectDevice();
        }
      }
    }

    public void Dispose()
    {
      // 釋放時停止定時器
      cleanupTimer?.Dispose();
    }


    /// <summary>
    /// The session with the given Guid is preferred. If no session has that Guid, the data goes to
    /// every session registered with idlong equal to id, which can be more than one. A string that
    /// is not a Guid sends nothing.
    /// </summary>
    public void writeToPen(ulong id, string wifisessionId, byte[] data, int len)
    {
      Guid sid;
      if (Guid.TryParse(wifisessionId, out sid))
      {
        var session = FindSession(sid);
        if (session != null)
        {
          ((EchoSession)session).sendData(data);
        }
        else
        {
          foreach (var ss in Sessions)
          {
            if (((EchoSession)ss.Value).idlong == id)
            {
              ((EchoSession)ss.Value).sendData(data);
            }
          }
        }
      }
    }

    /// <summary>
    /// Closes every session whose registered idlong matches, not only the first one.
    /// </summary>
    public void disconnectDevice(ulong lmac)
    {
      foreach (var session in Sessions)
      {
        if (((EchoSession)session.Value).idlong == lmac)
        {
          ((EchoSession)session.Value).disconnectDevice();
        }
      }
    }
    
    /// <summary>
    /// Closes the session with this Guid. A string that does not parse as a Guid is ignored without
    /// a log line.
    /// </summary>
    internal void clearWifiId(string originalSessionId)
    {
      Guid sid;
      if (Guid.TryParse(originalSessionId, out sid))
      {
        var session = FindSession(sid);
        if (session != null)
        {
          ((EchoSession)session).disconnectDevice();
        }else{
          _Util.Log(originalSessionId+" session not found", 2);
        }
      }
    }

    protected override TcpSession CreateSession()
    {
      // Every session is created as an EchoSession, which the casts throughout this class rely on.
      return new EchoSession(this);
    }

    protected override void OnConnected(TcpSession session)
    {
      if (session is EchoSession echoSession)
      {
        echoSession.Log($"ServerOnConnected sescnt={ConnectedSessions} ");
      }
      base.OnConnected(session);
    }

    protected override void OnDisconnected(TcpSession session)
    {
      if (session is EchoSession echoSession)
      {
        echoSession.Log($"ServerOnDisconnected sescnt={ConnectedSessions}");
        // The session reports its disconnect to PenCtrl before the base handling runs.
        echoSession.onServerDisconnected();
      }
      base.OnDisconnected(session);
    }

    protected override void OnError(SocketError error)
    {
      _Util.Log($"ServerOnError {error}", 2);
    }
  }
}
