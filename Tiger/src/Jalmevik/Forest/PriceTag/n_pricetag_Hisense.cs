/*
 * Converts commodity records into batched JSON-ready payloads for a Hisense price-tag service,
 * reads that service's result codes, and loads a client certificate for the requests. The
 * certificate can come from a Base64 PKCS#12 string or from a file path under the application
 * directory. Either way it is opened with __PfxPass, so the password must be set before
 * __private_key or __PfxFile. The loaded certificate is kept in __cer and copied to the inherited
 * cer. GetResultObject rewrites each record in place under the service's field names and groups
 * records 500 per batch. Two static helpers write a P12's certificates to a text file and read the
 * Base64 DER lines back into a collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using g;

namespace Jalmevik.Forest.PriceTag
{
    class n_pricetag_Hisense : n_pricetag
    {
        internal string PfxFile {get;set;}

        internal string private_key { get; set; }

        /// <summary>
        /// __corpid goes into every item and batch header as customerStoreCode, and __organ goes
        /// into each batch header as storeCode.
        /// </summary>
        internal string __corpid { get; set; }
        internal string __organ { get; set; }
        internal string __URL { get; set; }

        internal string __private_key
        {
            get{ return private_key;}
            set
            {
                // Setting the same value again does nothing, so the file is neither rewritten nor
                // reloaded.
                if(private_key != value)
                {
                    if(!string.IsNullOrEmpty(value))
                    {
                        // The file name uses the inherited corpid and organ, not __corpid and
                        // __organ, so those base values decide which file is written and loaded.
                        string ls_filename = Jalmevik.NoName.ApplicationPath + @"\PfxFile\" + corpid + "_" + organ + ".p12";
                        string ls_path = Jalmevik.NoName.ApplicationPath + @"\PfxFile\";
                        if(!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
                        // Invalid Base64 or a failed write is swallowed. In that case any file
                        // already at this path from an earlier run is loaded instead.
                        try
                        {
                            File.WriteAllBytes(ls_filename, Convert.FromBase64String(value));
                        }
                        catch{}

                        if (File.Exists(ls_filename))
                        {
                            // Exportable lets the private key be exported later; a wrong __PfxPass
                            // throws here out of the setter.
                            __cer = new X509Certificate2(ls_filename,__PfxPass,X509KeyStorageFlags.Exportable);
                            cer = __cer;
                        }
                    }
                    // Null or empty values are stored without touching the certificate.
                    private_key = value;
                }
            }
        }

        internal string __PfxFile
        {
            get { return PfxFile; }
            set
            {
                // The load runs only when the value changes. A null value that differs from the
                // current one makes value.Replace throw before anything is stored.
                if (PfxFile != value)
                {
                    // The value is relative to the application directory, and forward slashes
                    // become backslashes, so "cert/a.p12" resolves to ApplicationPath\cert\a.p12.
                    string ls_file = Jalmevik.NoName.ApplicationPath + @"\" + value.Replace(@"/", @"\");
                    if (File.Exists(ls_file))
                    {
                        __cer = new X509Certificate2(ls_file , __PfxPass , X509KeyStorageFlags.Exportable);
                        cer = __cer;
                    }
                }
                // The path is stored even when no file exists there, so __cer keeps whatever
                // certificate it held before.
                PfxFile = value;
            }
        }

        internal string __PfxPass { get; set; }

        /// <summary>
        /// This holds the last certificate loaded by either setter, and each successful load also
        /// assigns it to cer.
        /// </summary>
        public X509Certificate __cer = null;

        public n_pricetag_Hisense()
        {
            ContentType = "application/json";
            items = "CommodityInfo";
            // These copy whatever the double-underscore properties hold at construction; later
            // changes to __corpid, __organ or __URL are not copied here.
            corpid = __corpid;
            organ = __organ;
            url = __URL;
            cer = __cer;
        }

        public override object GetResultObject(string as_item,List<xdic> CommodityInfo)
        {
            xdic ldic_data = null;
            List <xdic > ldic_result = new List<xdic>();
            // Records are handled in windows of 500. For example, 1,200 records give batches of
            // 500, 500 and 200; then Skip(1500) is empty and the loop breaks.
            int li_skip = 0;

            li_skip = 0;
            while (CommodityInfo != null && CommodityInfo.Count > 0)
            {
                // Skip/Take is lazy, so each Count() call and the later serialization of items
                // enumerate CommodityInfo again. They see the same xdic objects that the foreach
                // below has already changed in place.
                IEnumerable<xdic> ldic_item = CommodityInfo.Skip(li_skip).Take(500);

                if (ldic_item == null || ldic_item.Count() == 0) break;

                if (ldic_item != null && ldic_item.Count() > 0)
                {
                    foreach (xdic item in ldic_item)
                    {
                        item["sku"]         = item["code"];
                        item["customerStoreCode"]     = __corpid;
                        item["itemName"]    = item["name"];
                        // jjfs 0 is the weighed mode (see saleMode), and its price is halved. For
                        // example, price 12.80 gives price1 6.40. Any other jjfs passes price
                        // through unchanged.
                        item["price1"]      = item.GetInt32("jjfs") == 0 ? Math.Round(item.GetDouble("price") * 0.5, 2) : item["price"];
                        item["freshItemCode"] = item["plu"];
                        // An empty plu falls back to barcode for the EAN.
                        item["ean"]         = item.GetString("plu") == string.Empty ? item["barcode"] : item["plu"];
                        item["itemStatus"]  = item["state"];
                        item["brand"]       = item["mark"];
                        // Only jjfs 1 keeps its own unit. Every other value, including ones that
                        // are not 0, gets "500g".
                        item["unit"]        = item.GetInt32("jjfs") == 1 ? item["unit"] : "500g";
                        item["saleMode"]    = item.GetInt32("jjfs") == 1 ? "计件" : "称重";
                        item["placeOfOrigin"] = item["producer"];
                        item["specification"] = item["spec"];
                        item["packSize"]    = item["conversion"];
                        item["level5CategoryCode"] = item["sort"];
                        item["level5CategoryName"] = item["sortname"];
                        // With no special price and a discount rate from 20 up to but not
                        // including 100, the special price is derived as a percentage. For
                        // example, price 10 with agio 85 gives spec_price 8.50. Values of agio
                        // outside that range leave spec_price as it is.
                        if (item.GetDecimal("spec_price") <= decimal.Zero && item.GetDecimal("agio") >= 20 && item.GetDecimal("agio") < 100) item["spec_price"] = Math.Round(item.GetDecimal("price") * item.GetDecimal("agio") * 0.01M,2);

                        // This reads spec_price after the derivation above, so a derived discount
                        // also reaches price2, halved for jjfs 0.
                        item["price2"]      = item.GetInt32("jjfs") == 0 ? Math.Round(item.GetDecimal("spec_price") * 0.5M , 2 ) : item.GetDecimal("spec_price");
                        item["price2Description"] = item["bill_type"];
                        item["price3"]      = item.GetInt32("jjfs") == 0 ? Math.Round(item.GetDouble("memprice") * 0.5, 2) : item["memprice"];
                        item["price3Description"] = "会员价";
                        item["storageLife"] = item["keepday"];

                        // Promotion dates and times are filled only when there is a positive
                        // special price, whether given or derived.
                        if (item.GetDecimal("spec_price") > 0)
                        {
                            // The date strings assigned just after replace these millisecond
                            // values, so promoDateFrom and promoDateTo end up as yyyy-MM-dd text.
                            item["promoDateFrom"] = xapi.unixtime(item.GetDateTime("startdate")) * 1000;
                            item["promoDateTo"] = xapi.unixtime(item.GetDateTime("enddate")) * 1000;
                            item["promoDateFrom"] = item.GetDateTime("startdate").ToString("yyyy-MM-dd");
                            item["promoDateTo"] = item.GetDateTime("enddate").ToString("yyyy-MM-dd");

                            item["rsrvTxt1"] = item.GetDateTime("startdate").ToString("yyyy-MM-dd");
                            item["rsrvTxt2"] = item.GetDateTime("enddate").ToString("yyyy-MM-dd");

                            // Only an hh:mm string of exactly 5 characters is converted. For
                            // example, "08:30" gives (8*3600 + 30*60)*1000 = 30,600,000 ms from
                            // midnight. Non-numeric parts make int.Parse throw.
                            if (item.GetString("starttime").Length == 5)
                            {
                                string[] ls_start = item.GetString("starttime").Split(':');
                                item["promoTimeFrom"] = (int.Parse(ls_start[0]) * 60 * 60 + int.Parse(ls_start[1]) * 60) * 1000;
                            }

                            if (item.GetString("endtime").Length == 5)
                            {
                                string[] ls_end = item.GetString("endtime").Split(':');
                                item["promoTimeTo"] = (int.Parse(ls_end[0]) * 60 * 60 + int.Parse(ls_end[1]) * 60) * 1000;
                            }
                        }
                        item["inventory"] = item["stock_amou"];
                        item["supprlierCode"] = item["provider"];
                        item["supplierName"] = item["provider_name"];
                        item["ingredientTable"] = item["DOSEAGE"];
                    }
                    // Each batch gets its own header holding the store codes, the number of items
                    // in the window and a batch number taken from the current tick count.
                    ldic_data = new xdic();
                    ldic_data["storeCode"] = __organ;
                    ldic_data["customerStoreCode"] = __corpid;
                    ldic_data["batchSize"] = ldic_item.Count();
                    ldic_data["batchNo"] = DateTime.Now.Ticks.ToString();
                    // The lazy window itself is stored, not a copied list.
                    ldic_data["items"] = ldic_item;
                    ldic_result.Add(ldic_data);
                }

                li_skip += 500;
            }

            // With a null or empty input, the result is an empty list.
            return ldic_result;
        }

        public override object GetReturnCode(string as_result)
        {
            string retCode = string.Empty;
            xdic ldic = null;

            // The raw response is echoed to the console before parsing.
            Console.WriteLine(as_result);

            try{
                ldic = xjson.to_object(as_result) as xdic;
                
                // resultCode "1001" or "0" counts as success ("0"); anything else becomes "-1". If
                // the text does not parse to an xdic, ldic is null and the indexer throws into the
                // catch below.
                ldic["ReturnCode"] = ldic.GetString("resultCode") == "1001" || ldic.GetString("resultCode") == "0" ? "0" : "-1";
            }
            catch
            {
                ldic = new xdic();
                // The fallback scans the raw text for a numeric resultCode of 1001 written with a
                // space on each side of the colon, in either case. Any other spacing yields "-1".
                ldic["ReturnCode"] = as_result.IndexOf("\"resultCode\" : 1001") > 0  || as_result.ToLower().IndexOf("\"resultcode\" : 1001") > 0 ? "0" : "-1";
            }

            // ErrorMessage copies the service's message field, in both the parsed and the fallback
            // path.
            ldic["ErrorMessage"] = ldic["message"];
            return ldic;
        }

        /// <summary>
        /// 将自定义格式的证书文本文件解析为X509Certificate2Collection集合
        /// </summary>
        /// <param name="certTextPath">证书文本文件路径（如cert.txt）</param>
        /// <param name="certCollection">输出参数：解析成功的证书集合</param>
        /// <returns>是否解析成功</returns>
        public static bool ConvertTextToCertCollection(string certTextPath, out X509Certificate2Collection certCollection)
        {
            // 初始化输出集合（确保即使解析失败也不为null）
            certCollection = new X509Certificate2Collection();

            // 1. 参数校验
            if (string.IsNullOrEmpty(certTextPath))
            {
                Console.WriteLine("错误：文本文件路径不能为空");
                return false;
            }

            if (!System.IO.File.Exists(certTextPath))
            {
                Console.WriteLine($"错误：找不到文本文件：{certTextPath}");
                return false;
            }

            // The outer try turns any file or unexpected error into a false return. certCollection
            // stays non-null, possibly with some certificates already added.
            try
            {
                // 2. 读取文本文件全部内容
                string allText;
                using (var sr = new System.IO.StreamReader(certTextPath, Encoding.UTF8))
                {
                    allText = sr.ReadToEnd();
                }

                // 3. 正则提取所有“证书DER编码（Base64）：xxx”中的Base64字符串
                // 正则说明：
                // 【?：可选的中文标识【
                // 证书DER编码（Base64）：：匹配固定前缀
                // ([^\r\n】]*)：匹配到行尾（不含换行及】），捕获Base64字符串（第一个组）
                // 】?：可选的中文标识】
                string pattern = @"【?证书DER编码（Base64）：([^\r\n】]*)】?";
                // Every Base64 line written by ExportP12CertificateToText in the
                // 证书DER编码（Base64）：… form is matched. Each match is parsed on its own.
                var matches = Regex.Matches(allText, pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

                // 校验是否找到匹配项
                if (matches.Count == 0)
                {
                    Console.WriteLine("错误：文本文件中未找到可解析的证书DER编码数据");
                    return false;
                }

                // 4. 遍历所有匹配项，解析证书
                foreach (Match match in matches)
                {
                    // 提取捕获的Base64字符串（去除前后空格、换行）
                    string base64Str = match.Groups[1].Value.Trim();

                    // Each match has its own try, so a bad entry is logged and skipped while later
                    // entries are still parsed.
                    try
                    {
                        // 5. Base64解码为字节数组（DER编码数据）
                        byte[] certBytes = Convert.FromBase64String(base64Str);

                        // 6. 用字节数组新建X509Certificate2对象
                        var cert = new X509Certificate2(certBytes);

                        // 7. 将解析成功的证书添加到集合
                        certCollection.Add(cert);

                        // 打印当前证书基本信息
                        Console.WriteLine($"成功解析证书：");
                        Console.WriteLine($"  主题：{cert.Subject}");
                        Console.WriteLine($"  颁发者：{cert.Issuer}");
                        Console.WriteLine($"  有效期：{cert.NotBefore:yyyy-MM-dd} 至 {cert.NotAfter:yyyy-MM-dd}\n");
                    }
                    catch (FormatException ex)
                    {
                        Console.WriteLine($"警告：Base64 解码失败（跳过该证书）：{ex.Message}");
                    }
                    catch (CryptographicException ex)
                    {
                        Console.WriteLine($"警告：证书解析失败（跳过该证书）：{ex.Message}（可能是数据损坏或格式不支持）");
                    }
                }

                // 8. 校验解析结果
                if (certCollection.Count == 0)
                {
                    // Matches were found but none produced a certificate, so the result is false
                    // even though the collection exists.
                    Console.WriteLine("错误：所有证书解析失败，未获取到有效证书");
                    return false;
                }

                // The result is true once at least one certificate was parsed, even if others were
                // skipped.
                Console.WriteLine($"解析完成，共获取 {certCollection.Count} 个有效证书");
                return true;
            }
            catch (IOException ex)
            {
                Console.WriteLine($"文件操作错误：{ex.Message}（可能是文件被占用或权限不足）");
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"权限错误：{ex.Message}（需提升程序运行权限）");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"未知错误：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 将P12证书文件导出为纯文本文件
        /// </summary>
        /// <param name="p12FilePath">P12证书文件路径</param>
        /// <param name="password">P12证书密码</param>
        /// <param name="outputTextPath">输出文本文件路径（如cert.txt）</param>
        /// <returns>是否导出成功</returns>
        public static bool ExportP12CertificateToText(string p12FilePath, string password, string outputTextPath)
        {
            // 1. 参数校验
            if (string.IsNullOrEmpty(p12FilePath))
            {
                Console.WriteLine("错误：P12证书文件路径不能为空");
                return false;
            }

            if (!System.IO.File.Exists(p12FilePath))
            {
                Console.WriteLine($"错误：找不到P12证书文件：{p12FilePath}");
                return false;
            }

            if (string.IsNullOrEmpty(outputTextPath))
            {
                Console.WriteLine("错误：输出文本文件路径不能为空");
                return false;
            }


            try
            {
                // 2. 加载P12证书
                X509Certificate2Collection certificates = new X509Certificate2Collection();
                // PersistKeySet keeps any private key in the user key store after this call.
                // Exportable allows cert.Export below. A wrong password throws
                // CryptographicException, which is handled below.
                certificates.Import(p12FilePath, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                if (certificates.Count == 0)
                {
                    Console.WriteLine("错误：未能读取到任何证书");
                    return false;
                }

                // 3. 构建导出文本内容
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==================== P12证书信息导出 ====================");
                sb.AppendLine($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"P12文件路径：{p12FilePath}");
                sb.AppendLine($"证书总数：{certificates.Count}");
                sb.AppendLine("========================================================\n");

                // 遍历所有证书（可能一个P12文件包含多个证书）
                for (int i = 0; i < certificates.Count; i++)
                {
                    X509Certificate2 cert = certificates[i];

                    sb.AppendLine($"【证书 {i + 1}】");
                    sb.AppendLine($"证书主题（Subject）：{cert.Subject}");
                    sb.AppendLine($"证书颁发者（Issuer）：{cert.Issuer}");
                    sb.AppendLine($"证书序列号：{cert.SerialNumber}");
                    sb.AppendLine($"证书指纹（SHA1）：{cert.Thumbprint}");
                    sb.AppendLine($"有效期开始：{cert.NotBefore:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"有效期结束：{cert.NotAfter:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"证书版本：v{cert.Version}");
                    sb.AppendLine($"签名算法：{cert.SignatureAlgorithm.FriendlyName}");
                    sb.AppendLine($"公钥算法：{cert.PublicKey.Oid.FriendlyName}");
                    // PublicKey.Key creates the key object to read its size. An algorithm it
                    // cannot build throws into the general catch.
                    sb.AppendLine($"公钥长度：{cert.PublicKey.Key.KeySize} 位");

                    // 导出证书DER编码（二进制格式转Base64，适合文本传输）
                    byte[] certBytes = cert.Export(X509ContentType.Cert);
                    // This label must match the pattern in ConvertTextToCertCollection exactly, or
                    // that method finds no certificates in the exported text. Only the public
                    // certificate is encoded here.
                    sb.AppendLine($"证书DER编码（Base64）：{Convert.ToBase64String(certBytes)}");

                    // 检查是否包含私钥
                    sb.AppendLine($"是否包含私钥：{cert.HasPrivateKey}");
                    if (cert.HasPrivateKey)
                    {
                        sb.AppendLine($"私钥提示：出于安全考虑，未导出私钥内容");
                    }

                    sb.AppendLine("\n--------------------------------------------------------\n");
                }

                // 4. 写入文本文件（UTF-8编码）
                File.WriteAllText(outputTextPath, sb.ToString(), Encoding.UTF8);

                Console.WriteLine($"成功导出证书信息到：{outputTextPath}");
                return true;
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine($"加密相关错误：{ex.Message}（可能是密码错误或证书损坏）");
                return false;
            }
            catch (IOException ex)
            {
                Console.WriteLine($"文件操作错误：{ex.Message}（可能是文件被占用或权限不足）");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"未知错误：{ex.Message}");
                return false;
            }
        }
    }
}
