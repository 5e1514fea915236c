/*
 * Exposes a single entry point that runs a named API delegate from a supplied table and returns
 * the outcome as a JSON string. The work is handed to WebTool.StartApi, and the callback shapes
 * every response, success or error, into the same object.
 */
using System;
using System.Collections.Generic;

namespace norreno
{
    public class WebOpenApi
    {
        public class ReqModel
        {
            public string method { get; set; }
            public bool ext { get; set; }
            public string reqdate { get; set; }
            public string reqtime { get; set; }
            public string user { get; set; }
            public string data { get; set; }
            public string crc { get; set; }
            public string sign { get; set; }
        }


        public static string runapi(string apiname, string request_data, Dictionary<string, Delegate> dicMethod)
        {

            try
            {
                EX.Error(ExtClass.IsEmpty(apiname), "无效的访问方式");
            }
            catch
            {

            }

            ///开始调用API函数
            return WebTool.StartApi(dicMethod, apiname, request_data, (WebTool.ApiResult apiResult) =>
            {
                // The callback receives the final ApiResult, so errors caught by StartApi also
                // arrive here, with Data left null.
                return ExtClass.ObjectToJsonString(new
                {
                    method = apiname,
                    errcode = apiResult.errcode,
                    errmsg = apiResult.errmsg,
                    objdata = apiResult.Data
                });
            });
        }
    }
}
