/*
 * Main window of the program. On Load it reads app settings into static fields and Util switches,
 * creates the dbs and logs folders, then starts database, Redis, Kafka, the Wi-Fi pen server, one
 * relay connection per configured MAC and the USB pen service, in that order. Each part goes
 * through Run, which logs its success text or its exception message, so a part that throws does
 * not stop the ones after it. Closing the window releases the pens through PenCtrl.AFAP_free, and
 * WriteActionLog is the log sink shared by the services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BribeDor;
using BribeDorDemoWithNetCoreServer;
using certificates;
using DBTool;
using DrateRo.HID;
using evvoria;
using evvoria.NetCoreServer;
using Newtonsoft.Json;
using norreno.Code;
using PublicTool;

namespace norreno
{
    /// <summary>
    /// 主界面: 日志窗口, 加载时读取配置并启动各服务
    /// </summary>
    public class Form1 : Form
    {
        public static string KafkaServerUrl;
        public static string KafkaDataSummaryTopic;
        public static string RedisServerUrl;
        public static int? RedisDbIndex;
        public static string RedisServerPwd;

        public MyChannelService channelService = new MyChannelService();

        private readonly TextBox txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };

        public Form1()
        {
            Text = "norreno";
            Size = new Size(900, 520);
            Controls.Add(txtLog);
            Load += (s, e) => StartServices();
            FormClosed += (s, e) => PenCtrl.Instance.AFAP_free();
        }

        /// <summary>
        /// 读取 App.config 配置
        /// </summary>
        public static void ReadSettings()
        {
            KafkaServerUrl = NH.GetAppSetting("KafkaServerUrl");
            KafkaDataSummaryTopic = NH.GetAppSetting("KafkaDataSummaryTopic");
            RedisServerUrl = NH.GetAppSetting("RedisServerUrl");
            // Null when the setting does not parse as an int.
            RedisDbIndex = int.TryParse(NH.GetAppSetting("RedisDbIndex"), out int index) ? index : (int?)null;
            RedisServerPwd = NH.GetAppSetting("RedisServerPwd");
            // Logging is on only for the exact text "true", while SyncAfterConnect stays on unless
            // the setting is exactly "false".
            Util.LOG_ENABLE = NH.GetAppSetting("LOG_ENABLE") == "true";
            Util.SyncAfterConnect = NH.GetAppSetting("SyncAfterConnect") != "false";
            Util.WSServerPath = NH.GetAppSetting("WSServerPath");
        }

        public void StartServices()
        {
            ReadSettings();
            Directory.CreateDirectory("dbs");
            Directory.CreateDirectory("logs");

            Run("数据库", () => { DBCase.BindGlobalDBCase(); return "DB bound: " + DBCase.dbCase.DBConnection.Database; });
            Run("redis", () => { redisLogic.Init(); return "Redis connected: " + redisLogic.redisConnection.IsConnected; });
            Run("kafka", () =>
            {
                // The pen data topic is always registered with the channel service's summary
                // logic; the summary topic is registered only when it is configured.
                kfkLogic.ServerList[kfkLogic.PenDataTopic] = new kfkServer(kfkLogic.PenDataTopic, this, channelService.summaryMsgLogic, false, false);
                if (!ExtClass.IsEmpty(KafkaDataSummaryTopic))
                    kfkLogic.ServerList[KafkaDataSummaryTopic] = new kfkServer(KafkaDataSummaryTopic, this, null, false, false);
                channelService.start();
                // The consumer runs on a pool thread; the continuation fires however the task ends
                // and logs the base exception message, which is empty when it ended without one.
                Task.Run(() => kfkLogic.InitConsumer(kfkLogic.PenDataTopic)).ContinueWith(t => WriteActionLog("kafka consumer ended: " + t.Exception?.GetBaseException().Message, "kafka", "none", "error"));
                return "Kafka topics registered: " + string.Join(",", kfkLogic.ServerList.Keys) + "; consumer started on " + kfkLogic.PenDataTopic;
            });
            Run("笔服务", () =>
            {
                // int.Parse throws on a non-numeric port, which Run turns into a failure line.
                int port = int.Parse(NH.GetAppSetting("PenServerPort"));
                // The sinks are set before the server starts because PenCtrl hands the updater and
                // media player to each device when it creates it.
                PenCtrl.Instance.dataUpdater = new DataUpdater(s => WriteActionLog(s, "ota", "none", "info"));
                PenCtrl.Instance.mediaPlayer = new PenMediaPlayer(this);
                PenCtrl.Instance.penEventSink = pkt => kfkLogic.SendData(kfkLogic.PenDataTopic, JsonConvert.SerializeObject(pkt));
                NetCoreServerImpl.Instance.Init(port);
                return "Wi-Fi pen server listening on port " + port;
            });
            // Entries are split on commas, blank ones are skipped and each is trimmed before
            // conversion.
            foreach (string mac in NH.GetAppSetting("RelayPenMacs").Split(',').Where(m => !m.IsEmpty()))
            {
                Run("中继笔", () => { ConnectRelayPen(Util.StringMac2Long(mac.Trim())); return "Relay pen " + mac + " connecting to " + Util.WSServerPath; });
            }
            Run("USB笔", () =>
            {
                DigitalPenHID hid = DigitalPenHID.GetInstance(MyLicense.Bytes);
                if (hid == null)
                    return "USB pen service: no licence";
                return "USB pen service: " + hid.Start();
            });
        }

        /// <summary>
        /// 中继笔: 经 WSServerPath 连接
        /// </summary>
        internal static WSClient ConnectRelayPen(ulong mac)
        {
            WSClient client = new WSClient(mac);
            // Registered before connect so that PenCtrl.write can reach this client for the pen's
            // commands.
            PenCtrl.Instance.relayClients[mac] = client;
            client.connect();
            return client;
        }

        /// <summary>
        /// Runs one start step synchronously and logs what it returns, using the part name as the
        /// log type.
        /// </summary>
        private void Run(string part, Func<string> start)
        {
            try
            {
                WriteActionLog(start(), part, "none", "info");
            }
            catch (Exception ex)
            {
                WriteActionLog(part + " 启动失败: " + ex.Message, part, "none", "error");
            }
        }

        /// <summary>
        /// 写操作日志(窗口与控制台)
        /// </summary>
        public void WriteActionLog(string content, string type, string source, string level)
        {
            string line = string.Format("{0} [{1}] {2}", DateTime.Now.ToString("HH:mm:ss.fff"), level, content);
            Console.WriteLine(line);
            // Before the window handle exists BeginInvoke would throw, so early lines go straight
            // into the text box; later lines are marshalled to the UI thread.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => txtLog.AppendText(line + Environment.NewLine)));
            else
                txtLog.AppendText(line + Environment.NewLine);
        }
    }
}
