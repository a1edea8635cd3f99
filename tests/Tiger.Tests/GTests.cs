using System;
using System.Security.Cryptography;
using System.Text;
using g;
using Xunit;

public class GTests
{
    [Fact]
    public void xdic_missing_key_is_null_and_keys_ignore_case()
    {
        var row = new xdic("appid", "A1", "memo", DBNull.Value, "price", "12.50", "qty", 2.9d);
        Assert.Null(row["nothere"]);
        Assert.Equal("A1", row["AppID"]);
        Assert.Equal("A1", row.GetString("APPID"));
        Assert.Equal("", row.GetString("memo"));
        Assert.Equal("", row.GetString("nothere"));
        Assert.Equal(12.5m, row.GetDecimal("price"));
        Assert.Equal(2, row.GetInt32("qty"));
        Assert.Equal(0m, row.GetDecimal("nothere"));
    }

    [Fact]
    public void xdic_dotted_path_reads_nested_value()
    {
        var js = xjson.to_object("{\"data\":{\"expires_in\":7200,\"ok\":true}}") as xdic;
        Assert.Equal("7200", js.GetString("data.expires_in"));
        Assert.Equal("true", js.GetString("data.ok"));
        Assert.Null(js.query("data.none.x"));
    }

    [Fact]
    public void to_object_gives_xdic_object_array_long_decimal()
    {
        var js = xjson.to_object("{\"a\":[1,{\"b\":\"2024-01-02 03:04:05\"}],\"n\":1.50,\"z\":null}") as xdic;
        var arr = js["a"] as object[];
        Assert.Equal(1L, arr[0]);
        Assert.Equal("2024-01-02 03:04:05", (arr[1] as xdic)["b"]);
        Assert.Equal(1.50m, js["n"]);
        Assert.True(js.ContainsKey("z"));
        Assert.Null(xjson.to_object(""));
        Assert.ThrowsAny<Exception>(() => xjson.to_object("not json"));
    }

    [Fact]
    public void to_string_is_compact_and_round_trips()
    {
        var js = new xdic("名称", "a\"b\n", "n", 1.5m, "t", new DateTime(2024, 1, 2, 3, 4, 5), "x", DBNull.Value, "l", new object[] { 1, true });
        string text = js.to_string();
        Assert.Equal("{\"名称\":\"a\\\"b\\n\",\"n\":1.5,\"t\":\"2024-01-02 03:04:05\",\"x\":null,\"l\":[1,true]}", text);
        Assert.Equal(text, xjson.to_object(text).to_string());
    }

    [Fact]
    public void jwt_hs256_checks_signature()
    {
        Func<string, string> b64 = s => xapi.base64url_encode(Encoding.UTF8.GetBytes(s));
        string body = b64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + b64("{\"provider\":\"p1\",\"exp\":1}");
        string sign = xapi.base64url_encode(new HMACSHA256(Encoding.UTF8.GetBytes("s3")).ComputeHash(Encoding.ASCII.GetBytes(body)));
        Assert.Equal("p1", xjwt.decode(body + "." + sign, "s3").GetString("provider"));
        Assert.Null(xjwt.decode(body + "." + sign, "other"));
        Assert.Equal("p1", xjwt.decode(body + ".x").GetString("provider"));
    }
}
