/*
 * Runs one Tiger service and uses it to answer for two companies. TwoCompanyService seeds two
 * sell_info rows for Tiger's own company, then starts Tiger. Other is constructed but never
 * started, so its Corpid only names a second company that requests reach through Tiger's port.
 * Client connects first and then sets corpid and Database, so each test picks its company on the
 * client side. The tests check which database each client reaches, SQL reads, service registration
 * and time calls, ServiceInvoke, and the smart-data files written per shop.
 */
using System;
using System.IO;
using System.Linq;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger serving two companies (its own with sell_info rows of shops 0001/0002, and Other).</summary>
    public class TwoCompanyService : IDisposable
    {
        public readonly TigerProcess Other = new TigerProcess(), Tiger = new TigerProcess();

        public TwoCompanyService()
        {
            // The rows go in before Start, so the service sees them from its first request: shop
            // 0001 has C001 with sum_sell 19, and 0002 has C002 with 12.
            Tiger.Run($"insert into db{Tiger.Corpid}.sell_info(organ,depart,code,amount,sum_sell) values('0001','01','C001',2,19),('0002','01','C002',1,12)");
            Tiger.Start();
        }

        /// <summary>
        /// The generic return hands back the concrete connection type, so tests keep that type's
        /// own methods without a cast.
        /// </summary>
        public T Client<T>(T c, string corpid) where T : BaseConnection
        {
            c.Open("127.0.0.1", Tiger.Port);
            c.corpid = corpid;
            c.Database = "db" + corpid;
            return c;
        }

        public void Dispose() { Tiger.Dispose(); Other.Dispose(); }
    }

    public class ClientRouteTests : IClassFixture<TwoCompanyService>
    {
        readonly TwoCompanyService s;
        public ClientRouteTests(TwoCompanyService s) { this.s = s; }

        [Fact]
        public void Both_protocols_reach_the_company_the_client_names()
        {
            using (var t = s.Client(new TeroConnection(), s.Other.Corpid))
            using (var h = s.Client(new HttpConnection(), s.Other.Corpid))
            {
                // Both clients are connected to Tiger's port, yet both report Other's database, so
                // the company comes from the client's fields rather than from the process it
                // reached.
                Assert.Equal("db" + s.Other.Corpid, t.GetString("select database()"));
                Assert.Equal("db" + s.Other.Corpid, h.GetString("select database()"));
            }
        }

        [Fact]
        public void Sql_string_and_table_are_read_from_the_company()
        {
            using (var c = s.Client(new TeroConnection(), s.Tiger.Corpid))
            {
                // The stored 19 is read back as text with four decimals, "19.0000".
                Assert.Equal("19.0000", c.GetSQLString("select sum_sell from sell_info where code='C001'"));
                Assert.Equal(new[] { "C001", "C002" }, c.GetSQLTable("select code from sell_info order by code").Select(r => r.GetString("code")));
            }
        }

        [Fact]
        public void Service_registration_heartbeat_properties_and_database_info()
        {
            using (var c = s.Client(new HttpConnection(), s.Other.Corpid))
            {
                Assert.Equal("127.0.0.1", c.RegisterServiceInfo(new xdic("corpid", s.Other.Corpid, "organ", "0001", "appname", "POS", "port", 7295)));
                // Duration makes the gap absolute, so the server's time may be up to a minute
                // ahead of or behind the local clock.
                Assert.True((DateTime.Parse(c.SendHeartbeat(new xdic("uuid", "u1"))) - DateTime.Now).Duration().TotalMinutes < 1);
                Assert.True((DateTime.Parse(c.GetDateTimeFromServer()) - DateTime.Now).Duration().TotalMinutes < 1);
                Assert.Equal("0001", c.GetServiceProperty("MS"));
                // corpid is cleared while Database still names Other's company; after
                // GetDbConnectionInfo returns 1, corpid holds Other's id again.
                c.corpid = "";
                Assert.Equal(1, c.GetDbConnectionInfo());
                Assert.Equal(s.Other.Corpid, c.corpid);
                Assert.Equal("MariaDB", c.DBMS);
            }
        }

        [Fact]
        public void Service_invoke_calls_the_named_function_with_the_parameter()
        {
            using (var c = s.Client(new TeroConnection(), s.Tiger.Corpid))
            {
                Assert.Equal("[{\"code\":\"C001\"}]", c.ServiceInvoke("GetCommodityExtInfo", new xdic("reqData", new xdic("code", "C001"))));
                // An unknown function name ends in an exception whose message contains that name.
                Assert.Contains("NoSuchFunction", Assert.ThrowsAny<Exception>(() => c.ServiceInvoke("NoSuchFunction")).Message);
            }
        }

        [Fact]
        public void Smart_data_of_a_shop_is_fetched_as_a_file()
        {
            // now starts empty and is filled through ref by GenerateSmartInfo.
            string local = Path.GetTempFileName(), now = "";
            using (var c = s.Client(new TeroConnection(), s.Tiger.Corpid))
            {
                // A start date of 2000-01-01 precedes the seeded rows, so shop 0001's single row
                // C001 is written to local.
                Assert.True(c.GetSmartDataChange("0001", "2000-01-01", local));
                Assert.Equal("C001", (xjson.to_object(File.ReadAllText(local)) as object[]).Cast<xdic>().Single().GetString("code"));
                // The same file is overwritten, now holding only shop 0002's row C002.
                Assert.True(c.GenerateSmartInfo("0002", "2000-01-01", local, ref now));
                Assert.Equal("C002", (xjson.to_object(File.ReadAllText(local)) as object[]).Cast<xdic>().Single().GetString("code"));
                Assert.True(DateTime.Parse(now) > DateTime.Now.AddMinutes(-1));
                // The file is deleted so the next call's result can be told by whether it
                // reappears.
                File.Delete(local);
                // A start date of 2099 still returns true but writes no file.
                Assert.True(c.GenerateSmartInfo("0001", "2099-01-01", local, ref now));
                Assert.False(File.Exists(local));
            }
        }
    }
}
