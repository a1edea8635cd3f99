-- The service-wide schema of Tiger: database unpointx (load with `mariadb < db/unpointx.sql`).
--   system_config     code='CORPID' rows name the companies the service serves: message is the
--                     six-digit corpid whose database is db<corpid>; the row with corpid='SYSTEM' is the
--                     main one (Service.cs:133, Action.cs:195, n_onlinepay_prinelix.cs:81, Service.ConfigAndTimers.cs ReadServiceList)
--   system_config_fd  per-organ settings, e.g. code='PlateProvider' (Action.cs:722)
--   sys_token         one row per outside provider and company/organ: type is the provider name, the rest
--                     its credentials and settings (Action.cs:729, Service.ConfigAndTimers.cs ReadServiceToken, n_onlinepay*.cs)
--   sys_backup        one row per backup run (Service.cs:390)
--   sysdatabases      the database list the backup timer reads (Service.cs:221)
-- gbk / gbk_chinese_ci: the code opens every session with collation_connection='gbk_chinese_ci'.
SET NAMES utf8mb4;
CREATE DATABASE IF NOT EXISTS unpointx DEFAULT CHARACTER SET gbk COLLATE gbk_chinese_ci;
USE unpointx;

CREATE TABLE IF NOT EXISTS `system_config` (
  `corpid` varchar(50),
  `code` varchar(50),
  `status` int,
  `message` varchar(4000),
  `title` varchar(200),
  PRIMARY KEY (corpid, code)
);

CREATE TABLE IF NOT EXISTS `system_config_fd` (
  `corpid` varchar(50),
  `organ` varchar(50),
  `code` varchar(50),
  `message` varchar(4000),
  PRIMARY KEY (corpid, organ, code)
);

CREATE TABLE IF NOT EXISTS `sys_token` (
  `corpid` varchar(50),
  `organ` varchar(50),
  `type` varchar(50),
  `name` varchar(200),
  `appid` varchar(200),
  `appsecret` varchar(200),
  `secretkey` varchar(200),
  `openid` varchar(200),
  `agentid` varchar(50),
  `partnerid` varchar(50),
  `public_key` text,
  `private_key` text,
  `logid` varchar(50),
  `logpass` varchar(200),
  `parm` varchar(4000),
  `remark` varchar(500)
);

CREATE TABLE IF NOT EXISTS `sys_backup` (
  `busdate` datetime,
  `corpid` varchar(50),
  `organ` varchar(50),
  `appname` varchar(200),
  `workstation` varchar(200),
  `path` varchar(500),
  `dbms` varchar(50),
  `servername` varchar(200),
  `logid` varchar(50),
  `logpass` varchar(200),
  `connectionstring` text,
  `remark` varchar(500)
);

CREATE OR REPLACE VIEW sysdatabases AS SELECT schema_name AS name FROM information_schema.schemata;
