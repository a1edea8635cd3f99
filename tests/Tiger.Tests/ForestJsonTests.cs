using System.Collections.Generic;
using g;
using Jalmevik.Forest;
using Xunit;

public class ForestJsonTests
{
    [Fact]
    public void to_sql_writes_listed_columns_present_in_row()
    {
        var row = new xdic("corpid", "01", "name", "O'B", "amount", 1.50m, "ok", true, "memo", null, "organ", "x");
        Assert.Equal("replace into t (CORPID,name,amount,ok,memo) values ('01','O''B',1.50,1,null);",
            ForestJson.to_sql(row, "t", "replace", "CORPID,name,amount,ok,memo,nosuch"));
    }

    [Fact]
    public void to_sql_many_rows_in_one_statement_mariadb_escapes_backslash()
    {
        var rows = new List<xdic> { new xdic("id", 1, "path", @"C:\a", "nd", 7), new xdic("id", 2) };
        Assert.Equal(@"replace into t (id,path) values (1,'C:\\a'),(2,null);",
            ForestJson.to_sql(rows, "t", "insertfs=replace&dbms=mariadb", "", "nd,moditime"));
        Assert.Equal("", ForestJson.to_sql(new List<xdic>(), "t"));
    }

    [Fact]
    public void to_updatesql_leaves_out_missing_columns_and_uses_keys()
    {
        var row = new xdic("id", "Q1", "name", "n", "sex", null);
        Assert.Equal("update t set name='n',sex=null where 1=1 and id='Q1';",
            ForestJson.to_updatesql(row, "t", "id", "name,mobile,sex", "", ";"));
    }

    [Fact]
    public void Clone_is_independent_of_original()
    {
        var js = new xdic("a", 1, "items", new List<xdic> { new xdic("b", 2) });
        var copy = ForestJson.Clone(js);
        ((List<xdic>)copy["items"])[0]["b"] = 3;
        copy.SetItem("a", 9);
        Assert.Equal("2", ((List<xdic>)js["items"])[0].GetItem("b"));
        Assert.Equal("1", js.GetItem("a"));
    }

    [Fact]
    public void gf_add_where_goes_into_outer_where_before_order_by()
    {
        Assert.Equal("select a from t where (x=1 or y=2)  and b=1 order by a;",
            base_function.gf_add_where("select a from t where (x=1 or y=2) order by a;", " and b=1 "));
        Assert.Equal("select (select 1 from u where k=1) from t where 1=1 and b=1 ",
            base_function.gf_add_where("select (select 1 from u where k=1) from t", " and b=1 "));
    }
}
