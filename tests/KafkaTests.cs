/*
 * Runs real Kafka round trips through kfkLogic and kfkServer: sending to a registered topic and
 * reading it back one message at a time, in batches, and through ReadData; refusing a topic that
 * was never registered; and checking that the program forwards only valid JSON from the pen-data
 * topic to the summary topic. The read helper starts a consumer on a background task, polls its
 * collected messages under a lock until a condition holds or time runs out, then cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using norreno.Code;
using Xunit;

namespace norreno.Tests
{
    [Collection("program")]
    public class KafkaTests
    {
        /// <summary>
        /// Reads one topic from its start with a group of its own, until the predicate holds.
        /// </summary>
        internal static List<string> read(string topic, Func<List<string>, bool> done, bool batch = false)
        {
            // The consumer callback runs on another thread, so every access to got takes a lock on
            // it.
            var got = new List<string>();
            // A non-null list means a batch delivery; its values are joined with '|' behind a
            // "batch:" prefix so the tests can tell the two modes apart.
            var server = new kfkServer(topic, ProgramFixture.Form, async (s, v, list) => { lock (got) { if (list != null) got.Add("batch:" + string.Join("|", list)); else got.Add(v); } }, false, batch) { GroupId = "test-" + Guid.NewGuid() };
            Task.Run(() => server.InitConsumer());
            // Polls at most 400 times at 50 ms, about 20 seconds, and then returns whatever
            // arrived.
            for (int i = 0; i < 400; i++)
            {
                lock (got) if (done(got)) break;
                Thread.Sleep(50);
            }
            server.ConsumerCancelToken?.Cancel();
            // A copy is returned so the caller's list is not changed by late callbacks.
            lock (got) return new List<string>(got);
        }

        [Fact]
        public async Task SendAndConsume()
        {
            string topic = "t" + Guid.NewGuid().ToString("N");
            // Registering the topic in ServerList is what lets SendData find it, as the
            // unregistered-topic test shows.
            kfkLogic.ServerList[topic] = new kfkServer(topic, ProgramFixture.Form, null, false, false);
            await kfkLogic.SendData(topic, "one");
            await kfkLogic.SendDataAsync(topic, "two");
            List<string> single = read(topic, g => g.Count >= 2);
            // Sorting makes the check independent of the order in which the two messages arrive.
            single.Sort();
            Assert.Equal(new[] { "one", "two" }, single);

            List<string> batches = read(topic, g => g.Sum(b => b.Split('|').Length) >= 2, batch: true);
            Assert.All(batches, b => Assert.StartsWith("batch:", b));
            // Substring(6) drops the "batch:" prefix before splitting, so values from all batches
            // are compared as one sorted set.
            Assert.Equal(new[] { "one", "two" }, batches.SelectMany(b => b.Substring(6).Split('|')).OrderBy(v => v));

            string first = null;
            // A new group id makes ReadData start again from the topic's beginning, so its first
            // value is one of the two sent.
            kfkLogic.GetKfkServer(topic).GroupId = "test-" + Guid.NewGuid();
            var reader = new Thread(() => kfkLogic.GetKfkServer(topic).ReadData(v => { first = first ?? v; })) { IsBackground = true };
            reader.Start();
            for (int i = 0; i < 400 && first == null; i++) Thread.Sleep(50);
            Assert.Contains(first, new[] { "one", "two" });
        }

        [Fact]
        public async Task UnregisteredTopicIsRefused()
        {
            var ex = await Assert.ThrowsAsync<EX>(() => kfkLogic.SendData("nowhere", "x"));
            Assert.Equal("未查询到kafka服务:nowhere", ex.Message);
        }

        [Fact]
        public async Task PenDataReachesSummaryTopic()
        {
            string id = Guid.NewGuid().ToString("N");
            await kfkLogic.SendData(kfkLogic.PenDataTopic, "not json " + id);
            await kfkLogic.SendData(kfkLogic.PenDataTopic, "{\"id\":\"" + id + "\"}");
            // The non-JSON message is only logged as an invalid message, while the JSON one
            // carrying the same unique id must appear on the summary topic.
            Assert.True(ProgramFixture.WaitLog("读取到无效消息", 60000));
            List<string> got = read(Form1.KafkaDataSummaryTopic, g => g.Exists(m => m.Contains(id)));
            Assert.Contains("{\"id\":\"" + id + "\"}", got);
            Assert.DoesNotContain("not json " + id, got);
        }
    }
}
