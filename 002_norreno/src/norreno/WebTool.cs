/*
 * Dispatches a JSON request to a delegate chosen by name and packages the outcome as an ApiResult.
 * StartApi looks up the delegate and run invokes it through reflection. CheckParams maps
 * properties of the JSON object onto the delegate's parameters by name, converting each one to its
 * declared type. Validation problems are raised as EX exceptions; StartApi catches these together
 * with any other exception and turns them into an error code and message before passing the result
 * to the caller's formatting callback. GetTimeStamp is an independent helper for Unix-epoch
 * timestamps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;/*非Net自带类请编译前通过Nuget进行引入*/
using System;
using System.Collections.Generic;
using System.Reflection;


namespace norreno
{
    public class WebTool
    {

        /// <summary>
        /// 运行对象方法
        /// </summary>
        /// <param name="dg"></param>
        /// <param name="postString"></param>
        /// <param name="res"></param>
        public static void run(Delegate dg, string postString, ApiResult res)
        {
            // Delegates with no parameters are invoked without reading postString at all, so an
            // empty or malformed body is accepted for them.
            ParameterInfo[] paraminfo = dg.Method.GetParameters();
            if (paraminfo.Length == 0)
            {
                // The return value is stored in res.Data only for non-void methods; DynamicInvoke
                // wraps any exception thrown by the target in a TargetInvocationException, which
                // StartApi unwraps.
                if (dg.Method.ReturnType != typeof(void))
                {
                    res.Data = dg.DynamicInvoke();
                }
                else
                {
                    dg.DynamicInvoke();
                }
            }
            else
            {
                if (dg.Method.ReturnType != typeof(void))
                {
                    res.Data = dg.DynamicInvoke(CheckParams(dg, postString));
                }
                else
                {
                    dg.DynamicInvoke(CheckParams(dg, postString));
                }
            }
        }


        private static object[] CheckParams(Delegate dg, string postString)
        {
            ParameterInfo[] paraminfo = dg.Method.GetParameters();
            // The body must begin exactly with { or [; leading whitespace or a bare value fails
            // here, and arrays pass this check only to be rejected below.
            EX.Error(string.IsNullOrWhiteSpace(postString) || (!postString.StartsWith("{") && !postString.StartsWith("[")), "API调用失败！传入参数格式错误，不是正确的JSON格式！[" + postString + "]");

            JToken everything = null;
            try
            {
                everything = ExtClass.JsonToJson(postString);
            }
            catch
            {
                // Any failure from the JSON conversion is replaced with a generic format error, so
                // the original parse message is not kept.
                EX.Error("请求数据格式错误,不是正确的JSON格式");
            }
            // Parameters are matched by JSON property name, so the top level must be an object.
            EX.Error(everything is JArray, "API调用失败！传入参数格式错误，参数须为JSON对象！[" + postString + "]");


            object[] parms = new object[paraminfo.Length];
            for (int i = 0; i < paraminfo.Length; i++)
            {
                Type curType = paraminfo[i].ParameterType;

                string paraName = paraminfo[i].Name;
                // A missing property falls back to the declared default; ParameterInfo reports
                // DBNull.Value when a parameter has none.
                if (everything[paraName] == null)
                {
                    if (paraminfo[i].DefaultValue != null && paraminfo[i].DefaultValue.GetType() != typeof(DBNull))
                    {
                        parms[i] = paraminfo[i].DefaultValue;
                        continue;
                    }
                    else
                    {
                        // Without a default, a non-nullable value type such as int is required and
                        // throws, while reference types and Nullable<T> become null.
                        if (curType.IsValueType && (!curType.IsGenericType || !curType.GetGenericTypeDefinition().Equals(typeof(Nullable<>))))
                        {
                            EX.Error(string.Format("接口调用失败！参数[{0}]不能为空！", paraName));
                        }
                        else
                        {
                            parms[i] = null;
                            continue;
                        }
                    }
                }
                else
                {
                    //非值类型并且为null
                    if (!curType.IsValueType && (everything[paraName].Type == JTokenType.Null || everything[paraName].Type == JTokenType.Undefined))
                    {
                        parms[i] = null;
                        continue;
                    }
                    else
                    {
                        //剥离可空值类型获得数据类型
                        if (curType.IsGenericType && curType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                        {
                            // Unwrapping lets int? or bool? use the same branches as int or bool;
                            // the general branch still deserializes into the original declared
                            // type.
                            curType = curType.GetGenericArguments()[0];
                        }

                        if (curType == typeof(string))
                        {
                            // Numbers are accepted for string parameters and converted to their
                            // text, so 42 becomes "42"; booleans, objects and arrays are rejected.
                            bool bContain = new List<JTokenType>() { JTokenType.String, JTokenType.Integer, JTokenType.Float }.Contains(everything[paraName].Type);
                            EX.Error(!bContain, "参数类型错误,参数(" + paraName + ")的类型为字符串,实际传入类型为[" + everything[paraName].Type.ToString() + "]");
                            parms[i] = everything[paraName].Value<string>();
                        }
                        else if (curType == typeof(bool))
                        {
                            string bvalue = everything[paraName].ToString();
                            EX.Error(bvalue.IsEmpty(), "空值无法转换为布尔值[" + paraName + "]");
                            try
                            {
                                // When isNumberic accepts the text, it is parsed as an int and any
                                // nonzero value maps to true, so 1 gives true and 0 gives false;
                                // other text goes through Json.NET's bool conversion, and any
                                // failure raises an EX.
                                if (bvalue.isNumberic())
                                {
                                    parms[i] = Convert.ToBoolean(int.Parse(bvalue));
                                }
                                else
                                {
                                    parms[i] = everything[paraName].Value<bool>();
                                }
                            }
                            catch (Exception ex)
                            {
                                EX.Error("布尔值转换异常[" + paraName + "]:" + ex.Message);
                            }
                        }
                        else if (curType == typeof(DateTime))
                        {
                            try
                            {
                                // The token's text is parsed by DateTime.Parse using the current
                                // culture's formats.
                                parms[i] = DateTime.Parse(everything[paraName].ToString());
                            }
                            catch (Exception ex)
                            {
                                EX.Error("时间值转换异常[" + paraName + "]:" + ex.Message);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Any other type, including classes, collections and unwrapped
                                // nullable types, is rebuilt by writing the token back to text and
                                // deserializing it into the declared parameter type.
                                parms[i] = JsonConvert.DeserializeObject(everything[paraName].ToString(), paraminfo[i].ParameterType);
                            }
                            catch (Exception ex)
                            {
                                EX.Error("对象参数转换异常[" + paraName + "]:" + ex.Message);
                            }
                        }
                    }
                }
            }

            return parms;
        }

