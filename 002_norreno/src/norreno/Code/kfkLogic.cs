/*
 * Kafka work is routed by topic name: ServerList maps each topic to its kfkServer, and every
 * method finds the server through GetKfkServer and delegates to it. SendDataAsync waits for the
 * broker's delivery result, while SendData only queues the message. InitConsumer's task lasts as
 * long as that server's consume loop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;
using Confluent.Kafka;

namespace norreno.Code
{
    public class kfkLogic
    {

        #region 处理Kafka请求

        public static Dictionary<string, kfkServer> ServerList = new Dictionary<string, kfkServer>();

        public static string PenDataTopic = "penData";

        /// <summary>
        /// 根据消息队列主题获取消息队列
        /// </summary>
        /// <param name="topic">消息队列主题</param>
        /// <returns></returns>
        public static kfkServer GetKfkServer(string topic)
        {
            // A topic missing from ServerList goes through EX.Error, with the topic name in the
            // message, before the indexer is reached.
            EX.Error(!ServerList.ContainsKey(topic), "未查询到kafka服务:" + topic);
            return ServerList[topic];
        }

        /// <summary>
        /// 发送数据到消息队列
        /// </summary>
        /// <param name="topic">消息队列主题</param>
        /// <param name="message">数据内容</param>
        /// <returns></returns>
        public async static Task SendDataAsync(string topic, string message)
        {
            var server = GetKfkServer(topic);
            await server.SendDataAsync(message);
        }

        /// <summary>
        /// 发送数据到消息队列
        /// </summary>
        /// <param name="topic">消息队列主题</param>
        /// <param name="message">数据内容</param>
        public async static Task SendData(string topic, string message)
        {
            var server = GetKfkServer(topic);
            await server.SendData(message);
        }

        /// <summary>
        /// 初始化消费者,开始对应消息队列数据处理工作.
        /// kafkaLogic控制器执行操作(如：发送消息等)之前，必须确保消费者线程已经初始化完毕
        /// </summary>
        /// <param name="topic">主题名</param>
        /// <returns></returns>
        public async static Task InitConsumer(string topic)
        {
            var server = GetKfkServer(topic);
            await server.InitConsumer();
        }

        #endregion

    }
}
