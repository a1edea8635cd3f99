-- The per-company schema of Tiger: one database db<corpid> per company (corpid = six digits).
-- Written for any database name: load it with `mariadb db123456 < db/corp.sql` (db/load does that).
--
-- What is here and why:
--   * every table, column and stored procedure that the SQL in Tiger/src
--     reads or writes in a company database (the comment above each table names call sites);
--   * columns typed by how the code uses them: codes/ids/text varchar, money and quantities
--     decimal(18,4), dates datetime, counters int; "kd" is the string row key the code generates,
--     "nd" the auto-numbered row id the code reads back (max(nd), "where nd>", excluded from inserts);
--   * keys only where the code relies on them ("replace into", update by key, not-exists checks);
--   * defaults only where the code inserts a row without a column and then reads that column
--     (moditime, bill_lock.recdate, vip_orders.busdate/status);
--   * catalogue views sysobjects/syscolumns/sysdatabases that the data layer queries, and the
--     stored procedures the code calls (no file of the source defines them; see the comments there).
-- The code opens every session with SET @@session.collation_connection='gbk_chinese_ci', so the
-- database uses gbk / gbk_chinese_ci too (Chinese text compares and sorts by pinyin, as the
-- product expects).
SET NAMES utf8mb4;
ALTER DATABASE CHARACTER SET gbk COLLATE gbk_chinese_ci;