        /// <summary>
        /// 运行调用API方法
        /// </summary>
        /// <param name="dicMethod">委托API方法集</param>
        /// <param name="method">内部调用方法名</param>
        /// <param name="request_data">请求数据</param>
        /// <param name="refunc">回调方法</param>
        /// <returns></returns>
        public static string StartApi(Dictionary<string, Delegate> dicMethod, string method, string request_data, Func<ApiResult, String> refunc = null)
        {
            ApiResult res = new ApiResult();
            ApiData rdata = null;
            string response = "";
            #region 执行API调用方法

            try
            {
                rdata = new ApiData
                {
                    method = method,
                    data_str = request_data
                };
                // An empty or unknown method name raises an EX with code InvalidApi, so the catch
                // below reports it without running anything.
                EX.Error(ExtClass.IsEmpty(rdata.method) || !dicMethod.ContainsKey(rdata.method), "无效操作", "InvalidApi");

                //开始执行函数处理
                WebTool.run(dicMethod[rdata.method], rdata.data_str, res);


            }
            catch (EX e)
            {
                // A fresh ApiResult replaces the old one, so Data stays null in error responses.
                res = new ApiResult
                {
                    errcode = e.Code,
                    errmsg = e.Message
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the invoked delegate arrive wrapped, so the innermost one is
                // checked: an EX keeps its own code and message, and anything else reports code 1
                // with its message prefixed.
                Exception innerException = EX.GetException(ex);

                res = new ApiResult
                {
                    errcode = innerException is EX ? (innerException as EX).Code : "1",
                    errmsg = innerException is EX ? (innerException as EX).Message : "系统异常|" + innerException.Message
                };
            }

            finally
            {
                // The callback runs in the finally block for both success and failure; without a
                // callback the method returns an empty string.
                if (refunc != null)
                {
                    response = refunc(res);
                }
            }

            #endregion

            //返回ApiResult
            return response;
        }

        #region API处理类

        /// <summary>
        /// 接口处理数据
        /// </summary>
        public class ApiData
        {
            public string method { get; set; }

            public string data_str { get; set; }

            public string streamData { get; set; }

        }

        /// <summary>
        /// 接口返回数据
        /// </summary>
        public class ApiResult
        {
            public string errcode { get; set; }
            public string errmsg { get; set; }
            public Object Data { get; set; }
            /// <summary>
            /// The defaults describe success, code 0 with an empty message, until an error path
            /// replaces the object.
            /// </summary>
            public ApiResult()
            {
                this.errcode = "0"; this.errmsg = "";
            }
        }
        #endregion
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp(bool bflag = true)
        {

            // Convert.ToInt64 rounds rather than truncates, so 1.6 seconds past the epoch gives 2;
            // bflag true returns seconds and false returns milliseconds.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);

            string ret = string.Empty;
            if (bflag)
                ret = Convert.ToInt64(ts.TotalSeconds).ToString();
            else
                ret = Convert.ToInt64(ts.TotalMilliseconds).ToString();

            return ret;

        }
    }
}
