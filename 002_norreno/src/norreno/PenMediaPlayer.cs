/*
 * Receives the media events of each pen's record manager and logs each one through the main
 * window. For a downloaded recording that has data, it also writes the bytes to a .bin file under
 * records.
 */
using System;
using System.IO;
using BribeDor.Public.EvtStruct;
using evvoria;

namespace norreno
{
    /// <summary>
    /// 笔的录音/播放事件: 写入操作日志, 下载完成的录音保存为文件(records 目录)
    /// </summary>
    class PenMediaPlayer : RecordManager.IAFPenMediaPlayer
    {
        private readonly Form1 form;

        public PenMediaPlayer(Form1 form)
        {
            this.form = form;
        }

        public void MediaPlayerEnqueueEvent(RecordManager.MediaPlayerBusEvent evt)
        {
            // A null payload is logged as bytes=0.
            string msg = string.Format("{0} {1} state={2} bytes={3}", evt.macstr, evt.t, evt.state, evt.data?.Length ?? 0);
            if (evt.t == AFE_MediaPlayer_EVENT_TYPE.MediaPlayerEventRecorderDownloadFile && evt.data != null)
            {
                Directory.CreateDirectory("records");
                // The name is the MAC without colons plus a local timestamp to the millisecond.
                string file = Path.Combine("records", string.Format("{0}_{1}.bin", evt.macstr.Replace(":", ""), DateTime.Now.ToString("yyyyMMddHHmmssfff")));
                File.WriteAllBytes(file, evt.data);
                msg += " saved " + file;
            }
            form.WriteActionLog(msg, "media", "none", "info");
        }
    }
}
