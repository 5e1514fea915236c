/*
 * Static helpers: cached detection of a web host, app-setting lookup, and blank checks and string
 * conversion for JSON tokens, strings, tables and objects. It also turns values into a positional
 * SQL parameter list and builds random keys from a cryptographic generator. The isNull overloads
 * simply negate the notNull overloads, so the blank rules live in one place each.
 */
using BribeDor;
using DBTool;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace PublicTool
{
    class NH
    {
        /// <summary>
        /// Null until IsWeb first runs, then holds the cached answer.
        /// </summary>
        private static bool? isWeb;

        /// <summary>
        /// 判断是否是一个 web 请求
        /// </summary>
        public static bool IsWeb
        {
            get
            {
                // Computed once. It is true when the configuration file path equals the
                // application base plus "web.config", using a case-sensitive comparison.
                if (!NH.isWeb.HasValue)
                {
                    NH.isWeb = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile.Equals(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "web.config");
                }

                return NH.isWeb.Value;
            }
        }


        /// <summary>
        /// 获取 web.config 中 appsetting 的值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 转换为string,为空则返回空字符串
        /// </summary>
        /// <param name="token"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string str(Newtonsoft.Json.Linq.JToken token, string defaultValue = null)
        {
            return notNull(token) ? token + "" : defaultValue ?? "";
        }

        public static string str(object obj, string defaultValue = null)
        {
            return notNull(obj) ? obj + "" : defaultValue ?? "";
        }

        /// <summary>
        /// 存在任意为空则返回false
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool notNull(params Newtonsoft.Json.Linq.JToken[] token)
        {
            if (token == null || token.Length == 0) return false;
            for (int i = 0; i < token.Length; i++)
            {
                if (token[i] == null || string.IsNullOrWhiteSpace(token[i] + "")) return false;
            }
            return true;
        }

        /// <summary>
        /// 全部不为空则返回false
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool isNull(params Newtonsoft.Json.Linq.JToken[] token)
        {
            return !notNull(token);
        }

        public static bool notNull(params string[] str)
        {
            if (str == null || str.Length == 0) return false;
            for (int i = 0; i < str.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(str[i])) return false;
            }
            return true;
        }
        public static bool isNull(params string[] str)
        {
            return !notNull(str);
        }

        /// <summary>
        /// A table with columns but zero rows counts as null.
        /// </summary>
        public static bool notNull(DataTable dt)
        {
            return dt != null && dt.Rows.Count != 0;
        }
        public static bool isNull(DataTable dt)
        {
            return !notNull(dt);
        }

        public static bool notNull(object obj)
        {
            return obj != null && !string.IsNullOrWhiteSpace(obj.ToString());
        }
        public static bool isNull(object obj)
        {
            return !notNull(obj);
        }

        /// <summary>
        /// 获得一个sql参数
        /// </summary>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public static List<DcParam> getParam(params object[] value)
        {
            List<DcParam> list = new List<DcParam>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == null)
                {
                    list.Add(new DcParam("", null));
                    continue;
                }
                // Any array is flattened, including byte arrays. Strings are not arrays, so they
                // pass through whole.
                if (value[i].GetType().IsArray)
                {//如果是一个数组则一个参数对应一个数组元素
                    Array vv = (Array)value[i];
                    for (int ii = 0; ii < vv.Length; ii++)
                    {
                        list.Add(new DcParam("", vv.GetValue(ii)));
                    }
                    continue;
                }
                //默认情况
                list.Add(new DcParam("", value[i]));
            }
            return list;
        }

        /// <summary>
        /// 取得一个独一无二的字符串
        /// </summary>
        /// <returns>生成结果</returns>
        public static string GetSingleUniqueKey(bool IsOnlyNumber = false)
        {
            if (IsOnlyNumber)
            {
                return GetUniqueKey(20, 1).First();
            }
            else
            {
                return GetUniqueKey("ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890", 20, 1).First();
            }

        }
        /// <summary>
        /// 生成定长的纯数字独一无二的字符串集
        /// </summary>
        /// <param name="strlength">字符串长度</param>
        /// <param name="count">创建个数</param>
        /// <returns></returns>
        public static List<string> GetUniqueKey(int strlength, int count)
        {
            string c = "1234567890";
            byte[] b = new byte[1];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            List<string> reslist = new List<string>();
            for (int i = 0; i < count; i++)
            {
                b = new byte[strlength];
                // GetNonZeroBytes yields values from 1 to 255. Each byte picks c[byte % 10], so 37
                // gives index 7, which is '8'.
                rng.GetNonZeroBytes(b);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(strlength);
                foreach (byte bb in b)
                {
                    sb.Append(c[bb % c.Length]);
                }
                reslist.Add(sb.ToString());
            }
            return reslist;
        }

        /// <summary>  
        /// 生成定长的由指定字符组成的独一无二的字符串集  
        /// </summary>  
        public static List<string> GetUniqueKey(string chars, int strlength, int count)
        {
            byte[] b = new byte[1];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            List<string> reslist = new List<string>();
            for (int i = 0; i < count; i++)
            {
                b = new byte[strlength];
                rng.GetNonZeroBytes(b);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(strlength);
                foreach (byte bb in b)
                {
                    sb.Append(chars[bb % chars.Length]);
                }
                reslist.Add(sb.ToString());
            }
            return reslist;
        }
    }
}
