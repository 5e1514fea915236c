/*
 * Received messages are queued in an unbounded in-memory channel and forwarded to the summary
 * Kafka topic by a single background reader. The instance summaryMsgLogic overload matches the
 * ReadKfkMessage callback and only writes to the channel, while the reader loop passes each item
 * to the static overload, which checks the JSON and sends it. start must run before any message is
 * written, because it creates both the channel and the reader task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace norreno.Code
{
    /// <summary>
    /// 消息队列系统
    /// </summary>
    public class MyChannelService
    {
        #region 属性定义

        public Channel<string> MsgChannel { get; set; }

        private CancellationTokenSource MsgConsumeCancelToken;

        private Task _handlerMsgConsume;

        #endregion

        #region 构造

        public MyChannelService()
        {
       
        }        

        #endregion

        public async Task start()
        {
            
            // The channel is created when absent and replaced once its reader has completed,
            // because a completed channel accepts no more items.
            if (MsgChannel == null || MsgChannel.Reader.Completion.IsCompleted)
            {
                MsgChannel = Channel.CreateUnbounded<string>();
            }

            // Only one reader task is kept: a second start while it is still running leaves it
            // alone.
            if (_handlerMsgConsume == null || _handlerMsgConsume.IsCompleted)
            {
                // 启动一个长期运行的任务来消费通道中的消息
                _handlerMsgConsume = ConsumeMessagesAsync();
            }

        }

        // 消费者方法
        private async Task ConsumeMessagesAsync()
        {
            MsgConsumeCancelToken = new CancellationTokenSource();

            // WaitToReadAsync returns false once the writer is completed and the channel is empty,
            // which ends the loop. The inner TryRead loop drains every buffered item before
            // waiting again, so messages are handled one at a time in write order.
            while (await MsgChannel.Reader.WaitToReadAsync(MsgConsumeCancelToken.Token))
            {
                while (MsgChannel.Reader.TryRead(out var message))
                {
                    await summaryMsgLogic(message);
                }
            }
        }

        /// <summary>
        /// 统计消息移交kafka
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        internal static async Task summaryMsgLogic(string message)
        {
            JObject row;
            try
            {
                row = ExtClass.JsonToJson(message) as JObject;
                EX.Error(row == null, "消息格式错误");                

            }catch(Exception ex)
            {
                Console.WriteLine("读取到无效消息,异常:" + ex.Message + ",内容:\n" + message);
                return;
            }

            try
            {
                var topic = Form1.KafkaDataSummaryTopic;
                // With no summary topic configured, the parsed message is dropped without any log
                // entry.
                if (ExtClass.IsEmpty(topic))
                {
                    return;
                }

                //发送
                await kfkLogic.SendData(topic, message);

            }
            catch (Exception ex)
            {
                string errMsg = "统计消息发送失败,原因:" + ex.Message;
                System.Diagnostics.Debug.WriteLine(errMsg);
            }
        }

        public async Task summaryMsgLogic(kfkServer server, string value, List<string> valueList)
        {
            // In single mode the caller passes a value with a null list, so the value is wrapped
            // as a one-item list. In batch mode the list is enqueued item by item and value is
            // ignored.
            foreach (var message in valueList ?? new List<string> { value })
            {
                await MsgChannel.Writer.WriteAsync(message);
            }
        }


    }

}
