/*
 * Tests the master-data lookups against the shared GatewayService: drop-down lists, item searches
 * by barcode, name or provider, item details with cost and price, stock of applying shops, and
 * daily sales asked of the configured server. ListSql is the list query passed as the sql field,
 * and the last test checks the refusals for missing or mismatched fields.
 */
using System;
using g;
using Xunit;

namespace Tiger.Tests
{
    [Collection("Gateway")]
    public class MasterDataTests
    {
        readonly GatewayService tiger;

        public MasterDataTests(GatewayService t) { tiger = t; }

        /// <summary>
        /// The where 1&lt;&gt;1 makes the stock subquery empty, so stock_amou is blank in the name
        /// search; the barcode search with organ 0001 still expects 20.0000.
        /// </summary>
        const string ListSql = "select commodity.code,commodity.name,(select sum(cur_stock.amount) from cur_stock where 1<>1 and cur_stock.code=commodity.code) as stock_amou from commodity";

        [Fact]
        public void Drop_down_lists_are_read()
        {
            using (var c = tiger.Client())
            {
                // Each d_dddw_ entry lists its rows as [code]name.
                var r = (xdic)xjson.to_object(c.GetApplicationBaseinfo(new xdic()));
                Assert.Contains("[01]食品部", xjson.to_string(r["d_dddw_sys_depart"]));
                Assert.Contains("[P01]华联供应", xjson.to_string(r["d_dddw_provider"]));
                Assert.Contains("[0001]总店", xjson.to_string(r["d_dddw_sys_organ"]));
            }
        }

        [Fact]
        public void Items_are_found_by_what_the_till_types()
        {
            using (var c = tiger.Client())
            {
                // Result rows are tab-separated columns ended by a newline: code, name, stock.
                string r = c.GetCommodityList(new xdic("txtInput", "6901234567892", "sql", ListSql, "organ", "0001"));
                Assert.Contains("\"Result\":\"C001\\t奥利奥饼干\\t20.0000\\n\"", r);
                Assert.Contains("\"Result\":\"C001\\t奥利奥饼干\\t\\nC002\\t奥利奥夹心\\t\\n\"", c.GetCommodityList(new xdic("txtInput", "奥利奥", "sql", ListSql, "organ", "", "depart", "")));
                // #P01 and 供应商=P01 both pick items by provider P01 and return a stock_info array
                // with amount and cost.
                r = c.GetCommodityList(new xdic("sql", ListSql, "reqData", new object[] { new xdic("reqBarCode", "#P01", "organ", "0001") }));
                Assert.Contains("\"stock_info\":[{\"code\":\"C001\",\"stock_amou\":20.0000,\"stock_cost\":100.0000}]", r);
                Assert.Contains("\"stock_info\":[{\"code\":\"C001\",", c.GetCommodityList(new xdic("sql", ListSql, "reqData", new object[] { new xdic("reqBarCode", "供应商=P01", "organ", "0001") })));
                r = c.GetCommodityInfo(new xdic("code", "C001", "provider", "P01", "contractid", "HT01", "depart", "01", "organ", "0001"));
                Assert.Contains("\"costprice\":5.2000", r);
                Assert.Contains("\"price\":8.8000", r);
                Assert.Contains("\"stock_amou\":20.0000", r);
                // The window name chooses the lookup, and its answer uses upper-case field names
                // such as NAME.
                r = c.GetPlatformAPIJson(new xdic("window", "w_commodity_card", "txtInput", "C002"), "GetCommodityList");
                Assert.Contains("\"NAME\":\"奥利奥夹心\"", r);
            }
            // GetCommodityExtInfo answers with only the code of the item asked for.
            Assert.Equal("[{\"code\":\"C001\"}]", tiger.Post("/Server/Token/GetCommodityExtInfo", CardService.Form("data", "{\"reqData\":{\"code\":\"C001\"}}")).Item2);
        }

        [Fact]
        public void Stock_of_applying_shops_and_sales_are_summed()
        {
            // moreitem carries the shop codes already quoted. The daily sales worked through: 2
            // sold plus 3 × 6 = 20, shown with eight decimals. Adding O'K changes nothing, because
            // it matches no item and the answer equals that for C001 alone.
            using (var c = tiger.Client())
                Assert.Contains("\"list\":[{\"organ\":\"0001\",\"code\":\"C001\",\"amount\":8.0000}]", c.GetSendapplyInfo(new xdic("code", "C001", "moreitem", "'0001'")));
            // asked of the [ServerConfig] server (here the same Tiger): 2 sold, plus 3 of C005 holding 6 each
            Assert.Equal("[{\"code\":\"C001\",\"sell_amou\":20.00000000}]",
                tiger.Post("/Server/Token/GetSellWasteDay", CardService.Form("parm", "{\"organ\":\"0001\",\"code\":\"'C001'\"}")).Item2);
            // a code holding an apostrophe stays one value of the list
            Assert.Equal("[{\"code\":\"C001\",\"sell_amou\":20.00000000}]",
                tiger.Post("/Server/Token/GetSellWasteDay", CardService.Form("parm", "{\"organ\":\"0001\",\"code\":\"'C001','O'K'\"}")).Item2);
        }

        [Fact]
        public void Lookups_with_missing_or_wrong_fields_are_refused()
        {
            using (var c = tiger.Client())
            {
                Assert.Contains("商品编号为空", c.GetSendapplyInfo(new xdic("code", "")));
                // With provider_ctrl set to YES, C001 asked under P02 and HT09 is refused by an
                // exception rather than an error answer.
                var e = Assert.ThrowsAny<Exception>(() => c.GetCommodityInfo(new xdic("code", "C001", "provider", "P02", "contractid", "HT09", "provider_ctrl", "YES")));
                Assert.Contains("该商品不属于当前供应商", e.Message);
                // A module name alone is refused as wrong parameters, and an empty request as
                // incomplete.
                Assert.Contains("错误的请求参数", Assert.ThrowsAny<Exception>(() => c.GetPlatformAPIJson(new xdic("ModuleName", "正禾超供"))).Message);
                Assert.Contains("请求参数不完整", Assert.ThrowsAny<Exception>(() => c.GetPlatformAPIJson(new xdic())).Message);
            }
        }
    }
}
