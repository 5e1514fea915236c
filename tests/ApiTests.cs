/*
 * Checks how WebOpenApi.runapi dispatches a method name to a delegate from a name-to-delegate
 * table, binds the JSON body's fields to the delegate's parameters by name, and returns a JSON
 * envelope with method, errcode, errmsg and objdata, including the error and value-conversion
 * branches.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace norreno.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Each delegate's parameter names (a, b, on, when) are the JSON keys that runapi must find
        /// in the request body.
        /// </summary>
        static readonly Dictionary<string, Delegate> api = new Dictionary<string, Delegate>
        {
            ["add"] = (Func<int, int, int>)((a, b) => a + b),
            ["flag"] = (Func<bool, bool>)(on => on),
            ["day"] = (Func<DateTime, int>)(when => when.Day),
        };

        /// <summary>
        /// Parses runapi's returned string so each test can read the envelope's fields.
        /// </summary>
        static JObject call(string method, string data) => JObject.Parse(WebOpenApi.runapi(method, data, api));

        [Fact]
        public void CallReturnsResultEnvelope()
        {
            JObject r = call("add", "{\"a\":2,\"b\":3}");
            Assert.Equal("add", (string)r["method"]);
            // Success puts the string "0" in errcode and an empty errmsg, while objdata carries
            // the delegate's return value, here 2 + 3 = 5.
            Assert.Equal("0", (string)r["errcode"]);
            Assert.Equal("", (string)r["errmsg"]);
            Assert.Equal(5, (int)r["objdata"]);
        }

        [Fact]
        public void ErrorsAndConversionsTakeTheirBranch()
        {
            // An unknown method name gives errcode "InvalidApi", a text code unlike the numeric
            // "1" used for a body that is not JSON.
            Assert.Equal("InvalidApi", (string)call("nope", "{}")["errcode"]);

            JObject notJson = call("add", "a=1");
            Assert.Equal("1", (string)notJson["errcode"]);
            Assert.Contains("不是正确的JSON格式", (string)notJson["errmsg"]);

            Assert.Contains("参数[b]不能为空", (string)call("add", "{\"a\":2}")["errmsg"]);
            // The number 1 is accepted for a bool parameter, while the string "yes" takes the
            // boolean conversion error branch.
            Assert.True((bool)call("flag", "{\"on\":1}")["objdata"]);
            Assert.Contains("布尔值转换异常", (string)call("flag", "{\"on\":\"yes\"}")["errmsg"]);
            // A "yyyy-MM-dd HH:mm:ss" string binds to DateTime, so the delegate's Day gives 24.
            Assert.Equal(24, (int)call("day", "{\"when\":\"2026-12-24 10:00:00\"}")["objdata"]);
            Assert.Contains("时间值转换异常", (string)call("day", "{\"when\":\"soon\"}")["errmsg"]);
        }
    }
}
