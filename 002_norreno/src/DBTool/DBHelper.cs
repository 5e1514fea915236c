/*
 * Static facade over DBCase: each method fetches DBCase.dbCase on every call and forwards its
 * arguments unchanged. All calls therefore share whatever instance the bound factory returns, and
 * under the default factory a closed connection is rebuilt before the call runs.
 */
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;

namespace DBTool
{
    public class DBHelper
    {
        public static List<JObject> GetList(string sql, List<DcParam> list = null) => DBCase.dbCase.GetList(sql, list);

        public static List<T> GetList<T>(string sql, List<DcParam> list = null) => DBCase.dbCase.GetList<T>(sql, list);

        public static JObject GetJObject(string sql, List<DcParam> list = null) => DBCase.dbCase.GetJObject(sql, list);

        public static string GetStr(string sql, List<DcParam> list = null) => DBCase.dbCase.GetStr(sql, list);

        public static JArray GetJArray(string sql, List<DcParam> list = null) => DBCase.dbCase.GetJArray(sql, list);

        public static DataTable GetTable(string sql, List<DcParam> sqlParams, CommandType cmdType = CommandType.Text) => DBCase.dbCase.GetTable(sql, sqlParams, cmdType);

        public static DataSet GetDataset(string sql, List<DcParam> sqlParams, CommandType cmdType = CommandType.Text) => DBCase.dbCase.GetDataset(sql, sqlParams, cmdType);

        /// <summary>
        /// Resolving dbCase comes first, so under the default factory this can open a connection
        /// even though it only adds parameters to cmd.
        /// </summary>
        public static void BindParameter(string sql, List<DcParam> sqlParams, IDbCommand cmd) => DBCase.dbCase.BindParameter(sql, sqlParams, cmd);

        public static Dictionary<string, string> GetKeyValue(string sql, string keyname, string valuename, List<DcParam> list = null) 
            => DBCase.dbCase.GetKeyValue(sql, keyname, valuename, list);

        public static bool RunQuery(string sql, List<DcParam> sqlParams = null, CommandType cmdType = CommandType.Text) => DBCase.dbCase.RunQuery(sql, sqlParams, cmdType);

        public static bool TransRunQuery(List<DcTrans> transList) => DBCase.dbCase.TransRunQuery(transList);

        /// <summary>
        /// The tuple form goes to the tuple overload, which turns each pair into a DcTrans without
        /// an error string.
        /// </summary>
        public static bool TransRunQuery(params (string sql, List<DcParam> param)[] list) => DBCase.dbCase.TransRunQuery(list);
    }
}
