/*
 * Sends goods data to an electronic price-label service over HTTP. Authen fetches an RSA public
 * key, encrypts the login password with it and keeps the returned token in static fields. It
 * reuses that token until the token is a day old or was made on an earlier date. GetResultObject
 * maps goods rows to the service's item fields in batches of 500. PostCommodityInfo posts each
 * batch with the token as the Authorization header, so Authen must have run first. The RSA helpers
 * parse the base64 key bytes by hand into modulus and exponent and encrypt in chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using g;
using Jalmevik.Forest;



namespace Jalmevik.Forest.PriceTag
{
	class n_pricetag_zk : n_pricetag
	{
        #region 用户校验属性
        /// <summary>
        /// Static, so one login serves every instance until Authen decides to renew it.
        /// </summary>
        internal static xdic __sys_token { get; set; }
        internal static string public_key { get; set; }
        internal static string access_token { get; set; }
        /// <summary>
        /// Holds the login time as text. Authen parses it to decide whether to log in again.
        /// </summary>
        internal static string recdate { get; set; }
        #endregion

        /// <summary>
        /// url is the base that each endpoint path is appended to.
        /// </summary>
        public n_pricetag_zk()
		{
            ContentType = "application/json";
			items = "CommodityInfo";
            url = "http://esl-hz.zkong.com";
        }

        /// <summary>
        /// 算法如下：
        /// 1、第1次需首先调用 user/getErpPublicKey 获取 RSA公钥 接着调用 user/login，获取 token令牌
        /// 2、获取数据并生成发送的商品数据对象，包括获取字段，字段转换，校验取值等。
        /// 3、通过获取的token令牌，将数据提交到厂商
        /// </summary>


        /// <summary>
        /// 获取令牌。
        /// </summary>
        public override void Authen()
		{
			string ls_url = string.Empty;
			string ls_result = string.Empty;
			string filename = string.Empty;
			xdic xd = null;

			// Copied on every call, so the latest caller's settings are used for login and for the
			// batch headers in GetResultObject.
			__sys_token = sys_token;

			if (__sys_token == null) throw new Exception("无此功能!");


			// Logs in again when the token or time is missing, when the token is over a day old,
			// or when it was made before today. Example: a token made at 23:00 yesterday is
			// renewed at 08:00 today by the last test, even though it is under a day old.
			if (string.IsNullOrEmpty(access_token) || string.IsNullOrEmpty(recdate) || DateTime.Parse(recdate).AddDays(1) < DateTime.Now || DateTime.Parse(recdate) < DateTime.Today)
			{
				ls_url = @"http://esl-hz.zkong.com/zk/user/getErpPublicKey";
				ls_url = url + @"/zk/user/getErpPublicKey";
                try
                {
                    filename = NoName.ApplicationPath + "\\Temp\\PriceTag_" + GetType().ToString().ToLower() + "_getErpPublicKey_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    ls_result = n_httpobject.GetWebMethodResult(ls_url, "GET", null, null, null, "application/json;charset=utf-8");
                    xd = ls_result.to_object() as xdic;

                    // Requires both success=true and code 10000. Anything else throws with the
                    // service message; the throw leaves Authen after the response is logged,
                    // because this try has no catch, and login is skipped.
                    if (xd.GetString("success").ToLower() == "true" && xd.GetString("code") == "10000")
                    {
                        public_key = xd.GetString("data");
                    }
                    else
                    {
                        throw new Exception(xd.GetString("message"));
                    }
                }//第1次需首先调用 user/getErpPublicKey 获取 RSA公钥 接着调用 user/login，获取 token令牌
                finally
                {
                    try
                    {
                        File.WriteAllText(filename, ls_url + "\r\n\r\n" + ls_result);
                    }
                    catch { }
                }

                ls_url = @"http://esl-hz.zkong.com/zk/user/login";
                ls_url = url + @"/zk/user/login";

                xdic postdata = new xdic();
                postdata["account"] = __sys_token.GetString("LogID");
                // Uses the key just fetched. loginType is always sent as 3.
                postdata["password"] = RSAEncrypt(__sys_token.GetString("LogPass"), public_key, false);
                postdata["loginType"] = "3";

                try
                {
                    filename = NoName.ApplicationPath + "\\Temp\\PriceTag_" + GetType().ToString().ToLower() + "_login_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, postdata.to_string(), null, "application/json;charset=utf-8");
                    xd = ls_result.to_object() as xdic;

                    if (xd.GetString("success").ToLower() == "true")
                    {
                        xdic xd_data = xd["data"] as xdic;
                        access_token = xd_data.GetString("token");
                        // Token and recdate change only together, and only on success.
                        recdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        throw new Exception(xd.GetString("message"));
                    }
                }
                catch (Exception ex)
                {
                    // Login failures are caught and only logged. The old token and recdate stay,
                    // and Authen returns normally.
                    ls_result = ex.Message;
                }
                finally
                {
                    try
                    {
                        xdic logdata = new xdic();
                        logdata["account"] = postdata["account"];
                        // The password is masked in the log, while the other login fields are
                        // copied.
                        logdata["password"] = "******";
                        logdata["loginType"] = postdata["loginType"];
                        File.WriteAllText(filename, ls_url + "\r\n\r\n" + logdata.to_string() + "\r\n\r\n" + ls_result);
                    }
                    catch { }
                }
            }
		}


		//6、转换数据到调用方dll
		public override object GetResultObject(string as_item, List<xdic> CommodityInfo)
		{
			xdic xd = null;
			List<xdic> lx_sends = new List<xdic>();
			List<xdic> innerFields = new List<xdic>();

			int i = 0;
			string filename = string.Empty;
			string item = string.Empty;
			int packageNo = 1; //处理批次号


			//遍历CommodityInfo生成发送数据 
			i = 0;
			// Walks the list in windows of 500 using index i, and the loop ends when Skip passes
			// the end. Example: 1,200 rows give batches of 500, 500 and 200.
			while (CommodityInfo != null && CommodityInfo.Count > 0)
			{
				var rows = CommodityInfo.Skip(i).Take(500);
				if (rows == null || rows.Count() == 0) { break;}

				if (rows != null && rows.Count() > 0)
				{
					List<xdic> lx_items = new List<xdic>();

                    //按数据量分解数据
					foreach (var row in rows)
					{
						xdic newRow = new xdic();

                        newRow["barCode"] = row["code"];
                        newRow["attrCategory"] = "default";
                        newRow["attrName"] = "default";

                        newRow["productCode"] = row["main_barcode"];
                        newRow["productSku"] = row["main_barcode"];
                        newRow["itemTitle"] = row["name"];
                        newRow["shortTitle"] = row["name"];
                        newRow["classLevel"] = row["grade"];
                        newRow["productArea"] = row["producer"];
                        // When jjfs is 0 the unit is sent as 500g and each of the three prices
                        // below is multiplied by 0.5; other values keep unit and price as they
                        // are. Example: price 20 with jjfs 0 gives originalPrice 10.
                        newRow["unit"] = row.GetInt32("jjfs") == 0 ? "500g" : row.GetString("unit");
                        newRow["spec"] = row["spec"];
                        newRow["originalPrice"] = row.GetDecimal("price") * (row.GetInt32("jjfs") == 0 ? 0.5M : 1.0M);
                        // spec_price is used when it is above zero, otherwise price. Example:
                        // spec_price 0, price 8 and jjfs 1 give 8.
                        newRow["price"] = (row.GetDecimal("spec_price") > 0 ? row.GetDecimal("spec_price") : row.GetDecimal("price")) * (row.GetInt32("jjfs") == 0 ? 0.5M : 1.0M);
                        newRow["memberPrice"] = row.GetDecimal("memprice") * (row.GetInt32("jjfs") == 0 ? 0.5M : 1.0M);
                        newRow["stock1"] = row["stock_amou"];
                        // A blank startdate sends null. Otherwise the date is joined with
                        // starttime and ":00", so starttime is expected as hours and minutes; the
                        // end time gets ":59".
                        newRow["custFeature1"] = row.GetString("startdate") == string.Empty ? null : row.GetDateTime("startdate").ToString("yyyy-MM-dd") + " " + row.GetString("starttime") + ":00";
                        newRow["custFeature2"] = row.GetString("enddate") == string.Empty ? null : row.GetDateTime("enddate").ToString("yyyy-MM-dd") + " " + row.GetString("endtime") + ":59";

                        lx_items.Add(newRow);
                    }

					xd = new xdic();
					// Batch header fields come from the static __sys_token, which only Authen
					// sets.
					xd["merchantId"] = __sys_token.GetString("PartnerID");
					xd["storeId"] = __sys_token.GetString("openid");
					xd["agencyId"] = __sys_token.GetString("AgentID");
					xd["unitName"] = "1";
					xd["itemList"] = lx_items;
					lx_sends.Add(xd);
				}

				i += 500;
				++packageNo;
			} // while end


			return lx_sends;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="as_item"></param>
		/// <param name="CommodityInfo"></param>
		/// <param name="as_lastdate"></param>
		/// <returns></returns>
		public override bool PostCommodityInfo(string as_item, List<xdic> CommodityInfo, string as_lastdate)
		{
			string ls_url = string.Empty;
			string ls_param = string.Empty;
			string ls_result = string.Empty;
			string filename = string.Empty;
            bool isSuccess = false;


            //- -- 生成发送的数据

            xdic xd_headmap = new xdic();
            xdic xd = null;
            List<xdic> lx = null;


            lx = GetResultObject(as_item, CommodityInfo) as List<xdic>;

            //- -- 数据上传对接

            ls_url = url + @"/zk/item/batchImportItem";

            // The raw token is sent with no scheme prefix.
            xd_headmap["Authorization"] = n_pricetag_zk.access_token;

            // Each batch is a separate POST. A false success flag or an exception returns false at
            // once, so later batches are not sent, and finally still logs the failing batch.
            foreach (var postdata in lx)
            {
                ls_param = postdata.to_string();
                try
                {
                    filename = NoName.ApplicationPath + "\\Temp\\PriceTag_" + GetType().ToString().ToLower() + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                    ls_result = n_httpobject.GetWebMethodResult(ls_url, method, null, ls_param, xd_headmap, ContentType, 3072, Encoding.UTF8, cer);
                    xd = GetReturnCode(ls_result) as xdic;

                    //获取返回标准值
                    isSuccess = (ForestJson.GetItem(xd, "success").ToLower() == "true");

                    if (!isSuccess)
                    {
                        return isSuccess;
                    }
                }
                catch (Exception ex)
                {
                    ls_result = ex.Message + "\r\n" + ex.StackTrace;
                    Console.WriteLine(ex.Message);
                    this.ex = ex;
                    return false;
                }
                finally
                {
                    try
                    {
                        File.WriteAllText(filename, ls_url + "\r\n\r\n" + ls_param + "\r\n\r\n" + isSuccess.ToString () + "\r\n\r\n" + ls_result);
                    }
                    catch { }
                }
            }


			// With an empty batch list the loop never runs and false is returned.
			return isSuccess;
		}


        /// <summary> 获取返回码
        /// 获取返回码　厂商必须把返回的标准的数据转换成XDIC对象
        /// 方便转换成厂商SDK需要的格式
        /// </summary>
        /// <param name="as_result"></param>
        /// <returns></returns>
        public override object GetReturnCode(string as_result)
        {
            string ls_result = "";
            xdic xd = null;


            try
            {
                xd = as_result.to_object() as xdic;
                //转换返回码
                xd["ReturnCode"] = (xd.GetString("status") == "201" || xd.GetString("status") == "200") ? "0" : "-1";
            }
            catch
            {
                // Reached when parsing fails or gives no object. The raw text is then searched for
                // resultCode 1001 written with spaces around the colon, once as it is and once
                // lowercased.
                xd = new xdic();
                xd["ReturnCode"] = as_result.IndexOf("\"resultCode\" : 1001") > 0 || as_result.ToLower().IndexOf("\"resultcode\" : 1001") > 0 ? "0" : "-1";//转换返回码
            }


            // message is copied into ErrorMessage on both paths.
            xd["ErrorMessage"] = xd["message"];
            return xd;
        }

        #region "RSA算法"

        /// <summary>
        /// 使用RSA公钥进行加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="pemKey"></param>
        /// <param name="isPrivateKey"></param>
        /// <returns></returns>
        public virtual String RSAEncrypt(String content, String pemKey, bool isPrivateKey)
        {
            // The text is encoded as UTF-8 before the chunked encryption.
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(content);
            return RSAEncrypt(toEncryptArray, pemKey, isPrivateKey);
        }


        /// <summary>
        /// 使用RSA公钥进行加密
        /// 由于RSA一次性能加密的文本长度有限，超出会加密失败，
        /// 所以把字符串转换成字节之后，分段加密。
        /// </summary>
        /// <param name="content">需要加密的原文</param>
        /// <param name="pemKey">RSA公钥字符串</param>
        /// <param name="isPrivateKey">公钥是否为私钥</param>
        /// <returns>加密后的密文</returns>
        public virtual String RSAEncrypt(byte[] content, String pemKey, bool isPrivateKey)
        {
            RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();


            int toIndex = 0;
            // Encrypt below uses PKCS#1 v1.5 padding, which limits each chunk to the modulus
            // length minus 11 bytes, so every chunk must stay within that.
            int partLength = 117;
            string encyptRet = string.Empty;
            List<byte[]> byteList = new List<byte[]>();

            // A key that fails to parse gives null, and Encrypt then throws for any non-empty
            // content.
            rSACryptoServiceProvider = DecodePemPublicKey(pemKey);

            while (true)
            {
                if (toIndex < content.Length)
                { }
                else
                {
                    break;
                }
                // The last chunk takes whatever remains. Example: 250 bytes give chunks of 117,
                // 117 and 16.
                partLength = Math.Min(partLength, content.Length - toIndex);               
                byte[] newpart = new byte[partLength];
                Array.Copy(content, toIndex, newpart, 0, partLength);//dataToEncrypt是目标字节数组                
                byte[] enpart = rSACryptoServiceProvider.Encrypt(newpart, false);
                // Each chunk's ciphertext is base64-encoded on its own, and the texts are joined
                // with no separator.
                encyptRet += Convert.ToBase64String(enpart);
                toIndex += partLength;
            }

            return encyptRet;
        }

        protected virtual RSACryptoServiceProvider DecodePemPublicKey(String pemstr)
        {
            // pemstr must be bare base64 with no header lines, or FromBase64String throws.
            byte[] pubkey = Convert.FromBase64String(pemstr);

            if (pubkey != null)
            {
                return DecodeRSAPublicKey(pubkey);
            }
            return null;
        }

        /// <summary>
        /// Reads the key bytes in a fixed order: an outer header, a 15-byte block that must equal
        /// SeqOID, a wrapper whose first content byte must be zero, an inner header, the modulus
        /// and the exponent. Any mismatch, or any read past the end, returns null.
        /// </summary>
        protected virtual RSACryptoServiceProvider DecodeRSAPublicKey(byte[] publickey) {
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            byte[] seq = new byte[15];

            MemoryStream mem = new MemoryStream(publickey);
            BinaryReader binr = new BinaryReader(mem);
            byte bt = 0;
            ushort twobytes = 0;
            try {
                // ReadUInt16 is little-endian, so the constant's low byte is the first byte in the
                // stream. The form ending in 0x81 is followed by a one-byte length and the form
                // ending in 0x82 by a two-byte length, and both are skipped.
                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130)
                    binr.ReadByte();
                else if (twobytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                seq = binr.ReadBytes(15);
                if (!CompareBytearrays(seq, SeqOID))
                    return null;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8103)
                    binr.ReadByte();
                else if (twobytes == 0x8203)
                    binr.ReadInt16();
                else
                    return null;

                bt = binr.ReadByte();
                if (bt != 0x00)
                    return null;


                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130)
                    binr.ReadByte();
                else if (twobytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                twobytes = binr.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                // The modulus length comes from one byte or from two bytes; with two, the first
                // byte read is the high byte.
                if (twobytes == 0x8102)
                    lowbyte = binr.ReadByte();

                else if (twobytes == 0x8202) {
                    highbyte = binr.ReadByte();
                    lowbyte = binr.ReadByte();
                }
                else
                    return null;

                // The bytes are laid out for BitConverter on a little-endian machine. Example:
                // high 0x01 and low 0x01 give 257, and a leading zero byte then reduces it to 256.
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };
                int modsize = BitConverter.ToInt32(modint, 0);

                byte firstbyte = binr.ReadByte();
                // Steps back one byte so the check below only peeks at it.
                binr.BaseStream.Seek(-1, SeekOrigin.Current);
                if (firstbyte == 0x00) {	//if first byte (highest order) of modulus is zero, don't include it
                    binr.ReadByte();	//skip this null byte
                    modsize -= 1;	//reduce modulus buffer size by 1
                }

                byte[] modulus = binr.ReadBytes(modsize);	//read the modulus bytes

                if (binr.ReadByte() != 0x02)			//expect an Integer for the exponent data
                    return null;
                int expbytes = (int)binr.ReadByte();		// should only need one byte for actual exponent data (for all useful values)
                byte[] exponent = binr.ReadBytes(expbytes);

                // ------- create RSACryptoServiceProvider instance and initialize with public key -----
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();
                RSAKeyInfo.Modulus = modulus;
                RSAKeyInfo.Exponent = exponent;
                // Only modulus and exponent are imported, so this object can encrypt but not
                // decrypt.
                RSA.ImportParameters(RSAKeyInfo);

                return RSA;
            }
            catch (Exception) {
                return null;
            }

            finally { binr.Close(); }

        }

        /// <summary>
        /// Lengths are checked first, so b is never indexed past its end.
        /// </summary>
        protected virtual bool CompareBytearrays(byte[] a, byte[] b) {
            if (a.Length != b.Length)
                return false;
            int i = 0;
            foreach (byte c in a) {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }
        #endregion

    }
}
