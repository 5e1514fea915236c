/*
 * One Kafka topic is wrapped with a producer for sending and a consumer loop that passes received
 * messages to the Handler callback. The constructor builds the producer right away. InitConsumer
 * recreates the consumer, subscribes, and then blocks in either a per-message loop (singleLogic)
 * or a batching loop until cancellation or an unexpected error. Cancellation comes from a token
 * source that a Ctrl+C handler triggers. ServerState turns true when consuming starts and false
 * when a loop stops on an unexpected exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using Confluent.Kafka;

using System.Net.Sockets;

namespace norreno.Code
{
    public class kfkServer
    {
        #region 回调

        /// <summary>
        /// kafka发来的点阵笔数据回调
        /// </summary>
        /// <param name="value">消息队列数据</param>
        public delegate Task ReadKfkMessage(kfkServer server, string value,List<string> valueList);

        #endregion

        #region 属性

        /// <summary>
        /// 服务状态
        /// </summary>
        public bool ServerState { get; set; } = false;


        /// <summary>
        /// 消费组ID
        /// </summary>
        public string GroupId { get; set; } = "zalrivia-pen-point-action";

        /// <summary>
        /// 主题
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// 主界面
        /// </summary>
        public Form1 formMain { get; set; }

        /// <summary>
        /// 数据读取控制器
        /// </summary>
        public ReadKfkMessage Handler { get; set; }

        /// <summary>
        /// 是否需要redis缓存
        /// </summary>
        public bool NeedRedis { get; set; }

        /// <summary>
        /// 是否批量处理
        /// </summary>
        public bool BatchHandle { get; set; }

        /// <summary>
        /// 发送producer
        /// </summary>
        public IProducer<Null, string> SendProducer = null;

        /// <summary>
        /// 接收consumer
        /// </summary>
        public IConsumer<Ignore, string> ReciveConsumer = null;

        /// <summary>
        /// 消费者计数，用于区分日志的先后
        /// </summary>
        public int consumerCount = 0;

        /// <summary>
        /// 上一次消息发送时间
        /// </summary>
        public DateTime lastConsumerTime = DateTime.MinValue;

        /// <summary>
        /// 消费线程取消令牌
        /// </summary>
        public CancellationTokenSource ConsumerCancelToken = null;

        /// <summary>
        /// redis缓存
        /// </summary>
        public StackExchange.Redis.IDatabase redisDb = null;

        #endregion

        #region 构造

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="_formMain">主界面</param>
        public kfkServer(string topic,Form1 _formMain, ReadKfkMessage handler, bool needRedis, bool batchHandle)
        {
            Topic = topic;
            formMain = _formMain;

            // The broker address is read from Form1.KafkaServerUrl when each client is built, so a
            // later change affects only consumers created by later InitConsumer calls.
            var producerConfig = new ProducerConfig { BootstrapServers = Form1.KafkaServerUrl };
            SendProducer = new ProducerBuilder<Null, string>(producerConfig).Build();

            Handler = handler;
            NeedRedis = needRedis;
            BatchHandle = batchHandle;
            
        }

        #endregion

        #region 消息发送

        /// <summary>
        /// 发送消息到kafka
        /// </summary>
        /// <param name="message">消息内容</param>
        public async Task SendDataAsync(string message)
        {
            try
            {
                // ProduceAsync completes when the broker acknowledges or rejects the message; a
                // rejection is logged and rethrown to the caller.
                await SendProducer.ProduceAsync(Topic, new Message<Null, string> { Value = message });
            }
            catch (ProduceException<Null, string> e)
            {
                Console.WriteLine($"Delivery failed: {e.Error.Reason}");
                throw;
            }
        }

        /// <summary>
        /// 发送消息到kafka
        /// </summary>
        /// <param name="message">消息内容</param>
        public async Task SendData(string message)
        {
            try
            {
                // Produce only queues the message in the client's local buffer and returns. Later
                // delivery failures are not reported here; only errors raised while queuing reach
                // this catch.
                SendProducer.Produce(Topic, new Message<Null, string> { Value = message });                
            }
            catch (ProduceException<Null, string> e)
            {
                Console.WriteLine($"Delivery failed: {e.Error.Reason}");

            }
        }

        #endregion

        #region 消息接收

        public async Task singleLogic()
        {
            var consumer = ReciveConsumer;

            while (true)
            {
                try
                {
                    // Consume blocks until a message arrives, and the handler is awaited before
                    // the next Consume, so messages are processed one after another. Cancelling
                    // the token throws OperationCanceledException, which the general catch logs
                    // and rethrows to InitConsumer's cancellation catch.
                    var cr = consumer.Consume(ConsumerCancelToken.Token);

                    if (Handler != null)
                    {
                        await Handler(this, cr.Value, null);
                    }

                }
                catch (ConsumeException e)
                {
                    Console.WriteLine($"Error occured: {e.Error.Reason}");
                }
                catch (Exception ex)
                {
                    ServerState = false;
                    formMain.WriteActionLog("消息队列[" + Topic + "]异常中断,原因:" + ex.Message + "\n详情:\n" + ex.StackTrace, "none", "none", "error");
                    throw ex;
                }
            }

        }

        /// <summary>
        /// 初始化消费者，从kafka中抓取消息
        /// </summary>
        public async Task InitConsumer()
        {
            // 准备好消费者作用域
            if (ReciveConsumer != null)
            {
                // A repeated InitConsumer call closes the previous consumer, so it leaves the
                // group before the new one replaces it.
                ReciveConsumer.Close();
            }

            // Earliest applies only when the group has no committed offset for a partition;
            // reading then starts from the oldest retained message.
            var conf = new ConsumerConfig
            {
                GroupId = GroupId,
                BootstrapServers = Form1.KafkaServerUrl,
                AutoOffsetReset = AutoOffsetReset.Earliest
            };
            ReciveConsumer = new ConsumerBuilder<Ignore, string>(conf).Build();

            var consumer = ReciveConsumer;

            // 订阅主题
            ReciveConsumer.Subscribe(Topic);

            ConsumerCancelToken = new CancellationTokenSource();
            // Ctrl+C in a console cancels the token instead of ending the process, which stops
            // whichever loop is running.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true; // prevent the process from terminating.
                ConsumerCancelToken.Cancel();
            };

            if (NeedRedis)
            {
                // The Redis handle is fetched before consuming starts; handlers receive this
                // instance as their first argument.
                redisDb = redisLogic.redisConnection.GetDatabase();
            }

            ServerState = true;
            try
            {

                if (!BatchHandle)
                {
                    await singleLogic();
                }
                else
                {
                    // lastTime starts at loop entry, so without 1000 cached items the first batch
                    // is flushed only after more than one second.
                    var lastTime = DateTime.Now;
                    int cacheCount = 0;
                    var cacheList = new List<string>();

                    while (!ConsumerCancelToken.Token.IsCancellationRequested)
                    {
                        try
                        {
                            //避免无消息可读时被CPU死等，导致达不到数据处理区间（n/s）
                            if (cacheCount > 0)
                            {
                                var now = DateTime.Now;
                                // Example: with a message every 10 ms, about 100 items collect
                                // before more than 1000 ms pass and the list is flushed. Under a
                                // steady burst, the flush happens on the iteration after the count
                                // passes 1000, at 1001 items.
                                double _time = now.Subtract(lastTime).TotalMilliseconds;

                                //如果装满或间隔时间够长,就开始处理
                                if (_time > 1000 || cacheCount > 1000)
                                {
                                    if (Handler != null)
                                    {
                                        // A fresh list is created after the call instead of
                                        // clearing the old one, so the handler can keep the list
                                        // it received.
                                        await Handler(this, null, cacheList);

                                        cacheCount = 0;
                                        cacheList = new List<string>();
                                        lastTime = DateTime.Now;
                                    }
                                }
                            }

                            // 消费Kafka消息
                            var cr = consumer.Consume(1000);

                            // Consume(1000) waits at most one second and returns null on timeout.
                            // The flush check and the cancellation check therefore run at least
                            // once a second, even on an idle topic.
                            if (cr != null)
                            {
                                cacheList.Add(cr.Value);
                                ++cacheCount;
                            }

                        }
                        catch (ConsumeException e)
                        {
                            Console.WriteLine($"Error occured: {e.Error.Reason}");
                        }
                        catch (Exception ex)
                        {
                            ServerState = false;
                            formMain.WriteActionLog("消息队列[" + Topic + "]异常中断,原因:" + ex.Message + "\n详情:\n" + ex.StackTrace, "none", "none", "error");
                            throw ex;
                        }
                    }
                    // Items still cached at cancellation are handed over once more before leaving.
                    if (cacheCount > 0 && Handler != null)
                    {
                        await Handler(this, null, cacheList);
                    }
                    // Throwing here sends the batch path into the same catch as singleLogic, which
                    // logs the interruption and closes the consumer.
                    ConsumerCancelToken.Token.ThrowIfCancellationRequested();
                }

            }
            catch (OperationCanceledException oe)
            {
                formMain.WriteActionLog("kafka消息处理线程中断!" + oe.Message, "error", "none", "info");
                consumer.Close();
            }            

        }

        /// <summary>
        /// 抓取消息,通过回调返回
        /// </summary>
        /// <param name="callback">数据回调</param>
        public void ReadData(Action<string> callback)
        {
            // ReadData builds its own consumer with the same GroupId, so when it runs alongside
            // InitConsumer's consumer, Kafka splits the topic's partitions between them.
            var conf = new ConsumerConfig
            {
                GroupId = GroupId,
                BootstrapServers = Form1.KafkaServerUrl,
                AutoOffsetReset = AutoOffsetReset.Earliest
            };

            using (var consumer = new ConsumerBuilder<Ignore, string>(conf).Build())
            {

                consumer.Subscribe(Topic);

                // The token source is local, so only Ctrl+C ends this loop; the callback runs
                // synchronously for every message.
                CancellationTokenSource cts = new CancellationTokenSource();
                Console.CancelKeyPress += (_, e) =>
                {
                    e.Cancel = true; // prevent the process from terminating.
                    cts.Cancel();
                };

                try
                {
                    while (true)
                    {
                        try
                        {
                            // 消费Kafka消息
                            var cr = consumer.Consume(cts.Token);                            
                            callback(cr.Value);
                        }
                        catch (ConsumeException e)
                        {
                            Console.WriteLine($"Error occured: {e.Error.Reason}");

                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ensure the consumer leaves the consumer group cleanly and final offsets are committed.
                    consumer.Close();
                }
            }
        }

        #endregion
    }

}
