using Xunit;

namespace Tiger.Tests
{
    /// <summary>
    /// Tests that set process-wide state: TIGER_HTTP_STANDIN, and for a moment a first unpointx CORPID row (the remote card
    /// server takes its company from the first one). They run alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition("n_httpobject stand-in setting", DisableParallelization = true)]
    public class StandInSettingCollection { }

    [Collection("n_httpobject stand-in setting")]
    public class TimerVipTests : IClassFixture<TimerCorp>
    {
        readonly TimerCorp c;
        public TimerVipTests(TimerCorp corp) { c = corp; }

        [Fact]
        public void Vip_traffic_sends_cards_accounts_up_and_brings_member_tables_down()
        {
            using (var up = new TigerProcess())
            {
                up.Run($@"insert into db{up.Corpid}.vip_cards(book_id,card_id,card_face) values('RB1','RI1','R0001')");
                up.Start();
                c.Run($@"use db{c.Corpid};
insert into account_card(book_id,card_id,kd,nature,money,state) values('LB1','LI1','LK1','00',50,1);
replace into system_config(corpid,code,status,message,table_column) values('{c.Corpid}','VIP_SYSTEM',0,'',''),('{c.Corpid}','RemoteCardServer',1,'YES','127.0.0.1:{up.Port}')");
                // the card server answers the first CORPID row; the shared server lists every company, so its own goes first (Dispose removes it)
                up.Run($"insert into unpointx.system_config(corpid,code,status,message) values('0','CORPID',1,'{up.Corpid}')");
                c.Timer("VipInfoTrafficWrapper", c.Cfg);
                Assert.Equal("50.0000", c.Get($"select money from db{up.Corpid}.account_card where kd='LK1'"));
                Assert.Equal("RI1", c.Get("select card_id from vip_cards where card_face='R0001'"));
            }
        }
    }
}