-- ShopExchange_prinelix.cs:381
CREATE TABLE IF NOT EXISTS `accdate` (
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- Action.CardMoneyAndCommodityInfo.cs:621, ShopExchange_prinelix.MauiReports.cs:104, n_wms_hhsj.cs:606
CREATE TABLE IF NOT EXISTS `account` (
  `corpid` varchar(50),
  `code` varchar(50),
  `amount` decimal(18,4),
  `billid` varchar(50),
  `busdate` datetime,
  `depart` varchar(50),
  `organ` varchar(50),
  `resume` varchar(50)
);

-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:280, n_onlinepay_prinelix.WeixinVipRegistration.cs:312, n_onlinepay_prinelix.PaymentProcess.cs:248
CREATE TABLE IF NOT EXISTS `account_card` (
  `acceptid` varchar(50),
  `balance` decimal(18,4),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `cs` varchar(50),
  `depart` varchar(50),
  `kd` varchar(100),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `money` decimal(18,4),
  `nature` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `remark` varchar(500),
  `resume` varchar(50),
  `state` varchar(50),
  `statu` varchar(50),
  `sum_sell` decimal(18,4),
  UNIQUE KEY (kd)
);

-- n_onlinepay_prinelix.PaymentProcess.cs:342
CREATE TABLE IF NOT EXISTS `account_card_bak` (
  `acceptid` varchar(50),
  `balance` decimal(18,4),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `cs` varchar(50),
  `depart` varchar(50),
  `kd` varchar(100),
  `money` decimal(18,4),
  `nature` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `statu` varchar(50),
  `sum_sell` decimal(18,4)
);

-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:243, n_onlinepay_prinelix.PaymentProcess.cs:457, n_onlinepay_prinelix.CouponsAndVipChanges.cs:62
CREATE TABLE IF NOT EXISTS `account_coup` (
  `acceptid` varchar(50),
  `authcode` varchar(200),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_num` varchar(50),
  `card_type` varchar(50),
  `depart` varchar(50),
  `enddate` datetime,
  `kd` varchar(100),
  `money` decimal(18,4),
  `nature` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `remark` varchar(500),
  `resume` varchar(50),
  `startdate` datetime,
  `state` varchar(50),
  `statu` varchar(50),
  `sum_sell` decimal(18,4)
);

-- n_eShop_yzt.cs:815, n_eShop.cs:780, n_onlinepay_prinelix.CouponsAndVipChanges.cs:394
CREATE TABLE IF NOT EXISTS `account_integral` (
  `code` varchar(50),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `depart` varchar(50),
  `integral` decimal(18,4),
  `kd` varchar(100),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `orderid` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `sum_price` decimal(18,4),
  UNIQUE KEY (nd),
  UNIQUE KEY (kd)
);

-- Service.FeesAndUploads.cs:226
CREATE TABLE IF NOT EXISTS `account_prov` (
  `corpid` varchar(50),
  `accountdate` datetime,
  `balance` decimal(18,4),
  `bill_type` varchar(50),
  `contractid` varchar(50),
  `kd` varchar(100),
  `occur_sum` decimal(18,4),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `paydate` datetime,
  `provider` varchar(50),
  `reced_sum` decimal(18,4),
  `remark` varchar(500),
  `resu` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `sum_cost` decimal(18,4),
  `sum_paid` decimal(18,4),
  `sum_price` decimal(18,4),
  `voucher` varchar(50),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  UNIQUE KEY (nd)
);

-- n_onlinepay_prinelix.WeixinVipRegistration.cs:353, n_onlinepay_prinelix.VipTrafficAndCustomers.cs:757, n_onlinepay_prinelix.PaymentProcess.cs:399
CREATE TABLE IF NOT EXISTS `account_wkq` (
  `acceptid` varchar(50),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_num` varchar(50),
  `card_type` varchar(50),
  `depart` varchar(50),
  `kd` varchar(100),
  `money` decimal(18,4),
  `nature` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  UNIQUE KEY (kd)
);

-- ShopExchange_prinelix.UpdataToServer.cs:477
CREATE TABLE IF NOT EXISTS `adjust_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `costprice` decimal(18,4),
  `kd` varchar(100),
  `memp_new` decimal(18,4),
  `memprice` decimal(18,4),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `price` decimal(18,4),
  `price_new` decimal(18,4),
  `tick` int,
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.UpdataToServer.cs:512, n_eShop.zgcode.cs:70, ShopExchange_prinelix.ServerBills.cs:303
CREATE TABLE IF NOT EXISTS `adjust_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `enddate` datetime,
  `endtime` varchar(20),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moreitem` varchar(50),
  `operator` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `startdate` datetime,
  `starttime` varchar(20),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- Service.AutoProcess.cs:339
CREATE TABLE IF NOT EXISTS `adjust_susp` (
  `corpid` varchar(50),
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `kd` varchar(100),
  `state` varchar(50),
  `susp_proc` varchar(50),
  `type` varchar(50),
  `verifier` varchar(50)
);

-- ShopExchange_prinelix.ServerBills.cs:239
CREATE TABLE IF NOT EXISTS `balance_fath` (
  `id` varchar(50),
  `busdate` datetime,
  `enddate` datetime,
  `organ_code` varchar(50),
  `provider` varchar(50),
  `sell_cost` decimal(18,4),
  `startdate` datetime,
  `sum_bala` decimal(18,4),
  `sum_fee` decimal(18,4),
  `ver_date` datetime,
  `verifier` varchar(50),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `sell_price` decimal(18,4),
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.UpdataToServer.cs:452
CREATE TABLE IF NOT EXISTS `bar_print` (
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `bar_type` varchar(50),
  `barcode` varchar(50),
  `contractid` varchar(50),
  `organ` varchar(50),
  `price` decimal(18,4),
  `provider` varchar(50),
  `recdate` datetime,
  `statu` varchar(50),
  `workstation` varchar(200)
);

-- ShopExchange_prinelix.PlatformApi.cs:177
CREATE TABLE IF NOT EXISTS `batch_client` (
  `code` varchar(50),
  `grade` varchar(50)
);

-- SQLDbConnection.ExecuteAndBillIds.cs:585
CREATE TABLE IF NOT EXISTS `bill_lock` (
  `bill_code` varchar(50),
  `bill_len` int,
  `bill_title` varchar(50),
  `recdate` datetime DEFAULT CURRENT_TIMESTAMP
);

-- n_wms_hhsj.cs:452
CREATE TABLE IF NOT EXISTS `bill_treasurer` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `state` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- ShopExchange_prinelix.ApplyAndProviderBills.cs:366, n_wms_hhsj.cs:687, ShopExchange_prinelix.ServerBills.cs:157
CREATE TABLE IF NOT EXISTS `billdata_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `acceptid` varchar(50),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `batch_price` decimal(18,4),
  `client_price` decimal(18,4),
  `conversion` decimal(18,4),
  `costprice` decimal(18,4),
  `kd` varchar(100),
  `makedate` datetime,
  `memprice` decimal(18,4),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `price` decimal(18,4),
  `remark` varchar(500),
  `spec_costprice` decimal(18,4),
  `tick` int,
  `validate` datetime,
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.ServerBills.cs:157, n_wms_hhsj.cs:519, ShopExchange_prinelix.ApplyAndProviderBills.cs:100
CREATE TABLE IF NOT EXISTS `billdata_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `acc` varchar(50),
  `acctype` varchar(50),
  `appid` varchar(200),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `busdate` datetime,
  `client` varchar(50),
  `contractid` varchar(50),
  `export` varchar(50),
  `hea_date` datetime,
  `head_tre` varchar(50),
  `import` varchar(50),
  `jyfs` varchar(50),
  `lrc` varchar(50),
  `manager` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moreorgan` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `provider` varchar(50),
  `recdate` datetime,
  `receiver` varchar(50),
  `remark` varchar(500),
  `sell_day` datetime,
  `sender` varchar(50),
  `sort` varchar(50),
  `sourceid` varchar(50),
  `targetid` varchar(50),
  `tre_date` datetime,
  `treasurer` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- ShopExchange_prinelix.MauiReports.cs:500
CREATE TABLE IF NOT EXISTS `billdata_info` (
  `corpid` varchar(50),
  `id` varchar(50),
  `amount` decimal(18,4),
  `bill_type` varchar(50),
  `busdate` datetime,
  `contractid` varchar(50),
  `manager` varchar(50),
  `operator` varchar(50),
  `organ_code` varchar(50),
  `provider` varchar(50),
  `recdate` datetime,
  `reced_price` decimal(18,4),
  `remark` varchar(500),
  `sum_cost` decimal(18,4),
  `sum_price` decimal(18,4),
  `treasurer` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- Action.CardMoneyAndCommodityInfo.cs:131
CREATE TABLE IF NOT EXISTS `campus_list` (
  `card_face` varchar(50),
  `state` varchar(50)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:673
CREATE TABLE IF NOT EXISTS `cardinput_chi` (
  `id` varchar(50),
  `card_id` varchar(50),
  `money_old` decimal(18,4),
  `money_preold` decimal(18,4),
  `nature` varchar(50),
  `op_money` decimal(18,4),
  `op_money_pre` decimal(18,4),
  `orderid` varchar(50),
  `remark` varchar(500),
  `unit` varchar(50),
  `vipcash_old` decimal(18,4)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:647
CREATE TABLE IF NOT EXISTS `cardinput_fath` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- n_wms_jderp.cs:529
CREATE TABLE IF NOT EXISTS `check_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `costprice` decimal(18,4),
  `kd` varchar(100),
  `price` decimal(18,4),
  `stock_amou` decimal(18,4),
  `tick` int
);

-- n_wms_jderp.cs:526, Action.UploadsAndUpdates.cs:433
CREATE TABLE IF NOT EXISTS `check_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `acctype` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `import` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `sourceid` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- n_wms_jderp.cs:529, Service.AutoProcess.cs:561, Service.FeesAndUploads.cs:91
CREATE TABLE IF NOT EXISTS `check_stock_cur` (
  `corpid` varchar(50),
  `code` varchar(50),
  `busdate` datetime,
  `check_amou` decimal(18,4),
  `check_cost` decimal(18,4),
  `check_price` decimal(18,4),
  `depart` varchar(50),
  `kd` varchar(100),
  `organ` varchar(50),
  `stock_amou` decimal(18,4),
  `stock_price` decimal(18,4),
  `stock_sum` decimal(18,4)
);

-- Action.OnlinePay.cs:222
CREATE TABLE IF NOT EXISTS `code_list` (
  `class` varchar(50),
  `option1_c` varchar(50),
  `state` varchar(50)
);

-- SQLDbConnection.ExecuteAndBillIds.cs:649
CREATE TABLE IF NOT EXISTS `code_message` (
  `corpid` varchar(50),
  `code` varchar(50),
  `class` varchar(50),
  `status` int,
  PRIMARY KEY (corpid, class, code)
);

-- ShopExchange_prinelix.UploadSyntax.cs:210, ShopExchange.cs:586, Action.CardsCouponsOrders.cs:405
CREATE TABLE IF NOT EXISTS `comm_barcode` (
  `corpid` varchar(50),
  `code` varchar(50),
  `bar_no` varchar(50),
  `bar_spec` varchar(50),
  `barcode` varchar(50),
  `batch_price` decimal(18,4),
  `color` varchar(50),
  `costprice` decimal(18,4),
  `memprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `price` decimal(18,4),
  `remark` varchar(500),
  `size` varchar(50),
  `state` varchar(50)
);

-- Action.CardMoneyAndCommodityInfo.cs:588
CREATE TABLE IF NOT EXISTS `comm_lastcost` (
  `code` varchar(50),
  `costprice` decimal(18,4),
  `organ` varchar(50),
  `provider` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:307, Action.Jalmevik.cs:654, Action.cs:125
CREATE TABLE IF NOT EXISTS `comm_sort` (
  `corpid` varchar(50),
  `code` varchar(50),
  `dayout` varchar(50),
  `discount` decimal(18,4),
  `jdl_dk` varchar(50),
  `jdl_sj` varchar(50),
  `jkv_hyj` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `pivots` varchar(50),
  `remark` varchar(500),
  `sale_tax` decimal(18,4),
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.UploadSyntax.cs:141, ShopExchange_prinelix.PlatformApi.cs:39, ShopExchange_prinelix.cs:4
CREATE TABLE IF NOT EXISTS `commodity` (
  `corpid` varchar(50),
  `code` varchar(50),
  `authorizedno` varchar(50),
  `balance` decimal(18,4),
  `batchprice` decimal(18,4),
  `comm_type` varchar(50),
  `conversion` decimal(18,4),
  `costcheck` varchar(50),
  `costprice` decimal(18,4),
  `cxfs` varchar(50),
  `factory` varchar(200),
  `grade` varchar(50),
  `height` decimal(18,4),
  `ifpack` varchar(50),
  `ifsale` varchar(50),
  `ifsplit` varchar(50),
  `ifstock` varchar(50),
  `in_date` datetime,
  `incometax` decimal(18,4),
  `invaliddate` datetime,
  `invoice` varchar(50),
  `jjfs` varchar(50),
  `keepday` varchar(50),
  `length` decimal(18,4),
  `loseprice` decimal(18,4),
  `main_barcode` varchar(50),
  `mark` varchar(50),
  `memprice` decimal(18,4),
  `minprice` decimal(18,4),
  `minsend` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moditime_fd` datetime,
  `name` varchar(200),
  `nature` varchar(50),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `operator` varchar(50),
  `otherrate` decimal(18,4),
  `package` varchar(50),
  `pkgnum` decimal(18,4),
  `prepntype` varchar(50),
  `price` decimal(18,4),
  `pricedate` datetime,
  `producer` varchar(200),
  `productcode` varchar(50),
  `provider` varchar(50),
  `rate` decimal(18,4),
  `recdate` datetime,
  `remark` varchar(500),
  `sale_end` datetime,
  `sale_start` datetime,
  `saletax` decimal(18,4),
  `sdate_type` varchar(50),
  `season` varchar(50),
  `sendage` varchar(50),
  `sort` varchar(50),
  `spec` varchar(200),
  `spectax` decimal(18,4),
  `spell` varchar(50),
  `state` varchar(50),
  `style` int,
  `test_market` varchar(50),
  `tradeprice` decimal(18,4),
  `unit` varchar(50),
  `upc` varchar(50),
  `weight` decimal(18,4),
  `width` decimal(18,4),
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.UploadSyntax.cs:610
CREATE TABLE IF NOT EXISTS `commodity_abc` (
  `code` varchar(50),
  `amount` decimal(18,4),
  `organ` varchar(50),
  `sum_cost` decimal(18,4),
  `sum_price` decimal(18,4)
);

-- n_eShop.zgcode.cs:62, n_pricetag_sf.cs:45
CREATE TABLE IF NOT EXISTS `commodity_acc` (
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- ShopExchange_prinelix.UploadSyntax.cs:229, n_eShop_wfh.cs:88, Action.CardMoneyAndCommodityInfo.cs:383
CREATE TABLE IF NOT EXISTS `commodity_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `amount` decimal(18,4),
  `costprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `present_amou` decimal(18,4),
  `price` decimal(18,4),
  `remark` varchar(500),
  `sum_price` decimal(18,4)
);

-- n_eShop.zgcode.cs:66
CREATE TABLE IF NOT EXISTS `commodity_image` (
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- ShopExchange_prinelix.UpdataToServer.cs:574, ShopExchange_prinelix.ServerBills.cs:310
CREATE TABLE IF NOT EXISTS `commodity_req_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `authorizedno` varchar(50),
  `balance` decimal(18,4),
  `batchprice` decimal(18,4),
  `code_title` varchar(50),
  `comm_type` varchar(50),
  `conversion` decimal(18,4),
  `costcheck` varchar(50),
  `costprice` decimal(18,4),
  `cxfs` varchar(50),
  `doseage` varchar(50),
  `drugcode` varchar(50),
  `eating` varchar(50),
  `factory` varchar(200),
  `grade` varchar(50),
  `height` decimal(18,4),
  `ifsale` varchar(50),
  `ifstock` varchar(50),
  `in_date` datetime,
  `incometax` decimal(18,4),
  `invaliddate` datetime,
  `invoice` varchar(50),
  `jjfs` varchar(50),
  `kd` varchar(100),
  `keepday` varchar(50),
  `length` decimal(18,4),
  `loseprice` decimal(18,4),
  `main_barcode` varchar(50),
  `mark` varchar(50),
  `memprice` decimal(18,4),
  `minprice` decimal(18,4),
  `minsend` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moditime_fd` datetime,
  `name` varchar(200),
  `nature` varchar(50),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `operator` varchar(50),
  `otherrate` decimal(18,4),
  `pack_barcode` varchar(50),
  `pack_code` varchar(50),
  `pack_price` decimal(18,4),
  `package` varchar(50),
  `pkgnum` decimal(18,4),
  `plu` varchar(50),
  `prepntype` varchar(50),
  `price` decimal(18,4),
  `pricedate` datetime,
  `producer` varchar(200),
  `productcode` varchar(50),
  `provider` varchar(50),
  `rate` decimal(18,4),
  `recdate` datetime,
  `remark` varchar(500),
  `sale_end` datetime,
  `sale_start` datetime,
  `saletax` decimal(18,4),
  `sdate_type` varchar(50),
  `season` varchar(50),
  `sendage` varchar(50),
  `sort` varchar(50),
  `spec` varchar(200),
  `spectax` decimal(18,4),
  `spell` varchar(50),
  `state` varchar(50),
  `storage` varchar(50),
  `style` int,
  `test_market` varchar(50),
  `tick` int,
  `tradeprice` decimal(18,4),
  `unit` varchar(50),
  `weight` decimal(18,4),
  `width` decimal(18,4),
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.UpdataToServer.cs:558
CREATE TABLE IF NOT EXISTS `commodity_req_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `acctype` varchar(50),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `busdate` datetime,
  `contractid` varchar(50),
  `hea_date` datetime,
  `jyfs` varchar(50),
  `manager` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `provider` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `sort` varchar(50),
  `type` varchar(50)
);

-- ShopExchange_prinelix.ServerBills.cs:486, Service.FeesAndUploads.cs:230, n_wms_hhsj.cs:455
CREATE TABLE IF NOT EXISTS `contract` (
  `id` varchar(50),
  `baladay` varchar(50),
  `balance` decimal(18,4),
  `bigsort` varchar(50),
  `checkend` datetime,
  `checkstart` datetime,
  `depart` varchar(50),
  `enddate` datetime,
  `fkfs` varchar(50),
  `jsdd` varchar(50),
  `keep_money` decimal(18,4),
  `mark` varchar(50),
  `opstyle` varchar(50),
  `payend` datetime,
  `paystart` datetime,
  `paytime` varchar(20),
  `provider` varchar(50),
  `rate_ly` decimal(18,4),
  `remark` varchar(500),
  `shop` varchar(50),
  `startdate` datetime,
  `state` varchar(50),
  `tax` decimal(18,4),
  `zgcode` varchar(50)
);

-- ShopExchange_prinelix.ServerBills.cs:486
CREATE TABLE IF NOT EXISTS `contract_organ` (
  `id` varchar(50),
  `organ` varchar(50),
  `state` varchar(50)
);

-- ShopExchange_prinelix.ServerBills.cs:79
CREATE TABLE IF NOT EXISTS `costadjust_chi` (
  `id` varchar(50),
  `amount` decimal(18,4),
  `cost_new` decimal(18,4),
  `costprice` decimal(18,4)
);

-- ShopExchange_prinelix.ServerBills.cs:79
CREATE TABLE IF NOT EXISTS `costadjust_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `acc` varchar(50),
  `acctype` varchar(50),
  `appid` varchar(200),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `busdate` datetime,
  `contractid` varchar(50),
  `enddate` datetime,
  `export` varchar(50),
  `hea_date` datetime,
  `head_tre` varchar(50),
  `import` varchar(50),
  `jyfs` varchar(50),
  `manager` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moreorgan` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `provider` varchar(50),
  `recdate` datetime,
  `receiver` varchar(50),
  `remark` varchar(500),
  `sender` varchar(50),
  `sourceid` varchar(50),
  `startdate` datetime,
  `targetid` varchar(50),
  `tre_date` datetime,
  `treasurer` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- Action.CardMoneyAndCommodityInfo.cs:490, ShopExchange_prinelix.UploadSyntax.cs:575, Action.Jalmevik.cs:365
CREATE TABLE IF NOT EXISTS `cur_stock` (
  `code` varchar(50),
  `acceptid` varchar(50),
  `amount` decimal(18,4),
  `depart` varchar(50),
  `jyfs` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `organ` varchar(50),
  `provider` varchar(50),
  `sum_cost` decimal(18,4),
  `sum_price` decimal(18,4)
);

-- ShopExchange_prinelix.SendObjects.cs:178, Action.UploadsAndUpdates.cs:563
CREATE TABLE IF NOT EXISTS `datachange_chi` (
  `id` varchar(50),
  `code` varchar(50),
  `acceptid` varchar(50),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `billid` varchar(50),
  `costprice` decimal(18,4),
  `expiredate` datetime,
  `line_no` int,
  `kd` varchar(100),
  `makedate` datetime,
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `sale_price` decimal(18,4),
  UNIQUE KEY (nd),
  UNIQUE KEY (kd)
);

-- ShopExchange_prinelix.SendObjects.cs:146, Action.UploadsAndUpdates.cs:326
CREATE TABLE IF NOT EXISTS `datachange_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `billid` varchar(50),
  `client` varchar(50),
  `command` varchar(50),
  `depart` varchar(50),
  `export` varchar(50),
  `import` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `operator` varchar(50),
  `organ` varchar(50),
  `parm` varchar(4000),
  `recdate` datetime,
  `remark` varchar(500),
  PRIMARY KEY (id)
);

-- n_onlinepay_prinelix.CouponExchange.cs:442
CREATE TABLE IF NOT EXISTS `encouragemen_chi` (
  `id` varchar(50),
  `card_id` varchar(50),
  `integral_pre` decimal(18,4),
  `kd` varchar(100),
  `nature` varchar(50),
  `orderid` varchar(50),
  `price` decimal(18,4),
  `tick` int,
  `times` int,
  `unit` varchar(50)
);

-- n_onlinepay_prinelix.CouponExchange.cs:459
CREATE TABLE IF NOT EXISTS `encouragemen_fath` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `supply_id` varchar(50),
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- Service.FeesAndUploads.cs:213
CREATE TABLE IF NOT EXISTS `fee_chi` (
  `id` varchar(50),
  `code` varchar(50),
  `acckd` varchar(50),
  `amount` decimal(18,4),
  `contract_kd` varchar(50),
  `counttarget` varchar(50),
  `enddate` datetime,
  `feecode` varchar(50),
  `kd` varchar(100),
  `mark` varchar(50),
  `no` varchar(50),
  `remark` varchar(500),
  `startdate` datetime,
  `sum_fee` decimal(18,4),
  `sum_paid` decimal(18,4),
  `tick` int,
  `traffic_fee` decimal(18,4),
  `unit` varchar(50)
);

-- Service.FeesAndUploads.cs:216
CREATE TABLE IF NOT EXISTS `fee_fath` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `contractid` varchar(50),
  `feecode` varchar(50),
  `feeend` datetime,
  `feestart` datetime,
  `mark` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `provider` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- ShopExchange_prinelix.UpdataToServer.cs:418
CREATE TABLE IF NOT EXISTS `frame_comm` (
  `corpid` varchar(50),
  `code` varchar(50),
  `acceptid` varchar(50),
  `amount` decimal(18,4),
  `bill_type` varchar(50),
  `depart` varchar(50),
  `frame` varchar(50),
  `kd` varchar(100),
  `manager` varchar(50),
  `no` varchar(50),
  `num_column` int,
  `num_row` int,
  `organ` varchar(50),
  `remark` varchar(500),
  `sum_cost` decimal(18,4),
  UNIQUE KEY (kd)
);

-- n_onlinepay_prinelix.WeixinVipRegistration.cs:259, Action.VipRechargeAndCardPay.cs:222
CREATE TABLE IF NOT EXISTS `integral_info` (
  `amount` decimal(18,4),
  `bill_type` varchar(50),
  `enddate` datetime,
  `fs` varchar(50),
  `integral` decimal(18,4),
  `money` decimal(18,4),
  `organ` varchar(50),
  `price` decimal(18,4),
  `remark` varchar(500),
  `startdate` datetime,
  `sum_sell` decimal(18,4),
  `type` varchar(50)
);

-- Service.AutoProcess.cs:532, Service.FeesAndUploads.cs:248, ShopExchange.cs:743
CREATE TABLE IF NOT EXISTS `ms_updown` (
  `depart` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `tbname` varchar(50),
  `type` varchar(50),
  PRIMARY KEY (type, depart, tbname)
);

-- n_pricetag_prinelix.cs:220, n_wms_hhsj.cs:678
CREATE TABLE IF NOT EXISTS `operator_log` (
  `corpid` varchar(50),
  `oprcode` varchar(50),
  `oprinfo` text,
  `oprname` varchar(50),
  `oprtime` datetime,
  `workstation` varchar(200)
);

-- Action.SqlExecution.cs:261
CREATE TABLE IF NOT EXISTS `operator_pass` (
  `corpid` varchar(50),
  `code` varchar(50),
  `nature` varchar(50),
  `organ` varchar(50),
  `password` varchar(200),
  PRIMARY KEY (corpid, organ, code)
);

-- ShopExchange_prinelix.SendObjects.cs:29, ShopExchange_prinelix.UploadSyntax.cs:108, Action.cs:139
CREATE TABLE IF NOT EXISTS `personnel` (
  `corpid` varchar(50),
  `code` varchar(50),
  `address` varchar(200),
  `appname` varchar(50),
  `appointment` varchar(50),
  `birthday` datetime,
  `department` varchar(50),
  `email` varchar(50),
  `folk` varchar(50),
  `homephone` varchar(50),
  `id_card` varchar(50),
  `id_type` varchar(50),
  `indate` datetime,
  `mobile` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `nature` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `outdate` datetime,
  `password` varchar(200),
  `pur_group` varchar(50),
  `qq` varchar(50),
  `recdate` datetime,
  `receive_group` varchar(50),
  `remark` varchar(500),
  `sex` varchar(50),
  `state` varchar(50),
  `type` varchar(50),
  `wokephone` varchar(50),
  `workphone` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:443, Action.Jalmevik.cs:207, ShopExchange_prinelix.UpdataToServer.cs:491
CREATE TABLE IF NOT EXISTS `pop_info` (
  `corpid` varchar(50),
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `depart` varchar(50),
  `enddate` datetime,
  `endtime` varchar(20),
  `kd` varchar(100),
  `low_agio` decimal(18,4),
  `maxamou_buy` decimal(18,4),
  `minamou_buy` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `organ` varchar(50),
  `remark` varchar(500),
  `spec_price` decimal(18,4),
  `startdate` datetime,
  `starttime` varchar(20),
  `sum_sell` decimal(18,4),
  `type` varchar(50),
  `vip_type` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:476
CREATE TABLE IF NOT EXISTS `posetup` (
  `item` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `posid` varchar(50),
  `value` varchar(4000)
);

-- n_pricetag_prinelix.cs:39, ShopExchange_prinelix.UploadSyntax.cs:476
CREATE TABLE IF NOT EXISTS `poslist` (
  `posid` varchar(50),
  `serverid` varchar(50),
  `statu` varchar(50),
  `type` varchar(50),
  `ipaddress` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:323, Action.cs:133, Action.ListsFilesAndPayResults.cs:148
CREATE TABLE IF NOT EXISTS `provider` (
  `corpid` varchar(50),
  `code` varchar(50),
  `account` varchar(50),
  `address` varchar(200),
  `bank` varchar(50),
  `bp` varchar(50),
  `corporation` varchar(50),
  `credit` varchar(50),
  `disc_type` varchar(50),
  `email` varchar(50),
  `ent_nature` varchar(50),
  `ent_type` varchar(50),
  `fax` varchar(50),
  `handset` varchar(50),
  `jyfs` varchar(50),
  `linkman` varchar(50),
  `manager` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `no` varchar(50),
  `operator` varchar(50),
  `order_type` varchar(50),
  `organ_code` varchar(50),
  `phone` varchar(50),
  `postcode` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `service_date` datetime,
  `spell` varchar(50),
  `state` varchar(50),
  `taxnum` varchar(50),
  `unioncode` varchar(50)
);

-- ShopExchange_prinelix.SendObjects.cs:99, ShopExchange_prinelix.cs:376
CREATE TABLE IF NOT EXISTS `provider_pass` (
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- ShopExchange_prinelix.UploadSyntax.cs:359, Action.CardMoneyAndCommodityInfo.cs:336, ShopExchange_prinelix.CommodityList.cs:119
CREATE TABLE IF NOT EXISTS `provider_price` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `amount` decimal(18,4),
  `busdate` datetime,
  `costprice` decimal(18,4),
  `kd` varchar(100),
  `memprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `notes` varchar(500),
  `organ` varchar(50),
  `otherrate` decimal(18,4),
  `price` decimal(18,4),
  `provider` varchar(50),
  `rate` decimal(18,4),
  `rate_bd` decimal(18,4),
  `recdate` datetime,
  `state` varchar(50),
  `type` varchar(50),
  `zgcode` varchar(50)
);

-- Action.cs:648
CREATE TABLE IF NOT EXISTS `PushPlateInfo` (
  `code` varchar(50),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `depart` varchar(50),
  `integral` decimal(18,4),
  `kd` varchar(100),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `orderid` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `plate_no` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `sum_price` decimal(18,4),
  UNIQUE KEY (kd)
);

-- n_eShop.fox.cs:93, ShopExchange_prinelix.PlatformApi.cs:322
CREATE TABLE IF NOT EXISTS `receive_repo` (
  `busdate` datetime,
  `nums` decimal(18,4),
  `organ` varchar(50),
  `payment` varchar(50),
  `sum_sell` decimal(18,4)
);

-- Action.SqlExecution.cs:261
CREATE TABLE IF NOT EXISTS `receiver` (
  `corpid` varchar(50),
  `code` varchar(50),
  `password` varchar(200)
);

-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:154
CREATE TABLE IF NOT EXISTS `replacecard_chi` (
  `id` varchar(50),
  `book_id` varchar(50),
  `book_new` varchar(50),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_new` varchar(50),
  `face_new` varchar(50),
  `integral_all` decimal(18,4),
  `kd` varchar(100),
  `money` decimal(18,4),
  `money_pre` decimal(18,4),
  `name` varchar(200),
  `name_new` varchar(50),
  `remark` varchar(500),
  `tick` int
);

-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:177
CREATE TABLE IF NOT EXISTS `replacecard_fath` (
  `id` varchar(50),
  `acc_replace` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `integral_replace` decimal(18,4),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- Action.OnlinePay.cs:299
CREATE TABLE IF NOT EXISTS `runninginfo` (
  `corpid` varchar(50),
  `code` varchar(50),
  `class` varchar(50),
  `name` varchar(200),
  `option1` varchar(50),
  `option1_c` varchar(50),
  `option2` varchar(50),
  `option2_c` varchar(50),
  `option3_c` varchar(50),
  `option4_c` varchar(50),
  `option5_c` varchar(50),
  `organ` varchar(50),
  `state` varchar(50),
  `unit` varchar(50),
  PRIMARY KEY (corpid, organ, class, code)
);

-- ShopExchange_prinelix.UploadSyntax.cs:515, n_eShop_yzt.cs:134, n_eShop_xsk.cs:227
CREATE TABLE IF NOT EXISTS `salefq_info` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `depart` varchar(50),
  `enddate` datetime,
  `endtime` varchar(20),
  `kd` varchar(100),
  `max_amou` decimal(18,4),
  `memprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `money_pre` decimal(18,4),
  `organ` varchar(50),
  `parm` varchar(4000),
  `price` decimal(18,4),
  `remark` varchar(500),
  `spfw` varchar(50),
  `startdate` datetime,
  `starttime` varchar(20),
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  `ttype` varchar(50),
  `type` varchar(50),
  `unit` varchar(50),
  `vip_type` varchar(50)
);

-- ShopExchange_prinelix.UpdataToServer.cs:79
CREATE TABLE IF NOT EXISTS `sell_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `batch_price` decimal(18,4),
  `client_price` decimal(18,4),
  `costprice` decimal(18,4),
  `kd` varchar(100),
  `nature` varchar(50),
  `price` decimal(18,4),
  `remark` varchar(500),
  `spec_costprice` decimal(18,4),
  `tick` int
);

-- ShopExchange_prinelix.UploadSyntax.cs:243, Action.CardMoneyAndCommodityInfo.cs:401, Action.CardsCouponsOrders.cs:557
CREATE TABLE IF NOT EXISTS `sell_data` (
  `corpid` varchar(50),
  `code` varchar(50),
  `accdate` datetime,
  `ave_sale` decimal(18,4),
  `batchprice` decimal(18,4),
  `coefficient` decimal(18,4),
  `costprice` decimal(18,4),
  `depart` varchar(50),
  `emphases` varchar(50),
  `enterdate` datetime,
  `kd` varchar(100),
  `leadtime` varchar(50),
  `mast_stock` decimal(18,4),
  `max_stock` decimal(18,4),
  `memprice` decimal(18,4),
  `min_stock` decimal(18,4),
  `modiprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moditime_fd` datetime,
  `nature` varchar(50),
  `operator` varchar(50),
  `ordersite` varchar(50),
  `ordertype` varchar(50),
  `organ` varchar(50),
  `period` varchar(50),
  `price` decimal(18,4),
  `producer` varchar(200),
  `provider` varchar(50),
  `safeday` varchar(50),
  `sale_amount` decimal(18,4),
  `sale_end` datetime,
  `sale_profit` decimal(18,4),
  `sale_start` datetime,
  `saleadd` varchar(50),
  `sflag` varchar(50),
  `state` varchar(50),
  `stock_end` datetime,
  `stock_start` datetime,
  `style` int,
  `sum_price` decimal(18,4)
);

-- ShopExchange_prinelix.UpdataToServer.cs:104
CREATE TABLE IF NOT EXISTS `sell_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `busdate` datetime,
  `client` varchar(50),
  `export` varchar(50),
  `import` varchar(50),
  `opayment` decimal(18,4),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `posid` varchar(50),
  `recdate` datetime,
  `receid` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50),
  `vipno` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:726
CREATE TABLE IF NOT EXISTS `sell_info` (
  `code` varchar(50),
  `amount` decimal(18,4),
  `depart` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `organ` varchar(50),
  `sum_sell` decimal(18,4)
);

-- n_onlinepay_prinelix.BrowseAndSupplyRule.cs:216, Action.cs:224
CREATE TABLE IF NOT EXISTS `sell_waste_all` (
  `corpid` varchar(50),
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `billid` varchar(50),
  `card_face` varchar(50),
  `cardid` varchar(50),
  `class` varchar(50),
  `client` varchar(50),
  `depart` varchar(50),
  `discount` decimal(18,4),
  `kd` varchar(100),
  `payment` varchar(50),
  `posid` varchar(50),
  `price` decimal(18,4),
  `receid` varchar(50),
  `receipt` varchar(50),
  `region` varchar(50),
  `selldate` datetime,
  `seller` varchar(50),
  `selltype` varchar(50),
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  `type` varchar(50),
  `uncode` varchar(50),
  `zg_agio` decimal(18,4)
);

-- ShopExchange.cs:726, Action.CardsCouponsOrders.cs:551, n_eShop.platforms.cs:247
CREATE TABLE IF NOT EXISTS `sell_waste_day` (
  `corpid` varchar(50),
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `billid` varchar(50),
  `card_face` varchar(50),
  `cardid` varchar(50),
  `class` varchar(50),
  `client` varchar(50),
  `depart` varchar(50),
  `discount` decimal(18,4),
  `fitemid` varchar(50),
  `fnumber` varchar(50),
  `kd` varchar(100),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `payment` varchar(50),
  `posid` varchar(50),
  `price` decimal(18,4),
  `receid` varchar(50),
  `receipt` varchar(50),
  `region` varchar(50),
  `selldate` datetime,
  `seller` varchar(50),
  `selltime` varchar(20),
  `selltype` varchar(50),
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  `type` varchar(50),
  `uncode` varchar(50),
  `zg_agio` decimal(18,4),
  UNIQUE KEY (nd),
  UNIQUE KEY (kd)
);

-- n_eShop_wfh.cs:262/340, n_eShop_yzt.cs:492, n_eShop.cs:451: refund lines received from e-shops, written
-- with the column list of the table itself (syscolumns), built like the sell_waste_day lines
CREATE TABLE IF NOT EXISTS `sell_waste_reced` LIKE `sell_waste_day`;

-- Service.FeesAndUploads.cs:111
CREATE TABLE IF NOT EXISTS `sell_waste_payment` (
  `selldate` datetime
);

-- ShopExchange.cs:726
CREATE TABLE IF NOT EXISTS `sell_waste_tmp` (
  `corpid` varchar(50),
  `code` varchar(50),
  `agio` decimal(18,4),
  `amount` decimal(18,4),
  `barcode` varchar(50),
  `billid` varchar(50),
  `card_face` varchar(50),
  `cardid` varchar(50),
  `class` varchar(50),
  `client` varchar(50),
  `depart` varchar(50),
  `discount` decimal(18,4),
  `fitemid` varchar(50),
  `fnumber` varchar(50),
  `kd` varchar(100),
  `payment` varchar(50),
  `posid` varchar(50),
  `price` decimal(18,4),
  `receid` varchar(50),
  `receipt` varchar(50),
  `region` varchar(50),
  `selldate` datetime,
  `seller` varchar(50),
  `selltime` varchar(20),
  `selltype` varchar(50),
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  `type` varchar(50),
  `uncode` varchar(50),
  `zg_agio` decimal(18,4)
);

-- Action.cs:99, ShopExchange_prinelix.ApplyAndProviderBills.cs:209
CREATE TABLE IF NOT EXISTS `sendapply_data` (
  `code` varchar(50),
  `amount` decimal(18,4),
  `organ` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:285, Action.CardMoneyAndCommodityInfo.cs:608, Action.ListsFilesAndPayResults.cs:128
CREATE TABLE IF NOT EXISTS `sh_tld` (
  `corpid` varchar(50),
  `code` varchar(50),
  `bqh` varchar(50),
  `bzq` varchar(50),
  `cfwb` varchar(50),
  `dzbz` varchar(50),
  `gdzl` varchar(50),
  `gjbz` varchar(50),
  `jjfs` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `plu` int,
  `pz` varchar(50),
  `remark` varchar(500),
  `taxno` varchar(50),
  `tjq` varchar(50),
  `zh` varchar(50)
);

-- n_eShop_yzt.cs:127, n_eShop_wxxd.cs:74, ShopExchange_prinelix.cs:345
CREATE TABLE IF NOT EXISTS `shop_comm` (
  `corpid` varchar(50),
  `code` varchar(50),
  `accdate` datetime,
  `ave_sale` decimal(18,4),
  `batchprice` decimal(18,4),
  `coefficient` decimal(18,4),
  `costprice` decimal(18,4),
  `depart` varchar(50),
  `emphases` varchar(50),
  `enterdate` datetime,
  `kd` varchar(100),
  `leadtime` varchar(50),
  `mast_stock` decimal(18,4),
  `max_stock` decimal(18,4),
  `memprice` decimal(18,4),
  `min_stock` decimal(18,4),
  `modiprice` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `moditime_fd` datetime,
  `nature` varchar(50),
  `operator` varchar(50),
  `ordersite` varchar(50),
  `ordertype` varchar(50),
  `organ` varchar(50),
  `period` varchar(50),
  `price` decimal(18,4),
  `provider` varchar(50),
  `safeday` varchar(50),
  `sale_amount` decimal(18,4),
  `sale_end` datetime,
  `sale_profit` decimal(18,4),
  `sale_start` datetime,
  `saleadd` varchar(50),
  `state` varchar(50),
  `stock_end` datetime,
  `stock_start` datetime,
  `style` int,
  `sum_price` decimal(18,4)
);

-- n_wms_jderp.cs:513
CREATE TABLE IF NOT EXISTS `shop_stock` (
  `code` varchar(50),
  `amount` decimal(18,4),
  `organ` varchar(50)
);

-- Action.CardMoneyAndCommodityInfo.cs:536, ShopExchange_prinelix.CommodityList.cs:351, ShopExchange_prinelix.PlatformApi.cs:39
CREATE TABLE IF NOT EXISTS `specicost_info` (
  `code` varchar(50),
  `contractid` varchar(50),
  `enddate` datetime,
  `organ` varchar(50),
  `provider` varchar(50),
  `spec_costprice` decimal(18,4),
  `startdate` datetime,
  `type` varchar(50)
);

-- n_onlinepay_prinelix.IntegralPayAndSupply.cs:264, n_onlinepay_prinelix.PaymentProcess.cs:200
CREATE TABLE IF NOT EXISTS `supply_chi` (
  `id` varchar(50),
  `acceptid` varchar(50),
  `amount` decimal(18,4),
  `book_id` varchar(50),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `integral` decimal(18,4),
  `integral_all` decimal(18,4),
  `integral_bl` decimal(18,4),
  `kd` varchar(100),
  `money` decimal(18,4),
  `money_old` decimal(18,4),
  `money_pre` decimal(18,4),
  `money_preold` decimal(18,4),
  `name` varchar(200),
  `nature` varchar(50),
  `regular` varchar(50),
  `remark` varchar(500),
  `tick` int,
  `tick_pre` int
);

-- n_onlinepay_prinelix.PaymentProcess.cs:217, n_onlinepay_prinelix.IntegralPayAndSupply.cs:195
CREATE TABLE IF NOT EXISTS `supply_fath` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `money` decimal(18,4),
  `money_pre` decimal(18,4),
  `money_type` varchar(50),
  `operator` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `payment` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `ver_date` datetime,
  `verifier` varchar(50)
);

-- n_onlinepay_prinelix.IntegralPayAndSupply.cs:242, n_onlinepay_prinelix.BrowseAndSupplyRule.cs:291
CREATE TABLE IF NOT EXISTS `supply_info` (
  `card_type` varchar(50),
  `enddate` datetime,
  `nature` varchar(50),
  `organ` varchar(50),
  `rate` decimal(18,4),
  `sort` varchar(50),
  `startdate` datetime,
  `sum_sell` decimal(18,4),
  `type` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:426, Action.cs:129, Action.VipRechargeAndCardPay.cs:55
CREATE TABLE IF NOT EXISTS `sys_depart` (
  `corpid` varchar(50),
  `code` varchar(50),
  `acreage` decimal(18,4),
  `branch_id` varchar(50),
  `grade` varchar(50),
  `ifprocess` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `nature` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `period` varchar(50),
  `sellers` varchar(50),
  `state` varchar(50)
);

-- ShopExchange_prinelix.SendObjects.cs:102, ShopExchange_prinelix.CommodityList.cs:391
CREATE TABLE IF NOT EXISTS `sys_device` (
  `corpid` varchar(50),
  `appname` varchar(50),
  `devface` varchar(50),
  `devid` varchar(50),
  `firstregist_time` datetime,
  `imei` varchar(50),
  `ipaddress` varchar(50),
  `lastlogin_time` datetime,
  `losedate` datetime,
  `mac` varchar(50),
  `mark` varchar(50),
  `model` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `phone` varchar(50),
  `remark` varchar(500),
  `state` varchar(50),
  `userid` varchar(50),
  `username` varchar(50)
);

-- ShopExchange_prinelix.PlatformApi.cs:234
CREATE TABLE IF NOT EXISTS `sys_module` (
  `app_code` varchar(50),
  `application` varchar(50),
  `appname` varchar(50),
  `module` varchar(50),
  `options` varchar(4000),
  `subapp_id` varchar(50)
);

-- ShopExchange_prinelix.UploadSyntax.cs:383, Action.cs:136, Action.CardMoneyAndCommodityInfo.cs:588
CREATE TABLE IF NOT EXISTS `sys_organ` (
  `corpid` varchar(50),
  `code` varchar(50),
  `account` varchar(50),
  `acreage` decimal(18,4),
  `address` varchar(200),
  `bank` varchar(50),
  `branch_id` varchar(50),
  `centerid` varchar(50),
  `client` varchar(50),
  `dbname` varchar(50),
  `depart_area` varchar(50),
  `depart_price` varchar(50),
  `distance` varchar(50),
  `fax` varchar(50),
  `finance` varchar(50),
  `ftppath` varchar(50),
  `main_store` varchar(50),
  `manager` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `nature` varchar(50),
  `opentime` varchar(20),
  `pc_amou` decimal(18,4),
  `pos_amou` decimal(18,4),
  `proce_place` varchar(50),
  `provider` varchar(50),
  `runtime` varchar(20),
  `sellers` varchar(50),
  `send_mode` varchar(50),
  `server` varchar(50),
  `serverip` varchar(50),
  `setuptime` datetime,
  `shopkeeper` varchar(50),
  `state` varchar(50),
  `store_organ` varchar(50),
  `style` int,
  `taxnum` varchar(50),
  `tel` varchar(50),
  `tel1` varchar(50),
  `tel2` varchar(50)
);

-- SQLDbConnection.ExecuteAndBillIds.cs:762, Action.VipRechargeAndCardPay.cs:395, Action.ListsFilesAndPayResults.cs:244
CREATE TABLE IF NOT EXISTS `system_config` (
  `corpid` varchar(50),
  `code` varchar(50),
  `automatism_len` int,
  `message` varchar(4000),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `state` varchar(50),
  `status` int,
  `table_column` varchar(200),
  `table_name` varchar(200),
  `title` varchar(200),
  `type` varchar(50),
  PRIMARY KEY (corpid, code)
);

-- Service.Startup.cs:158
CREATE TABLE IF NOT EXISTS `system_dws` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `allprint` int,
  `bill_type` varchar(50),
  `cxfs` varchar(50),
  `fs` varchar(50),
  `keycol` varchar(50),
  `name` varchar(200),
  `operator` varchar(50),
  `syntax` text,
  `type` varchar(50),
  PRIMARY KEY (corpid, operator, id, code, type)
);

-- Service.Startup.cs:153
CREATE TABLE IF NOT EXISTS `system_dws_all` (
  `corpid` varchar(50),
  `id` varchar(50),
  `code` varchar(50),
  `allprint` int,
  `bill_type` varchar(50),
  `fs` varchar(50),
  `keycol` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `operator` varchar(50),
  `type` varchar(50),
  PRIMARY KEY (corpid, operator, id, code, type)
);

-- SQLDbConnection.TableCopyAndUpload.cs:386
CREATE TABLE IF NOT EXISTS `table_info` (
  `amount` decimal(18,4),
  `busdate` datetime,
  `kd` varchar(100),
  `keyname` varchar(50),
  `nums` decimal(18,4),
  `state` varchar(50),
  `sum_cost` decimal(18,4),
  `sum_price` decimal(18,4),
  `tbname` varchar(50),
  `tick` int,
  `workstation` varchar(200),
  UNIQUE KEY (kd),
  `moditime` datetime
);

-- ShopExchange.cs:435
CREATE TABLE IF NOT EXISTS `table_lock` (
  `name` varchar(200),
  `recdate` datetime,
  PRIMARY KEY (name)
);

-- n_onlinepay_prinelix.WeixinVipRegistration.cs:210, n_eShop_xsk.cs:329, n_onlinepay_prinelix.cs:172
CREATE TABLE IF NOT EXISTS `vip_bags` (
  `acceptid` varchar(50) DEFAULT '',
  `book_id` varchar(50),
  `card_money` decimal(18,4),
  `losedate` datetime,
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `nature` varchar(50),
  `nature_name` varchar(200),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `remark` varchar(500),
  `startdate` datetime,
  `state` varchar(50),
  `unit` varchar(50),
  UNIQUE KEY (nd),
  UNIQUE KEY (book_id, nature)
);

-- n_onlinepay_xsd.cs:492, n_onlinepay_prinelix.WeixinVipRegistration.cs:207
CREATE TABLE IF NOT EXISTS `vip_books` (
  `id` varchar(50),
  `card_stat` varchar(50),
  `card_type` varchar(50),
  `cardno` varchar(50),
  `integral_all` decimal(18,4),
  `integral_state` varchar(50),
  `losedate` datetime,
  `main_card` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `organ` varchar(50),
  `remark` varchar(500),
  `state` varchar(50),
  `vip_type` varchar(50)
);

-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:118, n_onlinepay_prinelix.WeixinVipRegistration.cs:310, n_onlinepay_prinelix.PaymentProcess.cs:336
CREATE TABLE IF NOT EXISTS `vip_card_jns` (
  `acceptid` varchar(50),
  `balance` decimal(18,4),
  `billid` varchar(50),
  `book_id` varchar(50),
  `busdate` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `cs` varchar(50),
  `depart` varchar(50),
  `kd` varchar(100),
  `money` decimal(18,4),
  `nature` varchar(50),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `orderid` varchar(50),
  `organ` varchar(50),
  `posid` varchar(50),
  `receid` varchar(50),
  `receipt` varchar(50),
  `remark` varchar(500),
  `resume` varchar(50),
  `state` varchar(50),
  `statu` varchar(50),
  `sum_sell` decimal(18,4),
  UNIQUE KEY (nd),
  UNIQUE KEY (kd)
);

-- ShopExchange_prinelix.UploadSyntax.cs:483, n_eShop_xsk.cs:329, n_onlinepay_xsd.cs:659
CREATE TABLE IF NOT EXISTS `vip_cards` (
  `agent_type` varchar(50),
  `authcode` varchar(200),
  `book_id` varchar(50),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_money` decimal(18,4),
  `card_type` varchar(50),
  `customer_id` varchar(50),
  `enddate` datetime,
  `integral` decimal(18,4),
  `integral_all` decimal(18,4),
  `integral_state` varchar(50),
  `lrc` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `operator` varchar(50),
  `organ` varchar(50),
  `password` varchar(200),
  `recdate` datetime,
  `remark` varchar(500),
  `resume` varchar(50),
  `startdate` datetime,
  `state` varchar(50),
  `stopdate` datetime,
  `valitime` datetime,
  `vip_type` varchar(50),
  UNIQUE KEY (nd)
);

-- n_onlinepay_xsd.cs:555, n_onlinepay_prinelix.WeixinVipRegistration.cs:254, Action.Jalmevik.cs:700
CREATE TABLE IF NOT EXISTS `vip_customers` (
  `id` varchar(50),
  `address` varchar(200),
  `agents_name` varchar(50),
  `birthday` datetime,
  `city` varchar(50),
  `depart` varchar(50),
  `district` varchar(50),
  `email` varchar(50),
  `employer` varchar(200),
  `english_name` varchar(200),
  `fax` varchar(50),
  `hobby` varchar(50),
  `homephone` varchar(50),
  `id_card` varchar(50),
  `id_type` varchar(50),
  `income` varchar(50),
  `job` varchar(50),
  `manager` varchar(50),
  `married` varchar(50),
  `mobile` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `occupation` varchar(50),
  `openid` varchar(200),
  `operator` varchar(50),
  `organ` varchar(50),
  `plate_no` varchar(50),
  `postcode` varchar(50),
  `province` varchar(50),
  `qq` varchar(50),
  `qualification` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `sex` varchar(50),
  `state` varchar(50),
  `vip_card` varchar(50),
  `wechatno` varchar(50),
  `workphone` varchar(50)
);

-- Service.AutoProcess.cs:525
CREATE TABLE IF NOT EXISTS `vip_integral_pre_fath` (
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `card_type` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `resume` varchar(50),
  `rule` varchar(50),
  `tre_date` datetime,
  `treasuere` varchar(50),
  `treasurer` varchar(50),
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50),
  `vip_type` varchar(50)
);

-- n_eShop.cs:715
CREATE TABLE IF NOT EXISTS `vip_integral_set` (
  `integral` decimal(18,4),
  `integral_line` decimal(18,4),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `sort` varchar(50)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:423
CREATE TABLE IF NOT EXISTS `vip_issue_dts` (
  `id` varchar(50),
  `book_id` varchar(50),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_type` varchar(50),
  `customer_id` varchar(50),
  `id_card` varchar(50),
  `kd` varchar(100),
  `mobile` varchar(50),
  `name` varchar(200),
  `sex` varchar(50),
  `type` varchar(50)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:408
CREATE TABLE IF NOT EXISTS `vip_issue_ifo` (
  `id` varchar(50),
  `agent_type` varchar(50),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `busdate` datetime,
  `card_type` varchar(50),
  `customer_id` varchar(50),
  `face_end` varchar(50),
  `face_start` varchar(50),
  `integral_state` varchar(50),
  `operator` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `recdate` datetime,
  `type` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50),
  `vip_type` varchar(50)
);

-- n_onlinepay_prinelix.CouponsAndVipChanges.cs:468, n_onlinepay_prinelix.VipTrafficAndCustomers.cs:580
CREATE TABLE IF NOT EXISTS `vip_modify_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `address` varchar(200),
  `agent_type` varchar(50),
  `agents_name` varchar(50),
  `birthday` datetime,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_type` varchar(50),
  `city` varchar(50),
  `customer_id` varchar(50),
  `depart` varchar(50),
  `district` varchar(50),
  `email` varchar(50),
  `employer` varchar(200),
  `english_name` varchar(200),
  `face_new` varchar(50),
  `fax` varchar(50),
  `hobby` varchar(50),
  `homephone` varchar(50),
  `id_card` varchar(50),
  `id_type` varchar(50),
  `income` varchar(50),
  `integral_state` varchar(50),
  `job` varchar(50),
  `kd` varchar(100),
  `manager` varchar(50),
  `married` varchar(50),
  `mobile` varchar(50),
  `name` varchar(200),
  `occupation` varchar(50),
  `openid` varchar(200),
  `operator` varchar(50),
  `organ` varchar(50),
  `postcode` varchar(50),
  `province` varchar(50),
  `qq` varchar(50),
  `qualification` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `sex` varchar(50),
  `state` varchar(50),
  `stopdate` datetime,
  `sum_sell` decimal(18,4),
  `tick` int,
  `vip_card` varchar(50),
  `vip_type` varchar(50),
  `wechatno` varchar(50),
  `workphone` varchar(50)
);

-- n_onlinepay_prinelix.CouponsAndVipChanges.cs:478
CREATE TABLE IF NOT EXISTS `vip_modify_fath` (
  `corpid` varchar(50),
  `id` varchar(50),
  `bill_type` varchar(50),
  `busdate` datetime,
  `money` decimal(18,4),
  `money_pre` decimal(18,4),
  `operator` varchar(50),
  `orderid` varchar(50),
  `organ` varchar(50),
  `organ_code` varchar(50),
  `payment` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `tre_date` datetime,
  `treasurer` varchar(50),
  `ver_date` datetime,
  `verifier` varchar(50),
  `vip_type` varchar(50)
);

-- Action.CardsCouponsOrders.cs:39
CREATE TABLE IF NOT EXISTS `vip_openid` (
  `mobile` varchar(50),
  `openid` varchar(200)
);

-- Token.cs:296, n_onlinepay_prinelix.IntegralPayAndSupply.cs:193, n_onlinepay_prinelix.cs:102
CREATE TABLE IF NOT EXISTS `vip_orders` (
  `billid` varchar(50),
  `busdate` datetime DEFAULT CURRENT_TIMESTAMP,
  `card_face` varchar(50),
  `card_id` varchar(50),
  `debittype` varchar(50),
  `depart` varchar(50),
  `money_info` text,
  `organ` varchar(50),
  `parm` text,
  `payment` varchar(50),
  `paytype` varchar(50),
  `posid` varchar(50),
  `proctime` datetime,
  `proresult` text,
  `receid` varchar(50),
  `receipt` varchar(50),
  `refund_sn` varchar(50),
  `resume` varchar(50),
  `state` varchar(50),
  `status` int DEFAULT 0,
  `sum_pay` decimal(18,4),
  PRIMARY KEY (billid)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:380
CREATE TABLE IF NOT EXISTS `vip_type` (
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `type` varchar(50)
);

-- Service.AutoProcess.cs:394, Service.FeesAndUploads.cs:61, Action.UploadsAndUpdates.cs:440
CREATE TABLE IF NOT EXISTS `window_config` (
  `corpid` varchar(50),
  `code` varchar(50),
  `message` varchar(4000),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `operator` varchar(50),
  `state` varchar(50),
  `status` int,
  `title` varchar(200),
  `type` varchar(50),
  `window` varchar(50)
);

-- n_onlinepay_prinelix.WeixinVipRegistration.cs:360, n_onlinepay_prinelix.PaymentProcess.cs:433, n_onlinepay_prinelix.VipTrafficAndCustomers.cs:766
CREATE TABLE IF NOT EXISTS `wkq_list` (
  `book_id` varchar(50),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `card_money` decimal(18,4),
  `card_num` varchar(50),
  `card_type` varchar(50),
  `enddate` datetime,
  `organ` varchar(50),
  `recdate` datetime,
  `remark` varchar(500),
  `reqid` varchar(50),
  `startdate` datetime,
  `state` varchar(50),
  `xfdate` datetime,
  UNIQUE KEY (card_num)
);

-- n_onlinepay_prinelix.CouponExchange.cs:168
CREATE TABLE IF NOT EXISTS `wkq_rule` (
  `code` varchar(50),
  `amount` decimal(18,4),
  `bill_type` varchar(50),
  `billid` varchar(50),
  `enddate` datetime,
  `endtime` varchar(20),
  `fs` varchar(50),
  `integral_pre` decimal(18,4),
  `maxamou_buy` decimal(18,4),
  `name` varchar(200),
  `organ` varchar(50),
  `price` decimal(18,4),
  `remark` varchar(500),
  `startdate` datetime,
  `starttime` varchar(20),
  `type` varchar(50)
);

-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:752, n_onlinepay_prinelix.CouponsAndVipChanges.cs:169, n_onlinepay_prinelix.WeixinVipRegistration.cs:364
CREATE TABLE IF NOT EXISTS `wkq_type` (
  `id` varchar(50),
  `amount` decimal(18,4),
  `card_money` decimal(18,4),
  `enddate` datetime,
  `maxamou_buy` decimal(18,4),
  `minamou_buy` decimal(18,4),
  `name` varchar(200),
  `nature` varchar(50),
  `rule` varchar(50),
  `spfw` varchar(50),
  `startdate` datetime,
  `state` varchar(50),
  `sum_sell` decimal(18,4),
  `type` varchar(50),
  `ver_date` datetime
);

-- ShopExchange.cs:390
CREATE TABLE IF NOT EXISTS `wlface` (
  `corpid` varchar(50),
  `code` varchar(50),
  `depart` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `tbname` varchar(50)
);

-- SQLDbConnection.ExecuteAndBillIds.cs:601
CREATE TABLE IF NOT EXISTS `system_config_all` (
  `corpid` varchar(50),
  `code` varchar(50),
  `automatism_len` int,
  `message` varchar(4000),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `state` varchar(50),
  `status` int,
  `table_column` varchar(200),
  `table_name` varchar(200),
  `title` varchar(200),
  `type` varchar(50),
  PRIMARY KEY (corpid, code)
);

-- Service.AutoProcess.cs:110
CREATE TABLE IF NOT EXISTS `kd_facct` (
  `code` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `name` varchar(200),
  `spell` varchar(50)
);

-- Action.UploadsAndUpdates.cs:433
CREATE TABLE IF NOT EXISTS `datachange_proclog` (
  `id` varchar(50)
);

-- ShopExchange_prinelix.SendObjects.cs:29
CREATE TABLE IF NOT EXISTS `d_datadel` (
  `corpid` varchar(50),
  `code` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `state` varchar(50),
  `tbname` varchar(50)
);

-- ShopExchange_prinelix.PlatformApi.cs:168
CREATE TABLE IF NOT EXISTS `client_comm` (
  `code` varchar(50),
  `client` varchar(50),
  `organ` varchar(50),
  `price` decimal(18,4)
);

-- named by the code
CREATE TABLE IF NOT EXISTS `vip_integral_pre_chi` (
  `id` varchar(50),
  `amount` decimal(18,4),
  `card_face` varchar(50),
  `card_id` varchar(50),
  `customer_id` varchar(50),
  `id_card` varchar(50),
  `integral` decimal(18,4),
  `integral_all` decimal(18,4),
  `integral_pre` decimal(18,4),
  `kd` varchar(100),
  `money_pre` decimal(18,4),
  `name` varchar(200),
  `remark` varchar(500),
  `state` varchar(50),
  `tick` int,
  `wkq_price` decimal(18,4)
);

-- named by the code
CREATE TABLE IF NOT EXISTS `balance_chi` (
  `corpid` varchar(50),
  `id` varchar(50),
  `kd` varchar(100),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  `occur_sum` decimal(18,4),
  `reced_sum` decimal(18,4),
  `sum_paid` decimal(18,4),
  `tick` int,
  `accountdate` datetime,
  `sum_price` decimal(18,4),
  UNIQUE KEY (nd)
);

-- ShopExchange_prinelix.MauiReports.cs:181
CREATE TABLE IF NOT EXISTS `operator_pur` (
  `operator` varchar(50),
  `organ` varchar(50),
  `state` varchar(50),
  `subapp_id` varchar(50),
  `type` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Catalogue views. The data layer looks objects and columns up in sysobjects/syscolumns the
-- Sybase way (SQLDbConnection.ExecuteAndBillIds.cs ExistsObject "%", SQLDbConnection.TableCopyAndUpload.cs TBColumnExists,
-- ShopExchange_prinelix*.cs, n_eShop.cs) and the backup timer lists databases from sysdatabases
-- (Service.cs:221). Here they are views over information_schema, bound to this database.
-- ---------------------------------------------------------------------------------------------
SET @tiger_db = DATABASE();
SET @tiger_sql = CONCAT('CREATE OR REPLACE VIEW sysobjects AS ',
  'SELECT CONCAT(table_schema, ''.'', table_name) AS id, table_name AS name, ',
  '(CASE WHEN table_type = ''VIEW'' THEN ''V'' ELSE ''U'' END) AS type, table_schema AS dbname ',
  'FROM information_schema.tables WHERE table_schema = ', QUOTE(@tiger_db), ' ',
  'UNION ALL SELECT CONCAT(routine_schema, ''.'', routine_name), routine_name, ',
  '(CASE WHEN routine_type = ''PROCEDURE'' THEN ''P'' ELSE ''FN'' END), routine_schema ',
  'FROM information_schema.routines WHERE routine_schema = ', QUOTE(@tiger_db));
PREPARE tiger_st FROM @tiger_sql;
EXECUTE tiger_st;
DEALLOCATE PREPARE tiger_st;

SET @tiger_sql = CONCAT('CREATE OR REPLACE VIEW syscolumns AS ',
  'SELECT CONCAT(table_schema, ''.'', table_name) AS id, column_name AS name, ordinal_position AS colid, ',
  'data_type AS coltype, column_default, table_name AS tbname, is_nullable AS allow_null ',
  'FROM information_schema.columns WHERE table_schema = ', QUOTE(@tiger_db));
PREPARE tiger_st FROM @tiger_sql;
EXECUTE tiger_st;
DEALLOCATE PREPARE tiger_st;

CREATE OR REPLACE VIEW sysdatabases AS SELECT schema_name AS name FROM information_schema.schemata;

-- ---------------------------------------------------------------------------------------------
-- Stored procedures the code calls. None is defined in the source, so each does only what its
-- name and its callers say, and no more:
--   up_<bill>_verify (corpid, bill id, verifier)  -> marks that bill verified in its header table
--   up_<bill>_rollback (corpid, bill id, operator) -> clears the verification again
--   up_movein_treasurer                            -> marks the bill as booked by the treasurer
--   report/fee procedures                          -> return the columns their callers read (no rows)
--   the rest                                       -> nothing can be read from the code beyond the
--                                                     call, so they do nothing
-- Argument order as the callers pass it; names as_<key>, which GetProcReader(proc, xdic) maps to
-- the request keys.
-- ---------------------------------------------------------------------------------------------
-- SQLDbConnection.TableCopyAndUpload.cs:314 (UpdateTableInfo: busdate, sum_pay, nd)
CREATE TABLE IF NOT EXISTS `pay_record` (
  `busdate` datetime,
  `sum_pay` decimal(18,4),
  `nd` bigint NOT NULL AUTO_INCREMENT,
  UNIQUE KEY (nd)
);

-- n_wms_jderp.cs:127,195 (bills handed to the WMS: id, bill_type, moditime)
CREATE TABLE IF NOT EXISTS `wms_process` (
  `corpid` varchar(50),
  `id` varchar(50),
  `bill_type` varchar(50),
  `moditime` datetime DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

DELIMITER //

-- bills kept in billdata_fath (ShopExchange_prinelix.UpdataToServer.cs:163-165, n_wms_hhsj.cs:372-404, Action.SqlExecution.cs:441-475)
CREATE OR REPLACE PROCEDURE up_accept_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_order_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_move_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_reced_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_lose_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_spill_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_presend_acc_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_presend_use_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_draw_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_stockmodi_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_sendapply_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_itembuy_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE billdata_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //

CREATE OR REPLACE PROCEDURE up_accept_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_reced_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_moveout_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_draw_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_stockmodi_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_lose_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_spill_rollback(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50))
  UPDATE billdata_fath SET verifier = NULL, ver_date = NULL WHERE id = as_id //

-- n_wms_hhsj.cs:753/804: call up_movein_treasurer(corpid, id, 'wms', organ, 'treasurer')
CREATE OR REPLACE PROCEDURE up_movein_treasurer(as_corpid varchar(50), as_id varchar(50), as_operator varchar(50), as_organ varchar(50), as_type varchar(50))
  UPDATE billdata_fath SET treasurer = as_operator, tre_date = now() WHERE id = as_id //

-- price bills kept in adjust_fath (ShopExchange_prinelix.UpdataToServer.cs:160-162, 384-387)
CREATE OR REPLACE PROCEDURE up_msadjust_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE adjust_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_adjustcost_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE adjust_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_agio_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE adjust_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //

CREATE OR REPLACE PROCEDURE up_costadjust_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE costadjust_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_check_up_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE check_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_check_down_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE check_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_check_commit(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE check_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_balance_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE balance_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
CREATE OR REPLACE PROCEDURE up_supply_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE supply_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:678, after writing cardinput_fath/_chi
CREATE OR REPLACE PROCEDURE up_refundment_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE cardinput_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
-- n_onlinepay_prinelix.CouponRechargeAndCards.cs:449, after writing replacecard_fath/_chi
CREATE OR REPLACE PROCEDURE up_replacecard_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE replacecard_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
-- Service.AutoProcess.cs:518, after writing vip_integral_pre_fath/_chi
CREATE OR REPLACE PROCEDURE up_vip_integral_pre_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE vip_integral_pre_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
-- n_onlinepay_prinelix.VipTrafficAndCustomers.cs:432, after writing vip_issue_ifo/vip_issue_dts
CREATE OR REPLACE PROCEDURE up_sendout_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE vip_issue_ifo SET verifier = as_verifier, ver_date = now() WHERE id = as_id //
-- ShopExchange_prinelix.UpdataToServer.cs:138, after writing sell_fath/sell_chi
CREATE OR REPLACE PROCEDURE up_sell_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50))
  UPDATE sell_fath SET verifier = as_verifier, ver_date = now() WHERE id = as_id //

-- verify calls whose bill table the code never names (Action.SqlExecution.cs:427-428, 467)
CREATE OR REPLACE PROCEDURE up_wkqff_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50)) BEGIN END //
CREATE OR REPLACE PROCEDURE up_zgset_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50)) BEGIN END //
CREATE OR REPLACE PROCEDURE up_eshopcomm_verify(as_corpid varchar(50), as_id varchar(50), as_verifier varchar(50)) BEGIN END //

-- Service.AutoProcess.cs:408 execute up_system_process ''
CREATE OR REPLACE PROCEDURE up_system_process(as_parm varchar(200)) BEGIN END //
-- Service.AutoProcess.cs:623/627 execute up_sell_reced|up_sell_acc corpid, busdate, organ, ''
CREATE OR REPLACE PROCEDURE up_sell_reced(as_corpid varchar(50), as_busdate varchar(30), as_organ varchar(50), as_operator varchar(50)) BEGIN END //
CREATE OR REPLACE PROCEDURE up_sell_acc(as_corpid varchar(50), as_busdate varchar(30), as_organ varchar(50), as_operator varchar(50)) BEGIN END //
-- Service.AutoProcess.cs:565 execute up_set_commodity_data corpid, organ, 'system', null, null
CREATE OR REPLACE PROCEDURE up_set_commodity_data(as_corpid varchar(50), as_organ varchar(50), as_operator varchar(50), as_parm4 varchar(200), as_parm5 varchar(200)) BEGIN END //
-- n_onlinepay_prinelix.WeixinVipRegistration.cs:395/447 call up_auto_integral(card_face, resume, -1)
CREATE OR REPLACE PROCEDURE up_auto_integral(as_card_face varchar(50), as_resume varchar(50), as_integral decimal(18,4)) BEGIN END //
-- ShopExchange_prinelix.cs:455 execute up_exchange_process corpid, billid, ''
CREATE OR REPLACE PROCEDURE up_exchange_process(as_corpid varchar(50), as_billid varchar(50), as_parm varchar(200)) BEGIN END //
-- n_eShop.platforms.cs:35 call ex_update_sellinfo()
CREATE OR REPLACE PROCEDURE ex_update_sellinfo() BEGIN END //

-- SQLDbConnection.TableScriptsAndProcReaders.cs:673 execute up_get_alertnum window, op_code: the caller reads one number
CREATE OR REPLACE PROCEDURE up_get_alertnum(as_window varchar(100), as_op_code varchar(50))
  SELECT 0 AS num //

-- Service.FeesAndUploads.cs:125 GetProcJson(proc, {corpid, startdate, enddate, payment}): the caller reads these columns
CREATE OR REPLACE PROCEDURE up_payment_fee_make(as_corpid varchar(50), as_startdate datetime, as_enddate datetime, as_payment varchar(1000))
  SELECT CAST(NULL AS char(50)) AS organ, CAST(NULL AS char(50)) AS provider, CAST(NULL AS char(50)) AS contractid,
         CAST(NULL AS datetime) AS feestart, CAST(NULL AS datetime) AS feeend, CAST(NULL AS char(50)) AS paystyle,
         CAST(NULL AS char(50)) AS state, CAST(NULL AS char(50)) AS payment, CAST(NULL AS char(50)) AS item,
         CAST(NULL AS char(50)) AS no, CAST(NULL AS decimal(18,4)) AS amount, CAST(NULL AS char(50)) AS unit,
         CAST(NULL AS char(50)) AS counttarget, CAST(NULL AS decimal(18,4)) AS target_value,
         CAST(NULL AS decimal(18,4)) AS sum_fee, CAST(NULL AS decimal(18,4)) AS sum_paid, CAST(NULL AS char(50)) AS mark,
         CAST(NULL AS char(200)) AS remark, CAST(NULL AS datetime) AS startdate, CAST(NULL AS datetime) AS enddate,
         CAST(NULL AS char(100)) AS contract_kd
  FROM dual WHERE 1 = 0 //
CREATE OR REPLACE PROCEDURE up_contract_fee_make(as_corpid varchar(50), as_startdate datetime, as_enddate datetime, as_payment varchar(1000))
  SELECT CAST(NULL AS char(50)) AS organ, CAST(NULL AS char(50)) AS provider, CAST(NULL AS char(50)) AS contractid,
         CAST(NULL AS datetime) AS feestart, CAST(NULL AS datetime) AS feeend, CAST(NULL AS char(50)) AS paystyle,
         CAST(NULL AS char(50)) AS state, CAST(NULL AS char(50)) AS payment, CAST(NULL AS char(50)) AS item,
         CAST(NULL AS char(50)) AS no, CAST(NULL AS decimal(18,4)) AS amount, CAST(NULL AS char(50)) AS unit,
         CAST(NULL AS char(50)) AS counttarget, CAST(NULL AS decimal(18,4)) AS target_value,
         CAST(NULL AS decimal(18,4)) AS sum_fee, CAST(NULL AS decimal(18,4)) AS sum_paid, CAST(NULL AS char(50)) AS mark,
         CAST(NULL AS char(200)) AS remark, CAST(NULL AS datetime) AS startdate, CAST(NULL AS datetime) AS enddate,
         CAST(NULL AS char(100)) AS contract_kd
  FROM dual WHERE 1 = 0 //

-- Action.Jalmevik.cs:409 GetProcJson("up_repo_bmjxc", request): the caller reads these columns
CREATE OR REPLACE PROCEDURE up_repo_bmjxc(as_corpid varchar(50), as_startdate datetime, as_enddate datetime)
  SELECT CAST(NULL AS decimal(18,4)) AS sum_zyxs, CAST(NULL AS decimal(18,4)) AS sum_lyxs, CAST(NULL AS decimal(18,4)) AS sum_zlxs,
         CAST(NULL AS decimal(18,4)) AS sum_qc1, CAST(NULL AS decimal(18,4)) AS sum_gj1, CAST(NULL AS decimal(18,4)) AS sum_th1,
         CAST(NULL AS decimal(18,4)) AS sum_dr1, CAST(NULL AS decimal(18,4)) AS sum_dc1, CAST(NULL AS decimal(18,4)) AS sum_ccdz1,
         CAST(NULL AS decimal(18,4)) AS sum_qm1, CAST(NULL AS decimal(18,4)) AS sum_lycb, CAST(NULL AS decimal(18,4)) AS sum_zlcb,
         CAST(NULL AS decimal(18,4)) AS sum_kcdg1, CAST(NULL AS decimal(18,4)) AS sum_kcdd1, CAST(NULL AS decimal(18,4)) AS sum_by1,
         CAST(NULL AS decimal(18,4)) AS sum_bs1, CAST(NULL AS decimal(18,4)) AS sum_py1, CAST(NULL AS decimal(18,4)) AS sum_pk1,
         CAST(NULL AS decimal(18,4)) AS sum_cbcy1
  FROM dual WHERE 1 = 0 //

DELIMITER ;
