/*
 * Checks that redisLogic, once initialised, appends values to a list stored under a fresh key and
 * reads them back joined by newlines in the order they were saved.
 */
using System;
using norreno.Code;
using Xunit;

namespace norreno.Tests
{
    [Collection("program")]
    public class RedisTests
    {
        [Fact]
        public void SavesAndReadsList()
        {
            redisLogic.Init();
            // A new GUID in the key keeps earlier runs' values out of the list.
            string key = "test:" + Guid.NewGuid();
            redisLogic.saveToList(key, "a");
            redisLogic.saveToList(key, "b");
            Assert.Equal("a\nb", redisLogic.readData(key));
        }
    }
}
