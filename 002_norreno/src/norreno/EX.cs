/*
 * Builds and throws a custom exception whose fields record where an error was raised, then renders
 * those fields as a JSON object. The string overload of Error walks the current call stack. It
 * records the first frame with a line number outside EX.Error as Func, FuncClass and Line,
 * collects every such frame into Path, and throws. The Exception overload instead unwraps an
 * existing exception to its innermost cause and reads that exception's own stack trace, returning
 * the result without throwing. GetJson serializes the captured fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace norreno
{


    /// <summary>
    /// 自定义异常
    /// <para>根据异常信息自动转换为json格式,包含异常代码、异常的描述信息、异常等级、异常调用堆栈分类、异常调用堆栈函数、异常调用位置行号</para>
    /// <para>异常类型：场景1.已知错误；指可以预料到的错误；场景2.未知异常；指不能预料到的异常，表示程序潜在的bug；</para>
    /// </summary>
    public class EX : ApplicationException
    {
        #region 对象属性
        /// <summary>
        /// 异常信息的唯一ID标识
        /// </summary>
        public string EX_ID { get; set; }
        /// <summary>
        /// 异常代码
        /// <para>自定义异常时，异常代码应独立，具有异常分类属性</para>
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 异常的描述信息
        /// <para>自定义异常时,建议"异常的描述信息"应尽量能准确描述异常原意</para>
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 异常调用位置的堆栈函数（如果有精确的抛出位置则为异常调用处位置）
        /// </summary>
        public string Func { get; set; }
        /// <summary>
        /// 客户短信提示消息内容
        /// </summary>
        public string Nickname { get; set; }
        /// <summary>
        /// 异常调用位置的堆栈类型（如果有精确的抛出位置则为异常调用处位置）
        /// </summary>
        public string FuncClass { get; set; }
        /// <summary>
        /// 角度入口
        /// </summary>
        public string Entrance { get; set; }
        /// <summary>
        /// 异常类型
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 异常名称
        /// </summary>
        public string ExName { get; set; }
        /// <summary>
        /// 访问接口地址
        /// </summary>
        public string Guess { get; set; }
        /// <summary>
        /// 解决办法
        /// </summary>
        public string Solution { get; set; }
        /// <summary>
        /// 异常等级/紧急程度,<br />
        /// 1=紧急错误不需要立即处理而不返回信息给调用者,所有接收该类型异常信息的应用端将自动重新启动并执行相应的管理要求,<br />
        /// 2=严重错误必须立即处理而无需等待下个处理方法,<br />
        /// 3=重大错误可以等待但是不应该太久,<br />
        /// 4=正常错误一般情况下必须留意是否存在问题,<br />
        /// 5=警告提示错误<br />
        /// 对于类型1-4都必须进入异常等级管理系统进一步处理,<br />
        /// 等级1-2报服务器超时/服务错误,而3-4报调用参数/返回值错误,<br />
        /// 如果上层调用者不能处理次异常处理,则必须重新报异常
        /// </summary>
        public int Level { get; set; } = 0;
        /// <summary>
        /// 异常调用位置的堆栈代码行号（如果有精确的抛出位置则为异常调用处位置）
        /// </summary>
        public int Line { get; set; }
        /// <summary>
        /// 异常调用堆栈路径（异常调用顺序 FuncClass.Func ...）
        /// </summary>
        public List<string> Path { get; set; } = new List<string>();
        /// <summary>
        /// Read only by GetJson, as the ESource value when the base Exception.Source is null.
        /// </summary>
        public string eSource { get; set; }
        /// <summary>
        /// 是否显示ErrorInfo
        /// </summary>
        public bool ShowErrorInfo { get; set; } = true;
        /// <summary>
        /// 执行分组
        /// </summary>
        public string Group { get; set; }
        #endregion


        #region 构造函数
        /// <summary>
        /// Passes the message on to Exception.Message; Code is not assigned here, so callers such
        /// as Error set it themselves.
        /// </summary>
        public EX(string message)
            : base(message)
        {
            Level = 0;
            Path = new List<string>();
            ShowErrorInfo = true;
        }
        public EX()
        {
            // Without a message, the code defaults to a fresh GUID in N format, upper-cased, which
            // gives 32 hex characters with no hyphens.
            Code = Guid.NewGuid().ToString("N").ToUpper();
            Level = 0;
            Path = new List<string>();
            ShowErrorInfo = true;
        }
        #endregion

        #region Error相关函数
        /// <summary>
        /// Guard form: when result is true the call never returns, because the string overload
        /// always ends by throwing; when result is false, nothing is thrown and null is returned.
        /// </summary>
        public static EX Error(bool result, string msg
            , string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            if (result)
                return Error(msg, errcode, exStr, nickname, group, showErrorInfo);
            else
                return null;
        }


        public static EX Error(string msg
            , string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            EX ex = new EX(msg);
            ex.Code = errcode;
            ex.Content = msg;


            // StackTrace(true) requests file and line info; frames start at this method and move
            // outward toward the callers, so Path ends with the outermost frame.
            StackFrame[] stackFrames = new StackTrace(true).GetFrames();
            bool firstflag = false;

            List<string> Entrancelist = new List<string> { "Api", "JsonModelHandler", "WechatHandler", "AlipayHandler" };


            for (int i = 0; i < stackFrames.Length; i++)//存储跟踪信息
            {
                StackFrame frame = stackFrames[i];
                int errorlines = frame.GetFileLineNumber();
                // Frames without a line number, such as those lacking debug symbols, are left out
                // of both the first-frame fields and Path.
                if (errorlines == 0) continue;
                MethodBase ss = frame.GetMethod();
                // Skipping the Error overloads themselves makes Func, FuncClass and Line point at
                // the code that called EX.Error rather than at this helper.
                if (ss.Name.Equals("Error") && ss.ReflectedType == typeof(EX)) continue;

                if (!firstflag)
                {
                    ex.Func = ss.Name;
                    ex.FuncClass = ss.ReflectedType.Name;
                    ex.Line = errorlines;
                    firstflag = true;
                }

                // Entrance is overwritten on every match, so after the loop it holds the outermost
                // listed class; for example, Api calling WechatHandler leaves Entrance as Api.
                if (Entrancelist.Contains(ss.ReflectedType.Name))
                {
                    ex.Entrance = ss.ReflectedType.Name;
                }
                ex.Path.Add(ss.ReflectedType.Name + "." + ss.Name);
            }

            ex.Type = "none";//no exception
            ex.Nickname = nickname;
            ex.Group = group;
            ex.Level = 0;
            ex.ShowErrorInfo = showErrorInfo;

            // Throws instead of returning, so the EX return type is never reached on this path.
            throw ex;
        }


        public static EX Error(Exception ex, string friendlyMessage = null)
        {
            // Details come from the innermost exception; a TargetInvocationException wrapping the
            // real error yields that error's message and stack.
            Exception ex2 = GetException(ex);
            EX result = new EX(friendlyMessage.IfEmpty(ex2.Message));

            result.Code = "1";
            result.Content = ex2.Message;


            #region 获取异常调用位置的堆栈函数
            // Unlike the string overload, no Error frames are skipped here, since this trace
            // belongs to the exception rather than to the current call.
            StackFrame[] stackFrames = new StackTrace(ex2, true).GetFrames();
            bool firstflag = false;

            //遍历整个异常调用堆栈
            for (int i = 0; i < stackFrames.Length; i++)
            {
                StackFrame frame = stackFrames[i];
                int errorlines = frame.GetFileLineNumber();
                if (errorlines == 0) continue;
                MethodBase ss = frame.GetMethod();

                if (!firstflag)
                {
                    result.Func = ss.Name;
                    result.FuncClass = ss.ReflectedType.Name;
                    result.Line = errorlines;
                    firstflag = true;
                }
                result.Path.Add(ss.ReflectedType.Name + "." + ss.Name);
            }
            #endregion

            #region 得到调用入口类名

            List<string> Entrancelist = new List<string> { "Api", "JsonModelHandler", "WechatHandler", "AlipayHandler" };

            // This trace is built from the outer exception without file info, so line numbers are
            // unavailable; the IL offset is used instead to drop frames with no position. The
            // first listed class found wins and the loop stops.
            StackFrame[] stackFrames2 = new StackTrace(ex).GetFrames();
            for (int i = 0; i < stackFrames2.Length; i++)
            {
                MethodBase ss = stackFrames2[i].GetMethod();
                if (ss == null) continue;
                if (ss.ReflectedType == null) continue;
                string classname = ss.ReflectedType.Name;
                if (stackFrames2[i].GetILOffset() == -1) continue;
                if (Entrancelist.Contains(classname))
                {
                    result.Entrance = classname;
                    break;
                }
            }
            #endregion

            result.Type = "none";//no exception
            result.Level = 0;

            return result;
        }


        public static Exception GetException(Exception ex)
        {
            Exception innerException;
            // Follows InnerException to the last link: for A wrapping B wrapping C it returns C,
            // and an exception with no inner one is returned as is. The argument must not be null,
            // since the loop reads its InnerException first.
            for (innerException = ex; innerException.InnerException != null; innerException = innerException.InnerException)
            {
            }
            return innerException;
        }
        #endregion

        /// <summary>
        /// Copies the descriptive fields into a new JObject; Level and ShowErrorInfo are not
        /// written, and Path is copied into a fresh JArray.
        /// </summary>
        public JObject GetJson()
        {
            JObject obj = new JObject();
            obj["Code"] = Code;
            obj["Content"] = Content;
            obj["Func"] = Func;
            obj["Nickname"] = Nickname;
            obj["FuncClass"] = FuncClass;
            obj["Type"] = Type;
            obj["ExName"] = ExName;
            obj["Guess"] = Guess;
            obj["Solution"] = Solution;
            obj["Entrance"] = Entrance;
            // The base Exception.Source is used when it is not null; eSource is only the fallback.
            obj["ESource"] = Source ?? eSource;
            obj["Group"] = Group;
            obj["Line"] = Line;
            obj["Path"] = new JArray(Path);
            obj["EX_ID"] = EX_ID;
            return obj;
        }
    }
}
