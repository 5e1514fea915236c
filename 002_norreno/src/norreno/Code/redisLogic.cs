/*
 * Wraps one shared static Redis connection used to append strings to Redis lists and read whole
 * lists back as text. Init must run before saveToList or readData, since both dereference
 * redisConnection directly. Init builds the connection once from server, password and database
 * index values held on Form1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace norreno.Code
{
    public class redisLogic
    {
        /// <summary>
        /// Shared by all methods and stays null until Init connects it.
        /// </summary>
        public static StackExchange.Redis.ConnectionMultiplexer redisConnection;

        /// <summary>
        /// redis-list, 저장
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        public static void saveToList(String key, String data)
        {
            StackExchange.Redis.IDatabase db = redisConnection.GetDatabase();
            db.ListRightPush(key, data);
        }

        public static void Init()
        {
            // Repeated Init calls reuse the existing connection.
            if (redisConnection == null)
            {
                string server = Form1.RedisServerUrl;
                int? index = Form1.RedisDbIndex;

                // Expects "host:port". Without a colon, servers[1] is out of range and Init throws
                // before connecting.
                string[] servers = server.Split(':');
                // With AbortOnConnectFail false, Connect returns even if the server is unreachable
                // and keeps retrying. A null index uses the default database.
                StackExchange.Redis.ConfigurationOptions config = new StackExchange.Redis.ConfigurationOptions()
                {
                    EndPoints =
                {
                   { servers[0], int.Parse(servers[1]) },
                },
                    Password = Form1.RedisServerPwd,
                    AbortOnConnectFail = false,
                    DefaultDatabase = index,
                    ConnectTimeout = 60000,
                    SyncTimeout = 10000,
                };
                redisConnection = StackExchange.Redis.ConnectionMultiplexer.Connect(config);
            }
        }

        public static String readData(String key)
        {
            // ListRange with no bounds returns the whole list, head to tail.
            StackExchange.Redis.IDatabase cachingDatabase = redisConnection.GetDatabase();
            StackExchange.Redis.RedisValue[] value = cachingDatabase.ListRange(key);
            List<String> strList = new List<string>();
            foreach (StackExchange.Redis.RedisValue rValue in value)
            {
                strList.Add((string)rValue);
            }

            // For example, ["a","b"] gives "a\nb". A missing or empty key gives an empty string.
            return String.Join("\n", strList.ToArray());
        }
    }
}
