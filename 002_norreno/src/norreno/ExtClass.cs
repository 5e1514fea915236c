/*
 * String helpers for blank checks, list membership and numeric tests, plus two static Json.NET
 * wrappers for parsing and serializing.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace norreno
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class ExtClass
    {
        /// <summary>
        /// 是否为空字符串
        /// </summary>
        public static bool IsEmpty(this string str)
        {
            // Whitespace-only text counts as empty, and so does null, so IfEmpty("  ", "x")
            // returns "x".
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// 为空时返回默认值
        /// </summary>
        public static string IfEmpty(this string str, string defaultValue)
        {
            return str.IsEmpty() ? defaultValue : str;
        }

        /// <summary>
        /// 是否在列表中
        /// </summary>
        public static bool IsIn(this string str, params string[] list)
        {
            // Exact, case-sensitive match against each entry; with no entries passed the result is
            // false.
            return list.Contains(str);
        }

        /// <summary>
        /// 是否不在列表中
        /// </summary>
        public static bool NotIn(this string str, params string[] list)
        {
            return !str.IsIn(list);
        }

        /// <summary>
        /// 是否为数字
        /// </summary>
        public static bool isNumberic(this string str)
        {
            // Parses with decimal.TryParse using the current culture's number format and discards
            // the parsed value.
            return decimal.TryParse(str, out _);
        }

        /// <summary>
        /// 字符串转为json对象
        /// </summary>
        public static JToken JsonToJson(string json)
        {
            // Throws a JsonReaderException on malformed text rather than returning null.
            return JToken.Parse(json);
        }

        /// <summary>
        /// 对象转为json字符串
        /// </summary>
        public static string ObjectToJsonString(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
