/*
 * One statement of a batch for DBCase.TransRunQuery: SQL text, positional parameters, an optional
 * error message and a flag that fails the batch on zero affected rows.
 */
using System.Collections.Generic;

namespace DBTool
{
    public class DcTrans
    {
        /// <summary>
        /// sql语句
        /// </summary>
        public string Sql { get; set; }
        /// <summary>
        /// sql参数
        /// </summary>
        public List<DcParam> SqlParams { get; set; }
        /// <summary>
        /// 错误提示
        /// </summary>
        public string ErrorString { get; set; }
        /// <summary>
        /// 是否检测更新行数
        /// </summary>
        public bool CheckEffectRow { get; set; }

        /// <summary>
        /// CheckEffectRow is not set here and stays false until assigned.
        /// </summary>
        public DcTrans(string sql, List<DcParam> sqlParams = null, string errorString = null)
        {
            this.Sql = sql;
            this.SqlParams = sqlParams;
            this.ErrorString = errorString;
        }
    }
}
