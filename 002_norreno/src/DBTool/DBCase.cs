/*
 * Wraps one open database connection and turns SQL plus a positional DcParam list into tables,
 * JSON objects, typed objects, strings, dictionaries or affected-row results. The static dbCase
 * property hands out the shared instance: on first use it installs a default factory that reuses
 * one cached DBCase and builds a new one when none exists or its connection is closed. Each query
 * method gets a command from the DBCA provider object, binds parameters through BindParameter,
 * runs it on DBConnection and rethrows failures through EX.Error with the SQL text. The
 * reader-based methods go through FillReader and dispose the reader they get back, and
 * TransRunQuery runs a list of statements in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using norreno;

namespace DBTool
{
    /// <summary>
    /// Each construction opens its own connection, so code that wants to share one connection goes
    /// through dbCase.
    /// </summary>
    internal class DBCase
    {
        /// <summary>
        /// 得到数据库实例委托
        /// </summary>
        /// <returns></returns>
        public delegate DBCase GetDB();
        /// <summary>
        /// 当前调用数据库
        /// </summary>
        public static GetDB DBFunc;
        /// <summary>
        /// 得到当前数据库实例
        /// </summary>
        public static DBCase dbCase
        {
            get
            {
                // DBFunc is public, so a caller that assigns its own factory before first access
                // replaces the default binding; only a null DBFunc triggers it.
                if (DBFunc == null)
                {
                    BindGlobalDBCase();
                }
                // The factory is invoked on every access, so it decides per call whether an
                // instance is reused or rebuilt.
                return DBFunc();
            }
        }
        /// <summary>
        /// 数据库连接对象
        /// </summary>
        public IDbConnection DBConnection { get; set; }
        /// <summary>
        /// 数据库连接动作接口
        /// </summary>
        public IDBCaseAction DBCA { get; private set; }
        /// <summary>
        /// 数据库类型
        /// </summary>
        public string DBTypeName { get; private set; }
        /// <summary>
        /// 默认指定构造函数
        /// </summary>
        /// <exception cref="QXException">创建连接错误</exception> 
        public DBCase()
        {
            try
            {
                // Both settings are read on every construction; DBType selects the provider, and
                // ConnectionString goes both to the provider object and to the connection it
                // creates.
                DBTypeName = PublicTool.NH.GetAppSetting("DBType");
                string connectStr = PublicTool.NH.GetAppSetting("ConnectionString");
                // Any DBType other than Mysql is rejected here, and only Mysql creates DBCA, so
                // the GetConnection call below depends on this check having passed.
                EX.Error(DBTypeName.NotIn("Mysql"), "不支持的数据库类型");
                if (DBTypeName == "Mysql")
                    DBCA = new MysqlDBCaseAction(connectStr);
                DBConnection = DBCA.GetConnection(connectStr);
                // The connection is opened here and stays open for the instance's life; the query
                // methods use DBConnection without opening it.
                DBConnection.Open();
            }
            catch (Exception e)
            {
                // Every failure above, including the type check, is rethrown with the 数据连接初始化异常
                // prefix and the inner message only, so the original exception object is not
                // passed on.
                throw EX.Error("数据连接初始化异常:" + e.Message);
            }
        }
        public static void BindGlobalDBCase()
        {
            if (DBFunc == null)
            {
                DBFunc = () =>
                {
                    // The cached instance is reused until its connection reports Closed; a Broken
                    // or any other state still returns the cached one.
                    if (WinFormDBCase == null || WinFormDBCase.DBConnection.State == ConnectionState.Closed)
                    {
                        WinFormDBCase = new DBCase();
                    }
                    return WinFormDBCase;
                };
            }
        }

        /// <summary>
        /// 静态Winform应用的数据库实例
        /// </summary>
        static DBCase WinFormDBCase;
        /// <summary>
        /// 每个线程应用独立的数据库实例
        /// </summary>
        static Dictionary<string, DBCase> ThreadDBCase = new Dictionary<string, DBCase>();

        /// <summary>
        /// 执行一组SQL返回DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <param name="cmdType"></param>
        /// <returns></returns>
        public DataTable GetTable(string sql, List<DcParam> sqlParams, CommandType cmdType = CommandType.Text)
        {
            var ds = GetDataset(sql, sqlParams, cmdType);
            // A statement that yields no result set, such as an UPDATE, leaves the DataSet with no
            // tables, so callers get an empty DataTable instead of an index error.
            if (ds.Tables.Count == 0) return new DataTable();
            return ds.Tables[0];
        }
        /// <summary>
        /// 执行一组SQL返回data集DataSet
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <param name="cmdType"></param>
        /// <returns></returns>
        public DataSet GetDataset(string sql, List<DcParam> sqlParams, CommandType cmdType = CommandType.Text)
        {
            // The start time is taken before the try so the finally block can pass the elapsed
            // time to CalCostTime on both success and failure.
            var SqlStartTime = DateTime.Now;
            try
            {
                var ds = new DataSet();
                using (var cmd = DBCA.GetCommand())
                {
                    //执行超时时间为1000秒，报表计算耗时较长
                    cmd.CommandTimeout = 1000;
                    cmd.CommandText = sql;
                    cmd.Connection = DBConnection;
                    cmd.CommandType = cmdType;
                    // The command is new, so its parameter collection starts empty before
                    // BindParameter adds to it.
                    BindParameter(sql, sqlParams, cmd);
                    var da = DBCA.GetDataAdapter();
                    da.SelectCommand = cmd;
                    // Fill adds one DataTable per result set the command returns, in order.
                    da.Fill(ds);
                }
                return ds;
            }
            catch (Exception er)
            {
                // Errors are rethrown with the full SQL text and the provider message; the finally
                // block still runs afterwards.
                throw EX.Error("SQL执行异常:" + sql + "(" + er.Message + ")");
            }
            finally
            {
                CalCostTime(SqlStartTime, DateTime.Now);
            }
        }
        /// <summary>
        /// 计算花费时间
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public static void CalCostTime(DateTime start, DateTime end)
        {
        }
        /// <summary>
        /// 绑定参数
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <param name="cmd"></param>
        public void BindParameter(string sql, List<DcParam> sqlParams, IDbCommand cmd)
        {
            // A null list binds nothing, and an empty list also binds nothing because the loop
            // below runs zero times.
            if (sqlParams != null)
            {
                if (DBTypeName.IsIn("Oracle", "POLAR"))
                {
                    if (!sql.IndexOf("?").Equals(-1))
                    {
                        string[] segment = sql.Split('?');
                        StringBuilder sb = new StringBuilder(segment[0]);
                        for (int i = 0; i < segment.Length - 1; i++)
                        {
                            sb.Append(string.Format(":p{0}{1}", i, segment[i + 1]));
                        }
                        sql = sb.ToString();
                    }
                }
                // Names follow list position only: the first DcParam becomes p0, the second p1,
                // and only each item's Value is passed to the provider.
                for (int i = 0; i < sqlParams.Count; i++)
                {
                    IDataParameter parm = DBCA.CreateParameter(string.Format("p{0}", i), sqlParams[i].Value);
                    cmd.Parameters.Add(parm);
                }
            }
        }
        /// <summary>
        /// 执行一组SQL返回结果集
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <returns></returns>
        public IDataReader FillReader(string sql, List<DcParam> sqlParams = null, int TimeOut = 0)
        {
            try
            {
                using (var cmd = DBCA.GetCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = DBConnection;
                    // A TimeOut of zero or less leaves the provider's default command timeout in
                    // place, unlike GetDataset, which always sets 1000 seconds.
                    if (TimeOut > 0)
                    {
                        cmd.CommandTimeout = TimeOut;
                    }
                    BindParameter(sql, sqlParams, cmd);
                    // The reader is returned open and occupies the shared connection until the
                    // caller disposes it; every reader method in this class does so with using.
                    var reader = cmd.ExecuteReader();
                    return reader;
                }
            }
            catch (Exception e)
            {
                throw EX.Error("SQL执行异常:" + sql + "(" + e.Message + ")");
            }
        }
        /// <summary>
        /// 取得JArray
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <returns></returns>
        public JArray GetJArray(string sql, List<DcParam> sqlParams = null)
        {
            // Every row becomes one JObject keyed by column name; if a column name repeats, the
            // value of the last column with that name is kept.
            using (var reader = FillReader(sql, sqlParams))
            {
                JArray arr = new JArray();
                while (reader.Read())
                {
                    JObject jo = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        jo[reader.GetName(i)] = new JValue(reader.GetValue(i));
                    }
                    arr.Add(jo);
                }
                return arr;
            }
        }
        /// <summary>
        /// 得到对象列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public List<T> GetList<T>(string sql, List<DcParam> list = null)
        {
            var thisType = typeof(T);
            using (var reader = FillReader(sql, list))
            {
                List<T> retList = new List<T>();
                while (reader.Read())
                {
                    // T needs a public parameterless constructor, because Activator creates a
                    // fresh object for every row.
                    T obj = Activator.CreateInstance<T>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Columns are matched to public properties by exact, case-sensitive name,
                        // and columns with no matching property are skipped.
                        PropertyInfo pi = thisType.GetProperty(reader.GetName(i));
                        if (pi != null)
                        {
                            // A DBNull value leaves the property at whatever the constructor set.
                            if (!(reader[i] is DBNull))
                            {
                                // Nullable properties are converted to their underlying type, so a
                                // decimal column read into an int? property goes through
                                // Convert.ChangeType to int. Enums are parsed from the value's
                                // text, so both a stored 2 and a stored member name work.
                                // Conversion failures here are not wrapped by EX.Error.
                                Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                                pi.SetValue(obj, t.IsEnum ? Enum.Parse(t, reader[i].ToString()) : Convert.ChangeType(reader[i], t), null);
                            }
                        }
                    }
                    retList.Add(obj);
                }
                return retList;
            }
        }
        /// <summary>
        /// 得到对象列表
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public List<JObject> GetList(string sql, List<DcParam> list = null)
        {
            // Each row is built as in GetJArray, and the rows are returned as a List instead of a
            // JArray.
            using (var reader = FillReader(sql, list))
            {
                List<JObject> retList = new List<JObject>();
                while (reader.Read())
                {
                    JObject jo = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        jo[reader.GetName(i)] = new JValue(reader.GetValue(i));
                    }
                    retList.Add(jo);
                }
                return retList;
            }
        }
        /// <summary>
        /// 取得一维数组
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="listParam"></param>
        /// <returns></returns>
        public List<string> GetOneDimArray(string sql, List<DcParam> listParam = null)
        {
            using (var reader = FillReader(sql, listParam))
            {
                List<string> arr = new List<string>();
                while (reader.Read())
                {
                    // Only the first column of each row is kept, converted through NH.str with a
                    // null second argument.
                    arr.Add(PublicTool.NH.str(reader[0], null));
                }
                return arr;
            }
        }
        /// <summary>
        /// 取得二维数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="listParam"></param>
        /// <returns></returns>
        public List<string[]> GetTwoDimArray(string sql, List<DcParam> listParam = null)
        {
            using (var reader = FillReader(sql, listParam))
            {
                List<string[]> list = new List<string[]>();
                while (reader.Read())
                {
                    // Each row gives an array as wide as the result's column count, in column
                    // order.
                    string[] line = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        line[i] = PublicTool.NH.str(reader[i], null);
                    }
                    list.Add(line);
                }
                return list;
            }
        }
        /// <summary>
        /// 指定SQL是否存在记录
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="listParam"></param>
        /// <returns></returns>
        public bool HasRecord(string sql, List<DcParam> listParam = null)
        {
            using (var reader = FillReader(sql, listParam))
            {
                // Returns true as soon as one row exists; the remaining rows are never read.
                return reader.Read();
            }
        }
        /// <summary>
        /// 取得JObject
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public JObject GetJObject(string sql, List<DcParam> list = null)
        {
            using (var reader = FillReader(sql, list))
            {
                // Stays null when the query returns no rows; only the first row is turned into an
                // object.
                JObject jo = null;
                if (reader.Read())
                {
                    jo = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        jo[reader.GetName(i)] = new JValue(reader[i]);
                    }
                }
                return jo;
            }
        }
        /// <summary>
        /// 执行sql语句取得查询结果的第一列的第一行，多余行数忽略.没有记录时，返回空
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public string GetStr(string sql, List<DcParam> list = null)
        {
            using (var reader = FillReader(sql, list))
            {
                if (reader.Read())
                {
                    // A DBNull first column gives an empty string through DBNull.ToString, and no
                    // row also gives an empty string, so callers cannot tell the two cases apart.
                    return reader[0]?.ToString().IfEmpty("");
                }
                return "";
            }
        }
        /// <summary>
        /// 执行sql语句取得查询 结果 的 第一行记录 并映射为对象
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public T GetObj<T>(string sql, List<DcParam> list = null)
        {
            // The object is created before the query runs and is discarded when no row comes back.
            T obj = Activator.CreateInstance<T>();
            using (var reader = FillReader(sql, list))
            {
                var thisType = typeof(T);
                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo pi = thisType.GetProperty(reader.GetName(i));
                        if (pi != null)
                        {
                            if (!(reader[i] is DBNull))
                            {
                                Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                                pi.SetValue(obj, t.IsEnum ? Enum.Parse(t, reader[i].ToString()) : Convert.ChangeType(reader[i], t), null);
                            }
                        }
                    }
                    return obj;
                }
                // No row gives default(T), which for reference types is null rather than an empty
                // object.
                return default(T);
            }
        }
        /// <summary>
        ///  执行sql语句取得查询结果 并 映射为 结果以KV形式的对象
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="keyname"></param>
        /// <param name="valuename"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetKeyValue(string sql, string keyname, string valuename, List<DcParam> list = null)
        {
            using (var reader = FillReader(sql, list))
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                while (reader.Read())
                {
                    // Rows whose key column is DBNull are skipped. A repeated key is overwritten,
                    // so the last row wins, and a DBNull value becomes an empty string through
                    // Convert.ToString.
                    if (!(reader[keyname] is DBNull))
                    {
                        dict[reader[keyname].ToString()] = Convert.ToString(reader[valuename]);
                    }
                }
                return dict;
            }
        }
        /// <summary>
        ///  执行sql语句取得查询结果 并 映射为 结果以KV形式的对象
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="keyname"></param>
        /// <param name="list"></param>
        /// <param name="checkSigle">是否生成后检测Key的唯一性</param>
        /// <returns></returns>
        public Dictionary<string, JObject> GetKeyRow(string sql, string keyname, List<DcParam> list = null, bool checkSigle = true)
        {
            using (var reader = FillReader(sql, list))
            {
                Dictionary<string, JObject> dict = new Dictionary<string, JObject>();
                while (reader.Read())
                {
                    if (!(reader[keyname] is DBNull))
                    {
                        JObject jo = new JObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            jo[reader.GetName(i)] = new JValue(reader[i]);
                        }

                        // For a repeated key the first row stays in the dictionary. checkSigle
                        // decides whether EX.Error raises the 已存在 error, and when it is false the
                        // later row is dropped without notice.
                        if (dict.ContainsKey(reader[keyname].ToString()))
                        {
                            EX.Error(checkSigle, $"键[{reader[keyname]?.ToString()}]已存在！");
                        }
                        else
                        {
                            dict.Add(reader[keyname].ToString(), jo);
                        }
                    }
                }
                return dict;
            }
        }
        /// <summary>
        /// 执行sql语句取得查询结果并分组
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="keyname">分组列</param>
        /// <param name="sql"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public Dictionary<string, JArray> GetKeyGroup(string keyname, string sql, List<DcParam> list = null)
        {
            // keyname comes before sql here, unlike in the other keyed lookups.
            Dictionary<string, JArray> dict = new Dictionary<string, JArray>();
            using (var reader = FillReader(sql, list))
            {
                List<string> keys = new List<string>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    keys.Add(reader.GetName(i));
                }
                // Column names are available before the first Read, so a missing key column is
                // reported even when the result is empty.
                EX.Error(!keys.Contains(keyname), "当前分组查询的键字段不存在");
                while (reader.Read())
                {
                    if (!(reader[keyname] is DBNull))
                    {
                        string key = reader[keyname].ToString();
                        // Groups appear in the order their first row is read, and rows keep reader
                        // order within each group.
                        if (!dict.ContainsKey(key))
                        {
                            dict[key] = new JArray();
                        }
                        JObject jo = new JObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            jo[reader.GetName(i)] = new JValue(reader[i]);
                        }
                        dict[key].Add(jo);
                    }
                }
            }
            return dict;
        }
        /// <summary>
        /// 执行单条sql语句，返回操作级别
        /// </summary>
        /// <exception cref="QXException">sql语句执行错误</exception>
        /// <param name="sql"></param>
        /// <param name="sqlParams"></param>
        /// <param name="cmdType"></param>
        /// <returns></returns>
        public bool RunQuery(string sql, List<DcParam> sqlParams = null, CommandType cmdType = CommandType.Text)
        {
            var SqlStartTime = DateTime.Now;
            try
            {
                // The empty-SQL check runs inside the try, so it too is rethrown with the SQL执行异常
                // prefix.
                EX.Error(sql.IsEmpty(), "执行的sql语句不能为空", "EmptySqlString");
                using (var cmd = DBCA.GetCommand())
                {
                    var conn = DBConnection;
                    cmd.Connection = conn;
                    cmd.CommandType = cmdType;
                    cmd.CommandText = sql;
                    BindParameter(sql, sqlParams, cmd);
                    // Returns true only when at least one row is affected; zero affected rows
                    // returns false rather than raising.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception er)
            {
                throw EX.Error("SQL执行异常:" + sql + "(" + er.Message + ")");
            }
            finally
            {
                CalCostTime(SqlStartTime, DateTime.Now);
            }
        }

        /// <summary>
        /// Each tuple becomes a DcTrans with no error string and CheckEffectRow left false, so
        /// statements that affect zero rows pass.
        /// </summary>
        public bool TransRunQuery(params (string sql, List<DcParam> param)[] list)
        {
            return TransRunQuery(list.Select(p => new DcTrans(p.sql, p.param)).ToList());
        }

        /// <summary>
        /// 执行一组事务
        /// </summary>
        /// <exception cref="QXException">SQL语句执行异常，或者数据更新INSERT AFFECT为0</exception>
        /// <param name="transList"></param>
        /// <returns></returns>
        public bool TransRunQuery(List<DcTrans> transList)
        {
            // All statements share this transaction and the instance's single connection.
            using (var trans = DBConnection.BeginTransaction())
            {
                string CurrentErrorString = "";
                string CurrentSQL = "";
                DateTime dt1 = DateTime.Now;
                // i records the statement being run and prefixes every error; a failure before the
                // loop starts, for example in GetCommand, reports [-1].
                int i = -1;
                try
                {
                    using (var cmd = DBCA.GetCommand())
                    {
                        cmd.Connection = DBConnection;
                        cmd.Transaction = trans;
                        cmd.CommandType = CommandType.Text;
                        for (i = 0; i < transList.Count; i++)
                        {
                            var Item = transList[i];
                            // One command is reused for every statement, so the previous
                            // statement's parameters must be cleared before the next is bound.
                            cmd.Parameters.Clear();
                            cmd.CommandText = Item.Sql;
                            BindParameter(Item.Sql, Item.SqlParams, cmd);
                            // The item's error text is recorded before execution, so a failure of
                            // this statement reports this item's message.
                            CurrentErrorString = Item.ErrorString;
                            CurrentSQL = Item.Sql;
                            var affect = cmd.ExecuteNonQuery();
                            // With CheckEffectRow set, zero affected rows aborts the whole
                            // transaction; without it, an UPDATE that matches nothing counts as
                            // success.
                            if (Item.CheckEffectRow)
                            {
                                //update/delete 无数据更新时也要抛出错误
                                if (affect == 0)
                                    throw EX.Error(string.Format("[{0}]", i) + CurrentErrorString.IfEmpty("数据更新未生效,请刷新数据后重试"));
                            }
                        }
                        // Commit happens only after every statement has run; an empty list commits
                        // nothing and returns true.
                        trans.Commit();
                        return true;
                    }
                }
                catch (Exception er)
                {
                    // Rollback is attempted only while the transaction's connection is still open.
                    if (trans.Connection != null && trans.Connection.State == System.Data.ConnectionState.Open)
                    {
                        trans.Rollback();
                    }
                    // Errors thrown inside the loop are wrapped again, so a zero-row failure at
                    // statement 2 with no ErrorString reports [2] followed by 数据事务执行失败: and the
                    // inner error's message.
                    throw EX.Error(string.Format("[{0}]", i) + CurrentErrorString.IfEmpty("数据事务执行失败:" + er.Message));
                }
                finally
                {
                    // The elapsed time is passed to CalCostTime whether the transaction committed
                    // or not.
                    CalCostTime(dt1, DateTime.Now);
                }
            }
        }
    }
}
