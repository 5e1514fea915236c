/*
 * Supplies MySQL connection, command, adapter and parameter objects to DBCase through
 * IDBCaseAction, and each call returns a new object. The constructor only validates the connection
 * string and keeps its database name in Uid.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using norreno;

namespace DBTool
{
    /// <summary>
    /// MYSQL数据库操作
    /// </summary>
    public class MysqlDBCaseAction : IDBCaseAction
    {
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string Uid { get; private set; }

        public MysqlDBCaseAction(string connectString)
        {
            // Finds the segment whose trimmed, lowercased text starts with database=; for
            // Server=h;Database=shop;Uid=u this picks Database=shop and Uid becomes shop. A
            // missing segment or an empty value is reported through EX.Error.
            string str = connectString.Split(';').FirstOrDefault(p => p.ToLower().Trim().StartsWith("database="));
            EX.Error(string.IsNullOrEmpty(str), "MYSQL连接中没有Database属性！请检查数据库连接");
            Uid = str.Split('=')[1].Trim();
            EX.Error(string.IsNullOrEmpty(Uid), "MYSQL连接中Database属性值不能为空！请检查数据库连接");
        }
        /// <summary>
        /// 得到连接对象
        /// </summary>
        /// <returns></returns>
        public IDbConnection GetConnection(string connectString)
        {
            return new MySqlConnection(connectString);
        }
        /// <summary>
        /// 得到命令对象
        /// </summary>
        /// <returns></returns>
        public IDbCommand GetCommand()
        {
            return new MySqlCommand();
        }
        /// <summary>
        /// 得到数据操作对象
        /// </summary>
        /// <returns></returns>
        public IDbDataAdapter GetDataAdapter()
        {
            return new MySqlDataAdapter();
        }
        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public IDataParameter CreateParameter(string name, object value)
        {
            // The name arrives from DBCase.BindParameter as p0, p1 and so on, with no prefix
            // character.
            return new MySqlParameter(name, value);
        }
    }
}
