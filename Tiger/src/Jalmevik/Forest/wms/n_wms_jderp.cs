/*
 * Exchanges data between the local database and a remote WMS HTTP API. Init fills the dictionary p
 * with per-item field mappings, ConvertToPriceTag turns one mapping into a SQL select list, and
 * GetSendItemObject runs that select, adding a detail-line query for bill headers, and nests the
 * rows into the JSON shape the API expects. PostToServer passes those rows to PostCommodityInfo,
 * which posts them in batches inside an auth block signed by GenerateSign and judged by
 * GetReturnCode. ReceiveFromServer pages through stock-check orders from the API, builds insert
 * and update statements for the check tables, and runs them all in one transaction at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.wms
{
    /// <summary>
    /// WMS 数据对接
    /// </summary>
    class n_wms_jderp: n_wms  
    {
        /// <summary>
        /// Sets the request content type and the item keys used for sending and receiving; each
        /// send key has a mapping table in Init and a case in GetSendItemObject and
        /// PostCommodityInfo.
        /// </summary>
        public n_wms_jderp()
        {
            // Every request body is the JSON text produced by g.xjson.to_string, so the content
            // type must match it.
            this.ContentType = "application/json"; 
            // Only these four keys are listed here, although reced_fath and sale_fath also have
            // mapping tables and endpoint cases below.
            this.Items = "commodity,accept_fath,stockout_fath,wms_process";
            this.ReceiveItems = "stockmodi_fath" ;
        }

        #region Init
        public override void Init()
        {
            // Each key maps to a list of rows. In each row, "name" is a local column or a
            // parenthesized SQL expression, "target" is the output alias and JSON field name, and
            // "default" is a literal used only when "name" is empty. "remark" is a description and
            // never reaches the SQL. Rows with an empty name and no default are dropped by
            // ConvertToPriceTag, so fields such as shortName never appear in the payload.
            this.p = new g.xdic();
            // Product master fields. barCode falls back to the product code when main_barcode is
            // empty or NULL, and itemType, categoryId and isShelfLifeMgmt are sent as fixed
            // literals.
            p["commodity"] = new List<g.xdic>(){
                new g.xdic { {"name","code"},{"target","itemCode"},{"remark"," 商品编码"}},
                new g.xdic { {"name","name"},{"target","itemName"},{"remark","商品名称"}},
                new g.xdic { {"name",""},{"target","shortName"},{"remark","商品简称"}},
                new g.xdic { {"name",""},{"target","itemType"},{"remark","商品类型"},{"default","ZC"}},
                new g.xdic { {"name","mark"},{"target","brandName"},{"remark","品牌名称"}},
                new g.xdic { {"name",""},{"target","brandCode"},{"remark","品牌编码"}},
                new g.xdic { {"name","(case when ifnull(commodity.main_barcode,'')='' then commodity.code else commodity.main_barcode end)"},{"target","barCode"},{"remark","商品条码"}},
                new g.xdic { {"name",""},{"target","categoryId"},{"remark","分类编码"},{"default","DZ365"}},
                new g.xdic { {"name",""},{"target","categoryName"},{"remark"," 分类名称"}},
                new g.xdic { {"name",""},{"target","grossWeight"},{"remark","毛重"}},
                new g.xdic { {"name",""},{"target","height"},{"remark","高"}},
                new g.xdic { {"name",""},{"target","length"},{"remark","长"}},
                new g.xdic { {"name",""},{"target","netWeight"},{"remark","净重"}},
                new g.xdic { {"name",""},{"target","volume"},{"remark","体积"}},
                new g.xdic { {"name",""},{"target","width"},{"remark","宽"}},
                new g.xdic { {"name","price"},{"target","retailPrice"},{"remark","实际价格"}},
                new g.xdic { {"name",""},{"target","stockUnit"},{"remark","单位"}},
                new g.xdic { {"name",""},{"target","supplierCode"},{"remark","供应商编码"}},
                new g.xdic { {"name",""},{"target","supplierName"},{"remark"," 供应商名称"}},
                new g.xdic { {"name","producer"},{"target","originAddress"},{"remark","  原产地"}},
                new g.xdic { {"name",""},{"target","remark"},{"remark"," 备注"}},
                new g.xdic { {"name",""},{"target","isShelfLifeMgmt"},{"remark","   是否保质期管理"},{"default","Y"}},
                new g.xdic { {"name",""},{"target","shelfLife"},{"remark"," 保质期时长"}},
                new g.xdic { {"name",""},{"target","adventLifecycle"},{"remark","   保质期临期预警"}},
                new g.xdic { {"name",""},{"target","isBatchMgmt"},{"remark"," 是否批次管理"}},
                new g.xdic { {"name","moditime"},{"target","updateTime"},{"remark"," 更新时间"}},
                new g.xdic { {"name","recdate"},{"target","createTime"},{"remark"," 创建时间"}}
            };
            // Inbound bill header. id is selected twice: "id" is used to match detail lines and is
            // also sent, and entryOrderCode carries the same value for the API. The warehouseCode
            // mapped from import is overwritten later in GetSendItemObject.
            p["accept_fath"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","id"},{"target","entryOrderCode"},{"remark","入库单号"}},
                new g.xdic { {"name",""},{"target","orderType"},{"remark","单据类型"},{"default","CGRK"}},
                new g.xdic { {"name",""},{"target","ownerCode"},{"remark","货主编码"}},
                new g.xdic { {"name",""},{"target","ownerName"},{"remark","货主名称"}},
                new g.xdic { {"name","provider"},{"target","supplierCode"},{"remark","供应商编码"}},
                new g.xdic { {"name",""},{"target","supplierName"},{"remark","供应商名称"}},
                new g.xdic { {"name","import"},{"target","warehouseCode"},{"remark","仓库编码"}},
                new g.xdic { {"name",""},{"target","warehouseName"},{"remark","仓库名称"}},
                new g.xdic { {"name","remark"},{"target","remark"},{"remark","备注"}}
            };
            // Detail lines for accept_fath. GetSendItemObject finds this table by replacing
            // "_fath" with "_chi" in the header key, so the naming pair must stay in step. "id"
            // links each line to its header.
            p["accept_chi"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","nd"},{"target","orderLineNo"},{"remark","行号"}},
                new g.xdic { {"name","code"},{"target","itemCode"},{"remark","商品编码"}},
                new g.xdic { {"name","amount"},{"target","planQty"},{"remark","计划入库数量"}},
                new g.xdic { {"name",""},{"target","unit"},{"remark","单位"}},
                new g.xdic { {"name","costprice"},{"target","purchasePrice"},{"remark","采购价格"}}
            };
            // Return-order header; it takes warehouseCode from the export column, and orderType is
            // a fixed literal.
            p["reced_fath"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","id"},{"target","returnOrderCode"},{"remark","入库单号"}},
                new g.xdic { {"name",""},{"target","orderType"},{"remark","单据类型"},{"default","XTRK"}},
                new g.xdic { {"name",""},{"target","ownerCode"},{"remark","货主编码"}},
                new g.xdic { {"name",""},{"target","ownerName"},{"remark","货主名称"}},
                new g.xdic { {"name","export"},{"target","warehouseCode"},{"remark","仓库编码"}},
                new g.xdic { {"name",""},{"target","warehouseName"},{"remark","仓库名称"}},
                new g.xdic { {"name","remark"},{"target","remark"},{"remark","备注"}}
            };
            // Return-order lines; inventoryType is always the literal in its default, because the
            // row has no source column.
            p["reced_chi"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","nd"},{"target","orderLineNo"},{"remark","行号"}},
                new g.xdic { {"name","code"},{"target","itemCode"},{"remark","商品编码"}},
                new g.xdic { {"name","amount"},{"target","planQty"},{"remark","计划入库数量"}},
                new g.xdic { {"name",""},{"target","inventoryType"},{"remark","采购价格"},{"default","ZP"}}
            };
            // Delivery-order header, with the same layout as reced_fath but sending
            // deliveryOrderCode and a different orderType literal.
            p["sale_fath"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","id"},{"target","deliveryOrderCode"},{"remark","入库单号"}},
                new g.xdic { {"name",""},{"target","orderType"},{"remark","单据类型"},{"default","JYCK"}},
                new g.xdic { {"name",""},{"target","ownerCode"},{"remark","货主编码"}},
                new g.xdic { {"name",""},{"target","ownerName"},{"remark","货主名称"}},
                new g.xdic { {"name","export"},{"target","warehouseCode"},{"remark","仓库编码"}},
                new g.xdic { {"name",""},{"target","warehouseName"},{"remark","仓库名称"}},
                new g.xdic { {"name","remark"},{"target","remark"},{"remark","备注"}}
            };
            // batchCode comes from the acceptid column. Its empty default is never used, because
            // ConvertToPriceTag reads defaults only when name is empty.
            p["sale_chi"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","nd"},{"target","orderLineNo"},{"remark","行号"}},
                new g.xdic { {"name","code"},{"target","itemCode"},{"remark","商品编码"}},
                new g.xdic { {"name","amount"},{"target","planQty"},{"remark","计划入库数量"}},
                new g.xdic { {"name",""},{"target","inventoryType"},{"remark","采购价格"},{"default","ZP"}},
                new g.xdic { {"name","acceptid"},{"target","batchCode"},{"remark","采购价格"},{"default",""}}
            };
            // Stock-out header. The "import" alias is filled by a subquery that turns the
            // receiving department code into its sys_depart name, and GetSendItemObject later
            // copies it into receiverInfo.name.
            p["stockout_fath"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","id"},{"target","deliveryOrderCode"},{"remark","入库单号"}},
                new g.xdic { {"name",""},{"target","orderType"},{"remark","单据类型"},{"default","QTCK"}},
                new g.xdic { {"name",""},{"target","ownerCode"},{"remark","货主编码"}},
                new g.xdic { {"name",""},{"target","ownerName"},{"remark","货主名称"}},
                new g.xdic { {"name","export"},{"target","warehouseCode"},{"remark","仓库编码"}},
                new g.xdic { {"name","(select sys_depart.name from sys_depart where sys_depart.code=stockout_fath.import)"},{"target","import"},{"remark","收货门店名称"}},
                new g.xdic { {"name",""},{"target","warehouseName"},{"remark","仓库名称"}},
                new g.xdic { {"name","remark"},{"target","remark"},{"remark","备注"}}
            };
            // Stock-out lines, with the same fields as sale_chi.
            p["stockout_chi"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","id"},{"remark","入库单号"}},
                new g.xdic { {"name","nd"},{"target","orderLineNo"},{"remark","行号"}},
                new g.xdic { {"name","code"},{"target","itemCode"},{"remark","商品编码"}},
                new g.xdic { {"name","amount"},{"target","planQty"},{"remark","计划入库数量"}},
                new g.xdic { {"name",""},{"target","inventoryType"},{"remark","采购价格"},{"default","ZP"}},
                new g.xdic { {"name","acceptid"},{"target","batchCode"},{"remark","采购价格"},{"default",""}}
            };
            // Cancellation records. orderType is derived from bill_type by the CASE expression,
            // and any bill_type not listed in it yields NULL.
            p["wms_process"] = new List<g.xdic>(){
                new g.xdic { {"name","id"},{"target","orderCode"},{"remark","入库单号、出库单号"}},
                new g.xdic { {"name","(case when bill_type in ('商品配送单','商品调拨单','商品退库单') then 'DBCK' when bill_type='商品退货单' then 'CGTH' when bill_type in ('商品验收单','商品报溢单','库存修正单') then 'CGRK' when bill_type in ('商品报损单','内部邻用单') then 'CGRK' end)"},{"target","orderType"},{"remark","单据类型"}},
                new g.xdic { {"name",""},{"target","ownerCode"},{"remark","货主编码"}},
                new g.xdic { {"name",""},{"target","cancelReason"},{"remark","取消原因"}}
            };
        }

        /// <summary>
        /// 组合转换后的SQL语句
        /// </summary>
        public virtual string ConvertToPriceTag(string as_item)
        {
            // Builds one "source as target," fragment per mapping row. For example, with as_item
            // "commodity", {name "code", target "itemCode"} gives "commodity.code as itemCode,"
            // and {name "", target "itemType", default "ZC"} gives "'ZC' as itemType,".
            System.Text.StringBuilder lstr_return = new System.Text.StringBuilder();
            string ls_source = string.Empty;
            List<g.xdic> lxdic_row = null;
            // The "as" cast yields null when the stored value is not a List<g.xdic>, and callers
            // treat a null or empty result as nothing to send.
            lxdic_row = this.p[as_item] as List<g.xdic>;
            if (lxdic_row == null)
                return null;    // 传进来的item没有转换关系
            foreach (g.xdic row in lxdic_row)
            {
                // Rows without a target cannot be aliased, so they are skipped.
                if (row.GetString("target") == string.Empty) continue;// 没有目标为空 跳过此循环
                // An empty name with an empty default means the field has no value at all, so no
                // column is emitted for it.
                if (row.GetString("name") == string.Empty)//原始名称为空，说明预设值使用
                {
                    if (row.GetString("default") == string.Empty)
                        continue;
                }
                // A name starting with "(" is a complete SQL expression that qualifies its own
                // columns, so it is emitted without the table prefix.
                if (row.GetString("name").StartsWith("("))
                {
                    ls_source = row.GetString("name") + " as " + row.GetString("target") + ",";
                }
                else if (row.GetString("name") != string.Empty)
                {
                    // Plain column names are prefixed with as_item, which callers use as the table
                    // alias in their FROM clause, for example "from billdata_fath accept_fath".
                    ls_source = as_item + "." + row.GetString("name") + " as " + row.GetString("target") + ",";
                }
                else
                {
                    // Only default-valued rows reach this branch, and the default is emitted as a
                    // quoted string literal.
                    ls_source = "'" + row.GetString("default") + "' as " + row.GetString("target") + ",";
                }
                // Each fragment ends with a comma plus AppendLine's newline. The following trim of
                // three characters therefore removes the last ",\r\n" when the newline is CR LF.
                // If no row produced a fragment, the length would become negative, and setting it
                // raises ArgumentOutOfRangeException.
                lstr_return.AppendLine(ls_source);
            }
            //去掉最后一个逗号
            lstr_return.Length = lstr_return.Length - 3;
            return lstr_return.ToString();
        }

        /// <summary>
        /// 获取发送各环节相应的对像对像
        /// </summary>
        public object GetSendItemObject(IForestConnection sc, string as_item, string as_organ, string as_lastdate)
        {
            // Returns a flat row list for commodity and wms_process. For bill keys it returns one
            // nested object per header with its lines attached, or null when no mapping exists.
            string ls_sql = string.Empty;
            List<g.xdic> lxdic_ds = null;             //发送数据集	
            string ls_tag = string.Empty;           //查询语句的标签字段
            string ls_id = string.Empty;              //查询语句的标签字段
            List<g.xdic> lxdic_ds_chi = null;         //发送数据集 子表
            List<g.xdic> lxdic_ds_return = null;      //发送数据集 return
            string ls_org = string.Empty;           //单据归属门店

            // commodity and wms_process return from inside the switch. accept_fath and
            // stockout_fath only set the extra filter ls_tag and fall through to the shared bill
            // query, and any other key falls through with no extra filter.
            switch (as_item)
            {
                case "commodity":
                    ls_sql = this.ConvertToPriceTag(as_item);
                    if (string.IsNullOrEmpty(ls_sql))
                        return null;
                    // {0} becomes as_lastdate, so only products modified since the last sync are
                    // read, and products with an empty name are excluded.
                    ls_sql = "select " + ls_sql + " from " + as_item + " where moditime>='{0}' and ifnull(name,'')<>'' ";
                    ls_sql = string.Format(ls_sql, as_lastdate);
                    return lxdic_ds = sc.GetSQLJSon(ls_sql);
                case "wms_process":
                    ls_sql = this.ConvertToPriceTag(as_item);
                    if (string.IsNullOrEmpty(ls_sql))
                        return null;
                    ls_sql = "select " + ls_sql + " from " + as_item + " where moditime>='{0}' ";
                    // Drops cancellation records whose bill, matched on both id and bill_type,
                    // already has a non-empty verifier in billdata_fath.
                    ls_sql += " and not exists(select 1 from billdata_fath where billdata_fath.id=wms_process.id and billdata_fath.bill_type=wms_process.bill_type and ifnull(billdata_fath.verifier,'')<>'') ";
                    ls_sql = string.Format(ls_sql, as_lastdate);
                    return lxdic_ds = sc.GetSQLJSon(ls_sql);
                // Inbound bills must have a verifier. Listed receiving bill types must have an
                // import department that belongs to the organization stored under system_config
                // code 'MS', and stock-correction bills qualify only with that export department,
                // acc = 1 and a manager other than 'wms'.
                case "accept_fath":
                    //入库的单子，收货方必须是本公司所属部门
                    ls_tag = string.Format(" and ifnull(verifier,'')<>'' and ((bill_type in ('商品验收单','商品退库单','商品配送单','商品调拨单','内部退货单','商品报溢单') and import in (select sys_depart.code from sys_depart,system_config where system_config.code='MS' and sys_depart.organ_code=system_config.message))" +
                        "\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tor (bill_type in ('库存修正单') and export in (select sys_depart.code from sys_depart,system_config where system_config.code='MS' and sys_depart.organ_code=system_config.message) and acc=1 and manager<>'wms')) ");
                    break;
                // Outbound bills must have a verifier and belong to the organization stored under
                // system_config code 'MS'. Stock-correction bills also need acc = -1 and a manager
                // other than 'wms'.
                case "stockout_fath":
                    //出库的单子，必须在门店中找，移库的必须在仓库中进行发送 2020-4-20补充：如果此单据被取消了，也会进入该查询条件 and ifnull(reced_fath.cancellation,'')=''
                    ls_tag = string.Format(" and ifnull(verifier,'')<>'' and ((bill_type in ('商品退货单','商品调拨单','商品配送单','商品报损单','商品退货单','商品批发配送单') and organ_code=(select message from system_config where code='MS'))" +
                        "\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tor (bill_type in ('库存修正单') and organ_code=(select message from system_config where code='MS') and acc=-1 and manager<>'wms'))");
                    break;
            }
            ls_sql = ConvertToPriceTag(as_item);
            if (string.IsNullOrEmpty(ls_sql))
                return null;
            // Headers are read from billdata_fath aliased as the item key, so the mapped
            // "accept_fath.id"-style columns resolve. Rows are limited by moditime and by a fixed
            // busdate lower bound.
            ls_sql = "select " + ls_sql + " from billdata_fath " + as_item + " where moditime>='{0}' and busdate>='2024-11-27'  ";
            ls_sql = string.Format(ls_sql, as_lastdate);
            // The tag is appended after string.Format has run, so it is not subject to placeholder
            // substitution.
            if(ls_tag!=string.Empty) ls_sql += ls_tag;
            //查询头数据
            lxdic_ds = sc.GetSQLJSon(ls_sql);
            //查询行数据
            ls_id = "'" + string.Join("','", lxdic_ds.Select(row => row.GetString("id"))) + "'";
            // Header ids are quoted and comma-joined, so ids A1 and A2 give "'A1','A2'". With no
            // headers the list is "''", and the detail query then matches nothing.
            ls_sql = ConvertToPriceTag(as_item.Replace("_fath", "_chi"));
            ls_sql = "select " + ls_sql + " from billdata_chi " + as_item.Replace("_fath", "_chi") + " where id in (" + ls_id + ")";
            // Detail lines for all headers are fetched in one query and grouped in memory below.
            lxdic_ds_chi = sc.GetSQLJSon(ls_sql);
            lxdic_ds_return = new List<g.xdic>();
            //开始组织行和头的关系
            foreach (g.xdic rs in lxdic_ds)
            {
                // Owner and warehouse codes come from sys_token and replace whatever the select
                // produced for these fields.
                rs["ownerCode"] = sys_token.GetString("PartnerID");//货主编码
                rs["warehouseCode"] = sys_token.GetString("OpenID");//仓库编码
                //查询行关系
                List<g.xdic> lxdic_rowcs = lxdic_ds_chi.FindAll(row => row.GetString("id") == rs.GetString("id"));
                // Lines belonging to this header were picked just above by comparing the "id"
                // field of each line with the header's id.
                g.xdic lxdic_row = new g.xdic();
                // Each case wraps the header under the API's root name (entryOrder, returnOrder or
                // deliveryOrder) and puts the lines under orderLines.orderLine. A key with no case
                // here adds nothing to the result.
                switch (as_item)
                {
                    case "accept_fath":
                        lxdic_row = new g.xdic { { "entryOrder", rs } };
                        lxdic_row["orderLines"] = new g.xdic { { "orderLine", lxdic_rowcs } };
                        lxdic_ds_return.Add(lxdic_row);
                        break;
                    case "reced_fath":
                        lxdic_row = new g.xdic { { "returnOrder", rs } };
                        lxdic_row["orderLines"] = new g.xdic { { "orderLine", lxdic_rowcs } };
                        lxdic_ds_return.Add(lxdic_row);
                        break;
                    case "sale_fath":
                        lxdic_row = new g.xdic { { "deliveryOrder", rs } };
                        lxdic_row["orderLines"] = new g.xdic { { "orderLine", lxdic_rowcs } };
                        lxdic_ds_return.Add(lxdic_row);
                        break;
                    case "stockout_fath":
                        // The store name selected into the "import" alias becomes the receiver
                        // name the stock-out API reads.
                        rs["receiverInfo"] = new g.xdic { { "name", rs.GetString("import") } };
                        lxdic_row = new g.xdic { { "deliveryOrder", rs } };
                        lxdic_row["orderLines"] = new g.xdic { { "orderLine", lxdic_rowcs } };
                        lxdic_ds_return.Add(lxdic_row);
                        break;
                }
            }
            return lxdic_ds_return;
        }

        /// <summary>
        /// 发送数据至WMS
        /// </summary>
        /// <returns></returns>
        public override void PostToServer(string ls_item, object obj1, string as_lastdate = "")
        {
            List<g.xdic> lxdic_Item = null;       //待传输单据
            bool lb_ret = false;                //发送结果

            // A null result, from an unmapped key, leaves PostCommodityInfo's loop unrun, so
            // nothing is posted.
            lxdic_Item = GetSendItemObject(this.sqlconn, ls_item, this.organ, as_lastdate) as List<g.xdic>;

            lb_ret = this.PostCommodityInfo(ls_item, lxdic_Item, as_lastdate);
            // In the shown code, PostCommodityInfo reports failures by throwing, and those
            // exceptions propagate to the caller unchanged.
            if (!lb_ret)
                throw new Exception("数据传输失败!");

            //完毕 结束此方法
            return;
        }

        /// <summary>
        /// 传输商品档案至WMS, 必须保证code没有空值
        /// </summary>
        /// <param name="CommodityInfo"></param>
        /// <returns></returns> 
        public bool PostCommodityInfo(string as_item, List<g.xdic> CommodityInfo, string as_lastdate)
        {
            string ret = string.Empty;                  //执行返回结果
            string ls_item = string.Empty;              //传输地址
            string data_str = string.Empty;             //序列化JSON后的交易信息
            bool is_ret = false;                      //交易是否成功完毕
            string ls_statePath = string.Empty;         //保存传输交易状态至文件， 配合程序中断后的数据恢复
            string ls_nonce = string.Empty;             //32位随机字符
            string ls_timestamp = string.Empty;         //13位时间戳，精度毫秒
            string ls_signMethod = string.Empty;        //当前固定值：md5
            string ls_event = string.Empty;             //事件名称：分批业务名称
            string ls_sign = string.Empty;              //根据自己token  计算签名值
            g.xdic dic = null;
            object objdata = null;              //传输对象
            int li_gap = 0;                     //上传起始跳跃值
            g.xdic jsonhead = new g.xdic();

            // Products go 100 per request and bills 10 per request.
            int limitNumber = as_item == "commodity" ? 100 : 10;//如果是商品单级，每次最大值是100；单据数据，限制每次发送10笔
            g.xdic itemdic=new g.xdic();
            //不断的循环上传数据，直到没有数据的时候退出方法!
            while (CommodityInfo != null && CommodityInfo.Count > 0)
            {
                // li_gap is the offset of the next batch. With 23 bills and a limit of 10, the
                // batches start at 0, 10 and 20 with sizes 10, 10 and 3, and the fourth Skip(30)
                // is empty and ends the loop.
                var prs_newItemList = CommodityInfo.Skip(li_gap).Take(limitNumber);
                ///上传对象不能为空或0
                if (prs_newItemList == null
                    || prs_newItemList.Count() == 0)
                {
                    break;
                }
                itemdic = new g.xdic();
                if (prs_newItemList != null && prs_newItemList.Count() > 0)
                {
                    // Each case picks the endpoint path, sets the payload and advances the offset.
                    // The base URL from sys_token "parm" is prepended after the switch.
                    switch (as_item)
                    {
                        case "commodity":
                            ls_item = "/api/open/singleItemSynchronize";
                            itemdic["ownerCode"]= sys_token.GetString("PartnerID");
                            // Products are sent wrapped with the ownerCode, while bill batches are
                            // sent as the bare list of nested order objects.
                            itemdic["items"] = prs_newItemList;
                            objdata = itemdic;
                            li_gap += limitNumber;
                            break;
                        case "accept_fath":
                            ls_item= "/api/open/entryOrderCreate";
                            objdata = prs_newItemList;
                            li_gap += limitNumber;
                            break;
                        case "reced_fath":
                            ls_item = "/api/open/returnOrderCreate";
                            objdata = prs_newItemList;
                            li_gap += limitNumber;
                            break;
                        case "sale_fath":
                            ls_item = "/api/open/deliveryOrderCreate";
                            objdata = prs_newItemList;
                            li_gap += limitNumber;
                            break;
                        case "stockout_fath":
                            ls_item = "/api/open/stockOutCreate";
                            objdata = prs_newItemList;
                            li_gap += limitNumber;
                            break;
                        case "wms_process":
                            ls_item = "/api/open/ordersCancel";
                            objdata = prs_newItemList;
                            li_gap += limitNumber;
                            break;
                    }
                    //合成最终请求地址
                    ls_item = sys_token.GetString("parm").Trim() + ls_item;
                }
                //开始准备静态头参数
                jsonhead = new g.xdic();
                // The auth block is rebuilt for every batch so that each request gets a new nonce
                // and timestamp before signing.
                jsonhead["appKey"] = sys_token.GetString("APPID");
                jsonhead["nonce"] = g.xapi.nonce();
                // Three zeros are appended to the unixtime value to fill the timestamp field.
                jsonhead["timestamp"] = g.xapi.unixtime(DateTime.Now).ToString()+"000";
                jsonhead["version"] = "2.0";
                // GenerateSign removes any existing "sign" entry before hashing, so the signature
                // covers only appKey, nonce, timestamp and version.
                ls_sign = this.GenerateSign(jsonhead, sys_token.GetString("SecretKey"));
                jsonhead["sign"] = ls_sign;
                // The request body is {auth, data}, where data is the product wrapper or the bill
                // list chosen above.
                g.xdic lxdic_head = new g.xdic { { "auth", jsonhead }, { "data", objdata } };

                // The state file name combines the type name, the item key and the current time to
                // the millisecond, so each batch gets its own file under Temp.
                try
                {
                    //开启状态保存文件
                    ls_statePath = Jalmevik.NoName.ApplicationPath + "\\Temp\\wms_" + this.GetType().ToString().ToLower() + "_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    //序列化对象为JSON字符串
                    data_str = g.xjson.to_string(lxdic_head);

                    //发送请求
                    ret = n_httpobject.GetWebMethodResult(ls_item, "POST", null, data_str, null, ContentType);
                    dic = g.xjson.to_object(ret) as g.xdic;
                    // Success is judged by GetReturnCode, which also accepts an "already exists"
                    // rejection. Any other result throws with the server's message.
                    if ((this.GetReturnCode(ret) as g.xdic).GetString("ReturnCode") != "0")
                        throw new Exception(dic.GetString("message"));
                }
                catch (Exception ex)
                {
                    // The error text replaces the response, so the state file written in finally
                    // records why the batch failed.
                    ret = ex.Message;
                    throw ex;
                }
                finally
                {
                    try
                    {
                        // Writes the URL, the request JSON and the response or error. Failure to
                        // write is ignored so that it cannot hide the real result.
                        System.IO.File.WriteAllText(ls_statePath, (ls_item + "\r\n\r\n") + data_str + "\r\n\r\n" + ret);
                    }
                    catch
                    {
                    }
                }
            }
            // Reached only after an empty batch ends the loop, because every failed batch throws.
            return true;
        }
        #endregion Init

        /// <summary>
        /// 接收WMS发回的实盘单数据
        /// </summary>
        /// <returns></returns>
        public override void ReceiveFromServer(string as_lastdate, string as_nowdate)
        {
            string sql_run = string.Empty;          //传输的SQL
            string ret = string.Empty;              //请求返回值
            StringBuilder sb_runTrans = new StringBuilder();//记载要批量执行的SQL
            // Page number for the query, starting at 1 and increased after each processed page.
            int li_gap = 1;                         //上传起始跳跃值
            string url = "/api/open/findCheckStockOrderByPage"; //请求地址
            List<g.xdic> getList = null;      //接收后的保存结果
            g.xdic ljsonResult = null;          //发送前的交易数据
            string ls_nonce = string.Empty;             //32位随机字符
            string ls_timestamp = string.Empty;         //13位时间戳，精度毫秒
            string ls_signMethod = string.Empty;        //当前固定值：md5
            string ls_event = string.Empty;             //事件名称：分批业务名称
            string ls_sign = string.Empty;              //根据自己token  计算签名值
            string ls_sendstate = string.Empty;         //发送数据状态保存
            string ls_jsonStr = string.Empty;           //发送数据
            string ls_getResult = string.Empty;         //返回数据结果
            string ls_bill_id= string.Empty;            //单据ID
            int li_minus = 0;                           //数量正负值
            g.xdic itempram = null;           //输入数据
            g.xdic lxdic_data = null;                 //交易数据
            g.xdic lxdic_ajson = null;                //头部数据
            List<string> ls_getResultArray = new List<string>();
            g.xdic jsonObj = new g.xdic();

            //待请求地址组装
            itempram = new g.xdic();
            // The query asks for the owner's stock-check orders between the two times, 100 per
            // page.
            itempram["ownerNo"] = sys_token.GetString("PartnerID");
            itempram["startTime"] = as_lastdate;
            itempram["endTime"] = as_nowdate;
            itempram["pageSize"] = 100;
            url = sys_token.GetString("parm").Trim() + url;

            // Pages are fetched until one has no data object or no records. Each page gets a
            // freshly signed auth block.
            while (true)
            {
                lxdic_ajson = new g.xdic();
                lxdic_ajson["appKey"] = sys_token.GetString("APPID");
                lxdic_ajson["nonce"] = g.xapi.nonce();
                lxdic_ajson["timestamp"] = g.xapi.unixtime(DateTime.Now).ToString() + "000";
                lxdic_ajson["version"] = "2.0";
                ls_sign = this.GenerateSign(lxdic_ajson, sys_token.GetString("SecretKey"));
                lxdic_ajson["sign"] = ls_sign;
                itempram["page"] = li_gap;
                g.xdic lxdic_head = new g.xdic { { "auth", lxdic_ajson }, { "data", itempram } };
                try
                {
                    //开启状态保存文件
                    ls_sendstate = Jalmevik.NoName.ApplicationPath + "\\Temp\\wms_" + this.GetType().ToString().ToLower() + "_check_fath_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    //序列化参数为JSON字符串
                    ls_jsonStr = g.xjson.to_string(lxdic_head);
                    ls_getResult = n_httpobject.GetWebMethodResult(url, "POST", null, ls_jsonStr, null, ContentType);
                    jsonObj = g.xjson.to_object(ls_getResult) as g.xdic;
                    // This endpoint requires code "200" exactly, with no "already exists"
                    // allowance.
                    if (jsonObj.GetString("code")!="200")
                        throw new Exception(jsonObj.GetString("message"));
                    //获取data
                    lxdic_data = jsonObj["data"] as g.xdic;
                    if (lxdic_data == null)
                        break;
                    // "records" must deserialize as object[]; anything else ends paging as if it
                    // were empty.
                    object[] las_rows = lxdic_data["records"] as object[];
                    if (las_rows == null || las_rows.Length == 0)
                        break;
                    foreach (g.xdic row in las_rows)
                    {
                        object[] row_detail = row["itemDtoList"] as object[];                        
                        // Orders without item lines are skipped before a local bill id is
                        // allocated.
                        if (row_detail == null || row_detail.Count() <= 0)
                            continue;

                        Console.WriteLine(g.xjson.to_string(row_detail));

                        //然后生成实盘单号
                        ls_bill_id = this.sqlconn.GetServerBillid(corpid, "bill_015",g.xapi.right(organ, 2)+ "SP", 10);
                        // A local bill id is allocated per order, with a prefix built from the
                        // last two characters of organ plus "SP", and an empty id aborts the whole
                        // receive.
                        if (ls_bill_id == string.Empty) throw new Exception("生成实盘单单号失败!");

                        //单据头
                        row["corpid"] = corpid;
                        // The received order is reused as the local header row, and its id is
                        // replaced by the local bill id so that lines and header share it.
                        row["id"] = ls_bill_id;
                        row["organ"] = organ;
                        row["import"] = "9901";
                        // busdate is stored as a yyyy-MM-dd string and is later read back with
                        // GetDateTime for the stock statements.
                        row["busdate"] = row.GetDateTime("checkStockTime").ToString("yyyy-MM-dd");
                        row["verifier"] = "wms";
                        row["operator"] = "wms";
                        row["recdate"] = System.DateTime.Now;
                        row["acctype"] = "A";
                        row["ver_date"] = System.DateTime.Now;
                        row["bill_type"] = "商品实盘单";
                        row["organ_code"] = organ;
                        // checkStockType "20" makes the counted quantity subtract from book stock,
                        // and any other value adds it. For example, with shop stock 50 and a count
                        // of 3, type "20" gives 47 and other types give 53.
                        li_minus = row.GetString("checkStockType")== "20" ? -1 : 1;
                        //单据内容
                        //开始循环单据体
                        foreach (g.xdic row_chi in row_detail)
                        {
                            //单据内容
                            row_chi["corpid"] = corpid;
                            // The line id is set to the local bill id before kd is built, so kd
                            // becomes the bill id, a comma and the item code.
                            row_chi["id"] = ls_bill_id;
                            row_chi["line_no"] = 0;
                            row_chi["organ"] = organ;
                            // Maps the WMS goods number and counted quantity onto the local code
                            // and amount columns.
                            row_chi["code"] = row_chi["goodsNo"];
                            row_chi["barcode"] = "";
                            row_chi["amount"] = row_chi["checkStockNum"];
                            row_chi["startdate"] = row.GetDateTime("checkStockTime");
                            row_chi["enddate"] = row.GetDateTime("checkStockTime");
                            row_chi["kd"] = row_chi.GetString("id") + "," + row_chi.GetString("code");
                            row_chi["tick"] = 100;
                        }
                        //生成语句
                        sql_run = ForestJson.to_sql(row_detail, "check_chi", "insert", "corpid,id,code,barcode,amount,kd,tick", "", ";");
                        // Line inserts come first so that the following updates, which filter on
                        // check_chi.id, find the new rows.
                        sb_runTrans.AppendLine(sql_run);
                        //更新备货
                        sql_run = string.Format(@"update check_chi inner join shop_stock on shop_stock.code=check_chi.code and shop_stock.organ='{1}'
									set check_chi.stock_amou=shop_stock.amount,
										check_chi.amount=shop_stock.amount + (check_chi.amount * {2})
									where check_chi.id='{0}';", ls_bill_id, organ, li_minus);
                        // The update just built sets stock_amou to the current shop stock and
                        // rewrites amount as stock plus the signed count. Lines whose code has no
                        // shop_stock row in this organ keep the raw count, because the inner join
                        // skips them.
                        sb_runTrans.AppendLine(sql_run);
                        //更新进价售价条码
                        sql_run = string.Format(@"update check_chi inner join commodity on commodity.code=check_chi.code
									set check_chi.costprice=commodity.costprice,
										check_chi.price=commodity.price,
										check_chi.barcode=ifnull(commodity.main_barcode,'')
									where check_chi.id='{0}';", ls_bill_id);
                        // Cost, price and barcode are filled from commodity before the
                        // check_stock_cur insert, which multiplies amount by these prices.
                        sb_runTrans.AppendLine(sql_run);
                        //生成语句
                        sql_run = ForestJson.to_sql(row, "check_fath", "insert", "corpid,id,organ,import,busdate,verifier,operator,recdate,acctype,ver_date,bill_type,organ_code", "", ";");
                        // The header insert follows its lines in the same batch of statements.
                        sb_runTrans.AppendLine(sql_run);
                        //插入盘点库存表
                        sql_run =string.Format(@"insert into check_stock_cur(corpid,busdate,organ,depart,code,check_amou,check_cost,check_price,kd)
							select 
								check_chi.corpid,
								'{1}' as busdate,
								'{2}' as organ,
								'卖场' as depart,
								check_chi.code,
								check_chi.amount as check_amou,
								check_chi.amount*check_chi.costprice as check_cost,
								check_chi.amount*check_chi.price as check_price,
								check_chi.kd
							from check_chi
							where check_chi.id='{0}';", ls_bill_id, row.GetDateTime("busdate").ToString("yyyy-MM-dd"), organ);
                        // Copies the lines into check_stock_cur with cost and sale totals computed
                        // as amount times price. depart starts as the placeholder text that a
                        // later update replaces.
                        sb_runTrans.AppendLine(sql_run);
                        //更新实盘表成本额和金额，账务金额
                        sql_run= string.Format(@"update check_stock_cur inner join (select organ,depart,code,sum(amount) as amount,sum(sum_cost) as sum_cost,sum(sum_price) as sum_price from cur_stock where organ='{1}' group by organ,depart,code) as a1 on a1.code=check_stock_cur.code and a1.organ=check_stock_cur.organ
								set check_stock_cur.stock_amou=a1.amount,
									check_stock_cur.stock_sum=a1.sum_cost,
									check_stock_cur.stock_price=a1.sum_price
								where check_stock_cur.busdate='{0}';", row.GetDateTime("busdate").ToString("yyyy-MM-dd"), organ);
                        // Book quantity and value are summed from cur_stock per organ, depart and
                        // code, and applied to every check_stock_cur row of that busdate, not only
                        // this bill's rows.
                        sb_runTrans.AppendLine(sql_run);
                        //更新卖场编码
                        sql_run= string.Format(@"update check_stock_cur inner join sell_data on sell_data.code=check_stock_cur.code and sell_data.organ='{1}'
								set check_stock_cur.depart=sell_data.depart
								where check_stock_cur.busdate='{0}' and check_stock_cur.depart='卖场';", row.GetDateTime("busdate").ToString("yyyy-MM-dd"), organ);
                        // Replaces the placeholder department with the department from sell_data.
                        // Rows with no sell_data match keep the placeholder.
                        sb_runTrans.AppendLine(sql_run);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and appended to the response text for the state file,
                    // and then rethrown. Because the SQL runs only after the loop, a failure means
                    // none of the collected statements execute.
                    g.xerr.save_exception(ex);
                    ls_getResult += "\r\n\r\n" + ex.Message;
                    throw ex;
                }
                finally
                {
                    try
                    {
                        // Records the URL, the request and the response for every page, including
                        // failed ones, and ignores any write error.
                        System.IO.File.WriteAllText(ls_sendstate, (url + "\r\n\r\n") + ls_jsonStr + "\r\n\r\n" + ls_getResult);
                    }
                    catch
                    {
                    }
                }
                li_gap++;
            }
            //执行sqls
            if (sb_runTrans.Length>10)
            {
                // All collected statements run in a single transaction after the last page. The
                // length check skips the call when nothing was collected.
                this.sqlconn.ExecuteTransaction(sb_runTrans.ToString());
            }
        }

        /// <summary>
        /// 签名方法
        /// </summary>
        /// <param name="rq"></param>
        /// <param name="ls_key"></param>
        /// <returns></returns>
        public override string GenerateSign(g.xdic rq, string ls_key)
        {
            // Hashes the secret key, a comma-separated list of appKey, nonce, timestamp and
            // version, and the key again. For key K and values A, N, T and 2.0, the input is
            // "K,A,N,T,2.0,K". The "sign" entry is removed from the caller's dictionary first.
            string ls_ret = string.Empty;   //返回MD5生成后值
            string ls_value = string.Empty; //生成MD5前的值
            string ls_key_md5 = string.Empty; //key的md5值

            rq.Remove("sign");
            ls_value = string.Format(",{0},{1},{2},{3},", rq["appKey"], rq["nonce"], rq["timestamp"], rq["version"]);
            ls_value = ls_key + ls_value + ls_key;
            ls_ret = g.xapi.md5(ls_value);
            return ls_ret;
        }

        /// <summary>
        /// 响应WMS时校验数据正确性
        /// </summary>
        /// <returns></returns>
        public object GetReturnCode(string as_result)
        {
            // Adds "ReturnCode" ("0" for success, "-1" for failure) and "ErrorMessage" to the
            // parsed response so that callers check a single field.
            string ls_data = string.Empty;     //返回data
            g.xdic ajson = null;       //返回JSON对象 
            //解析对象
            try
            {
                ajson = g.xjson.to_object(as_result) as g.xdic;
                // Code 200 counts as success, and so does code 400 whose message contains the
                // already-exists text, so resending an order that the server already holds does
                // not fail the batch.
                ajson["ReturnCode"] = (ajson.GetString("code") == "200"||(ajson.GetString("code") == "400" && ajson.GetString("message").IndexOf("已存在") >= 0)) ? "0" : "-1";//-1表示失败
            }
            catch
            {
                ajson = new g.xdic();
                // Reached when parsing fails or the parsed value is not a g.xdic (null then throws
                // on indexing). The raw text is searched for the resultCode value in either letter
                // case.
                ajson["ReturnCode"] = (as_result.IndexOf("\"resultCode\" : 1001") > 0 || as_result.ToLower().IndexOf("\"resultcode\" : 1001") > 0) ? "0" : "-1";//-1表示失败
            }
            ajson["ErrorMessage"] = ajson["message"] ;
            return ajson;
        }
    }
}
