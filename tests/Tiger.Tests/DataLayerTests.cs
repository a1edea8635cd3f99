/*
 * Exercises the connection from TestDb directly: queries with ? parameters, typed getters,
 * transactions, stored procedure calls and server bill numbers, all on table t_item and procedure
 * p_items. One TestDb is shared by the whole class, so rows from one test stay visible to the
 * others, and each test works on its own codes.
 */
using System;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    public class DataLayerTests : IClassFixture<TestDb>
    {
        readonly TestDb db;
        public DataLayerTests(TestDb db) { this.db = db; }

        [Fact]
        public void Opens_from_ini_and_queries_and_executes()
        {
            using (var cnn = db.Open())
            {
                Assert.True(cnn.IsConnected);
                cnn.Execute("insert into t_item values('A1','苹果',3,1.50)");
                Assert.Equal("苹果", cnn.GetString("select name from t_item where code=?", "A1"));
                Assert.Equal(3, cnn.GetSQLJSon("select * from t_item")[0].GetInt32("qty"));
                // Rows added by the other tests have price 0, so the sum stays 1.50; adding 0.5
                // gives 2.0, which GetInt64 reads as 2.
                Assert.Equal(2, cnn.GetInt64("select sum(price)+0.5 from t_item"));
                Assert.Equal(1.0, cnn.GetDouble("select count(*) from t_item where code='A1'"));
            }
        }

        [Fact]
        public void Transaction_commits_whole_and_rolls_back_whole()
        {
            using (var cnn = db.Open())
            {
                cnn.ExecuteTransaction("insert into t_item values('T1','a',1,0); insert into t_item values('T2','b',2,0);");
                // The second statement duplicates T2, so the whole batch fails and T1 keeps qty 1.
                Assert.ThrowsAny<Exception>(() => cnn.ExecuteTransaction("update t_item set qty=9 where code='T1'; insert into t_item values('T2','dup',0,0);"));
                Assert.Equal(1, cnn.GetInt32("select qty from t_item where code='T1'"));
            }
        }

        [Fact]
        public void Procedure_returns_rows()
        {
            using (var cnn = db.Open())
            {
                cnn.Execute("insert into t_item values('P1','p',7,0)");
                // The procedure called with a full call statement filters on the LIKE pattern P%.
                var rows = cnn.GetProcJson("call p_items('P%')");
                Assert.Equal("P1", rows[0].GetString("code"));
                // The same procedure called by name with an as_code parameter, with and without an
                // execute prefix, returns the same row.
                Assert.Equal(7, cnn.GetProcJson("p_items", new xdic("as_code", "P1"))[0].GetInt32("qty"));
                Assert.Equal(7, cnn.GetProcJson("execute p_items", new xdic("as_code", "P1"))[0].GetInt32("qty"));
            }
        }

        [Fact]
        public void Bill_numbers_follow_on_and_unknown_code_is_refused()
        {
            using (var cnn = db.Open())
            {
                // The number after the prefix rises by one for each call with the same arguments;
                // a code with no configuration throws.
                Assert.Equal("PO00000001", cnn.GetServerBillid("c1", "PO", "PO"));
                Assert.Equal("PO00000002", cnn.GetServerBillid("c1", "PO", "PO"));
                Assert.Equal("无效的票据属性!", Assert.ThrowsAny<Exception>(() => cnn.GetServerBillid("c1", "XX", "XX")).Message);
            }
        }
    }
}
