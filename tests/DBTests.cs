/*
 * Exercises DBHelper and DBCase against a real table, t_test: parameterised reads in each result
 * shape (JObject lists, typed lists, JArray, DataTable, single string, key-value map),
 * transactions that either commit every statement or roll all back, the shared default instance,
 * and the refusal of blank SQL. The constructor rebuilds an empty table before every test, and the
 * "program" collection gives all these tests the one running program and its statics.
 */
using System;
using System.Collections.Generic;
using DBTool;
using Newtonsoft.Json.Linq;
using PublicTool;
using Xunit;

namespace norreno.Tests
{
    /// <summary>
    /// Sharing the "program" collection makes these tests run one after another, which matters
    /// because they use the same table and the static DBCase.
    /// </summary>
    [Collection("program")]
    public class DBTests
    {
        public class Row
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// A nullable int and an enum check that the typed reader converts column values rather
        /// than needing exact types.
        /// </summary>
        public class TypedRow
        {
            public int? id { get; set; }
            public DayOfWeek day { get; set; }
        }

        /// <summary>
        /// xUnit runs the constructor before each test, so binding, creating the table and deleting
        /// its rows give every test an empty t_test.
        /// </summary>
        public DBTests()
        {
            DBCase.BindGlobalDBCase();
            DBHelper.RunQuery("CREATE TABLE IF NOT EXISTS t_test (id INT PRIMARY KEY, name VARCHAR(20))");
            DBHelper.RunQuery("DELETE FROM t_test");
        }

        [Fact]
        public void ReadsInEveryShapeWithParameters()
        {
            // The insert relies on getParam numbering the scalars @p0 and @p1 and then the array's
            // items @p2 and @p3.
            Assert.True(DBHelper.RunQuery("INSERT INTO t_test VALUES (@p0, @p1), (@p2, @p3)", NH.getParam(1, "a", new object[] { 2, "b" })));

            // A string array alone becomes @p0 and @p1, so the IN list matches ids 1 and 2.
            List<JObject> list = DBHelper.GetList("SELECT * FROM t_test WHERE id IN (@p0, @p1) ORDER BY id", NH.getParam(new string[] { "1", "2" }));
            Assert.Equal(new[] { "a", "b" }, list.ConvertAll(j => (string)j["name"]));
            Assert.Equal("b", DBHelper.GetList<Row>("SELECT * FROM t_test ORDER BY id")[1].name);
            Assert.Equal(2, DBHelper.GetJArray("SELECT * FROM t_test WHERE id IN (@p0, @p1)", NH.getParam(new int[] { 1, 2 })).Count);
            // The column value 3 converts to DayOfWeek.Wednesday by number, and the next check
            // shows the text 'Friday' converting by name.
            TypedRow typed = DBHelper.GetList<TypedRow>("SELECT id, 3 AS day FROM t_test ORDER BY id")[1];
            Assert.Equal(2, typed.id);
            Assert.Equal(DayOfWeek.Wednesday, typed.day);
            Assert.Equal(DayOfWeek.Friday, DBCase.dbCase.GetObj<TypedRow>("SELECT 'Friday' AS day").day);
            Assert.Equal(2, (int)DBHelper.GetJObject("SELECT * FROM t_test WHERE name = @p0", NH.getParam("b"))["id"]);
            Assert.Equal("a", DBHelper.GetStr("SELECT name FROM t_test WHERE id = @p0", NH.getParam(1)));
            // A query with no row gives an empty string, not null.
            Assert.Equal("", DBHelper.GetStr("SELECT name FROM t_test WHERE id = 99"));
            Assert.Equal(2, DBHelper.GetJArray("SELECT * FROM t_test").Count);
            Assert.Equal(2, DBHelper.GetTable("SELECT * FROM t_test", null).Rows.Count);
            // GetKeyValue keys the map by the id column's text, so id 2 is read with the key "2".
            Assert.Equal("b", DBHelper.GetKeyValue("SELECT * FROM t_test", "id", "name")["2"]);
        }

        [Fact]
        public void TransactionCommitsAllOrRollsBackAll()
        {
            Assert.True(DBHelper.TransRunQuery(("INSERT INTO t_test VALUES (@p0, 'x')", NH.getParam(10)), ("INSERT INTO t_test VALUES (@p0, 'y')", NH.getParam(11))));
            Assert.Equal("2", DBHelper.GetStr("SELECT COUNT(*) FROM t_test"));

            // The second statement repeats key 10, so the call throws and the message starts with
            // "[1]", the zero-based index of the failing statement; the count staying at 2 shows
            // the insert of 20 was rolled back.
            var ex = Assert.Throws<EX>(() => DBHelper.TransRunQuery(("INSERT INTO t_test VALUES (20, 'z')", null), ("INSERT INTO t_test VALUES (10, 'dup')", null)));
            Assert.StartsWith("[1]", ex.Message);
            Assert.Equal("2", DBHelper.GetStr("SELECT COUNT(*) FROM t_test"));

            // With CheckEffectRow set, an update touching zero rows counts as a failure and its
            // given text becomes the message.
            var trans = new DcTrans("UPDATE t_test SET name = 'q' WHERE id = 99", null, "没有更新") { CheckEffectRow = true };
            ex = Assert.Throws<EX>(() => DBHelper.TransRunQuery(new List<DcTrans> { new DcTrans("DELETE FROM t_test WHERE id = 10"), trans }));
            Assert.Equal("[1]没有更新", ex.Message);
            // The count is still 2, so the delete of id 10 that ran first was undone with the
            // failing update.
            Assert.Equal("2", DBHelper.GetStr("SELECT COUNT(*) FROM t_test"));
        }

        [Fact]
        public void UnboundDefaultInstanceIsShared()
        {
            // With no factory bound, dbCase must still hand back one shared instance on each read.
            DBCase.DBFunc = null;
            Assert.Same(DBCase.dbCase, DBCase.dbCase);
        }

        [Fact]
        public void EmptySqlIsRefused()
        {
            // A whitespace-only statement is refused with an EX before anything reaches the
            // database.
            var ex = Assert.Throws<EX>(() => DBHelper.RunQuery(" "));
            Assert.Contains("执行的sql语句不能为空", ex.Message);
        }
    }
}
