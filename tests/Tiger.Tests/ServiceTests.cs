/*
 * Starts one Tiger service shared by ServiceTests. It posts to the Token routes and checks each
 * status code and body, then reaches routes through TeroConnection and HttpConnection.
 * ServiceWithoutDatabaseTests starts a separate process with TigerProcess(false) and Start("1").
 * It expects HTTP requests to get a 500 with a database-not-connected message, and the Tero client
 * to throw ServerWarningException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Jalmevik;
using Jalmevik.Forest;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tiger.Tests
{
    public class TigerService : TigerProcess
    {
        /// <summary>
        /// Started in the constructor, so every test in the class finds the service running.
        /// </summary>
        public TigerService() { Start(); }
    }

    public class ServiceTests : IClassFixture<TigerService>
    {
        readonly TigerService tiger;

        public ServiceTests(TigerService t) { tiger = t; }

        [Fact]
        public void Health_routes_answer_over_http()
        {
            // Post returns a tuple: Item1 is the HTTP status and Item2 is the body.
            Assert.StartsWith("<p>corpid:" + tiger.Corpid, tiger.Post("/Server/Token/TestHome").Item2);
            Assert.True(DateTime.TryParse(tiger.Post("/Server/Token/GetServiceStatus").Item2, out _));
            Assert.EndsWith("GMT", tiger.Post("/Server/Token/Hello").Item2);
            Assert.Contains("\"Organ\":\"0001\"", tiger.Post("/Server/Token/RegisterDeviceInfo").Item2);
            Assert.Contains("总店", tiger.Post("/Server/Token/MobileRequest", "parm={}").Item2);
            Assert.Equal("abc", tiger.Post("/admin/fpOpen/pullFpItemBaseInfo").Item2);
            // GetServiceInfo answers 200 with an empty body.
            Assert.Equal(Tuple.Create(200, ""), tiger.Post("/Server/Token/GetServiceInfo"));
            Assert.Equal(Tuple.Create(200, ""), tiger.Post("/Server/Token/OnGetPostRequest", "x=1"));
            // This ApplicationKey is accepted with 200; the next test shows another key refused
            // with 500.
            Assert.Equal(200, tiger.Post("/Server/Token/Authen", "ApplicationKey=YOUR-APPLICATION-KEY").Item1);
        }

        [Fact]
        public void Unknown_routes_and_refused_keys_answer_as_errors()
        {
            // An unknown route gives 404, while a refused key gives 500 with the exception type in
            // the JSON body.
            Assert.Equal(404, tiger.Post("/Server/Token/NoSuchRoute").Item1);
            var r = tiger.Post("/Server/Token/Authen", "ApplicationKey=other");
            Assert.Equal(500, r.Item1);
            Assert.Contains("\"type\":\"Jalmevik.ServerWarningException\"", r.Item2);
        }

        [Fact]
        public void Project_clients_reach_the_routes()
        {
            using (var c = new TeroConnection())
            {
                c.Open("127.0.0.1", tiger.Port);
                Assert.True(DateTime.TryParse(c.GetServiceStatus(), out _));
                // sAuthen (the client's first call) named a company the service serves
                Assert.Matches("^db[0-9]{6}$", c.Database);
                // The client's corpid and Database are set to the fixture's company, so the reads
                // below hit its sys_organ.
                c.corpid = tiger.Corpid;
                c.Database = "db" + tiger.Corpid;
                Assert.Contains("总店", c.MobileRequest(new g.xdic()));
                Assert.Equal("总店", c.GetString("select name from sys_organ where code='0001'"));
                // On the Tero client an unknown route throws instead of returning text.
                Assert.ThrowsAny<Exception>(() => c.PostRequest("NoSuchRoute", c.NewRequestDic()));
                // the token's own commands answer over Tero too
                Assert.Equal("", c.UpdateOrderStatus(new g.xdic { ["billid"] = "T1" }));
                Assert.Equal("", c.PostRequest("OnGetPostRequest", c.NewRequestDic()));
            }
            using (var h = new HttpConnection())
            {
                h.Open("127.0.0.1", tiger.Port);
                Assert.True(DateTime.TryParse(h.GetServiceStatus(), out _));
            }
        }
    }

    public class ServiceWithoutDatabaseTests
    {
        [Fact]
        public void Requests_are_refused_until_the_database_is_connected()
        {
            using (var t = new TigerProcess(false))
            {
                t.Start("1");
                // The process is started, yet even Hello is refused with a 500 because no database
                // is connected.
                var r = t.Post("/Server/Token/Hello");
                Assert.Equal(500, r.Item1);
                Assert.Contains("数据库服务器未连接", r.Item2);
                using (var c = new TeroConnection())
                {
                    c.Open("127.0.0.1", t.Port);
                    // The Tero client surfaces the same refusal as a thrown
                    // ServerWarningException.
                    Assert.Throws<ServerWarningException>(() => c.GetServiceStatus());
                }
            }
        }
    }
}
