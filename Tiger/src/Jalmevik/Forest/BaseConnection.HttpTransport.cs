/*
 * HTTP transport for BaseConnection, built on a reused fclient. Open records Server and Port and
 * connects. ForestGetString and ForestGetFile reconnect or lazily open before each call, then turn
 * a failed fclient result into ex and ErrorMessage. PostRequest wraps ForestGetString. UploadFile
 * skips fclient and posts the file directly with HttpWebRequest to the Server and Port stored by
 * Open, so Open has to run first.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Jalmevik.FWS;
using Tero;

namespace Jalmevik.Forest
{
    /// <summary>
    /// BaseConnection 的默认传输：HTTP（Jalmevik.FWS.fclient，POST /Server/Token/&lt;action&gt;，表单即请求容器）。
    /// TeroConnectionBase 与 TunoConnection 以各自的协议重写 Open/PostRequest/ForestGetString/ForestGetFile。
    /// 连接失败或服务器报错时不抛异常：ex、ErrorMessage 记下原因，IsCompleted 不为 1，返回 false 或空串。
    /// </summary>
    public partial class BaseConnection
    {
        protected fclient _fclient;

        /// <summary>
        /// 连接 Forest Server
        /// </summary>
        public virtual void Open(string host, int port)
        {
            // IsConnected is cleared before the attempt and again on any exception. A failed Open
            // therefore never leaves the flag true, and the exception still reaches the caller.
            try {
                if (host == string.Empty) throw new Exception("服务器地址为空!");
                if (port <= 0) throw new Exception("服务器端口不正确!");
                this.IsConnected = false;
                Server = host;
                Port = port.ToString();
                if (_fclient == null) _fclient = new fclient();
                _fclient.Connect(host, port);
                if (!_fclient.IsConnected) throw new Exception("服务器不在线:" + host + ":" + port);
                this.IsConnected = true;
            } catch {
                this.IsConnected = false;
                throw;
            }
        }

        /// <summary>
        /// 发送请求，返回字符串
        /// </summary>
        public virtual string PostRequest(string action, g.xdicstring dic)
        {
            // Returns Result on success. On failure the caller gets "" and has to read
            // ErrorMessage or ex for the reason.
            return ForestGetString(action, dic) ? Result : "";
        }

        /// <summary>
        /// 读取字符串：服务器应答放入 Result
        /// </summary>
        public virtual bool ForestGetString(string action, g.xdicstring dic)
        {
            Tuple<bool, string> r = null;
            ErrorMessage = string.Empty;
            // -1 marks a call in progress or failed. It becomes 1 only at the end of a fully
            // successful call, including the file fallback.
            IsCompleted = -1;
            try {
                // This guard stops overlapping calls on one connection. A WarningException is
                // rethrown rather than turned into a false return, so the caller sees it.
                if (IsWorking) throw new WarningException("程序运行中");
                IsWorking = true;
                if (_fclient == null) Open();
                else _fclient.Connect();
                // Every "Token/" substring is removed from the action name, so "Token/GetData" is
                // posted as "GetData".
                r = _fclient.PostString(action.Replace("Token/", ""), dic);
            } catch (WarningException) {
                throw;
            } catch (Exception e) {
                ex = e;
                ErrorMessage = e.Message;
                return false;
            } finally {
                IsWorking = false;
            }
            // A false first item means the second item holds the server's error. If that error
            // parses as a JSON object, its type field picks the exception class and its message
            // field supplies the text. Anything that does not parse stays a plain Exception
            // carrying the raw text.
            if (!r.Item1) {
                ex = new Exception(r.Item2);
                try {
                    g.xdic a = g.xjson.to_object(r.Item2) as g.xdic;
                    if (a != null) {
                        switch (a.GetString("type")) {
                        case "ServerWarningException":
                        case "Jalmevik.ServerWarningException":
                            ex = new ServerWarningException(a.GetString("message"));
                            break;
                        case "WarningException":
                        case "Jalmevik.WarningException":
                            ex = new WarningException(a.GetString("message"));
                            break;
                        default:
                            ex = new Exception(a.GetString("message"));
                            break;
                        }
                    }
                } catch {
                }
                ErrorMessage = ex.Message;
                Result = string.Empty;
                return false;
            }
            Result = r.Item2;
            // A short reply that starts with {"File": is not data. It names a server file holding
            // the real result, so that file is fetched to a local path and read into Result.
            if (Result.Length < 200 && Result.StartsWith("{\"File\":")) { //超长字符串获取不了，使用文件
                g.xdic ret = g.xjson.to_object(Result) as g.xdic;
                // The temp file name comes from the current tick count. It is deleted in the
                // finally block even when reading fails. If GetFile fails, the method returns
                // false with Result empty and IsCompleted still -1.
                string downfilename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".txt";
                Result = string.Empty;
                if (!GetFile(ret.GetString("File"), downfilename)) return false;
                try {
                    Result = base_function.ReadAllFormatText(downfilename);
                } finally {
                    File.Delete(downfilename);
                }
            }
            IsCompleted = 1;
            return true;
        }

        /// <summary>
        /// 读取文件，保存为 localfilename
        /// </summary>
        public virtual bool ForestGetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            Tuple<bool, string> r = null;
            ErrorMessage = string.Empty;
            try {
                if (_fclient == null) Open();
                else _fclient.Connect();
                // Progress reports Start with 0 before the transfer and Completed with the local
                // file's size afterwards. Nothing is reported in between or on failure.
                progress?.Invoke(TeroResponse.ProgressStage.Start, 0);
                r = _fclient.PostFile(filetype, filename, localfilename);
            } catch (Exception e) {
                ex = e;
                ErrorMessage = e.Message;
                return false;
            }
            // Unlike ForestGetString, this path never touches IsWorking or IsCompleted, and it
            // catches WarningException along with all other errors.
            if (!r.Item1) {
                ex = new Exception(r.Item2);
                ErrorMessage = r.Item2;
                return false;
            }
            progress?.Invoke(TeroResponse.ProgressStage.Completed, new FileInfo(localfilename).Length);
            return true;
        }

        /// <summary>
        /// 上传文件（服务器 UploadFile 命令）
        /// </summary>
        public bool UploadFile(string LocalFile, string as_type, object parm)
        {
            g.xdic js = new g.xdic();
            // When parm is an xdic, that same object gets ApplicationKey and File written into it,
            // so the caller's dictionary is changed. Any other non-string parm starts from an
            // empty xdic.
            if (parm is g.xdic) {
                js = parm as g.xdic;
            } else if (parm is string) {
                js = g.xjson.to_object(parm as string) as g.xdic;
            }
            js["ApplicationKey"] = ApplicationKey;
            js["File"] = LocalFile;
            return UploadFile(as_type, g.xjson.to_string(js), LocalFile, "UploadFile");
        }

        /// <summary>
        /// 上传文件：POST /Server/Token/&lt;command&gt;，X-File-Type 为文件类型，X-File-Name 为描述文件的 json，主体为文件内容
        /// </summary>
        public bool UploadFile(string filetype, string json, string localFile, string command)
        {
            ErrorMessage = string.Empty;
            try {
                // The URL is built from Server and Port as Open stored them, and the command is
                // appended after /Server/Token/.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + Server + ":" + Port + "/Server/Token/" + command);
                req.Method = "POST";
                req.Headers["X-File-Type"] = filetype;
                req.Headers["X-File-Name"] = json;
                // ContentLength is set from the file size before the request stream opens, so the
                // body is sent with a known length.
                req.ContentLength = new FileInfo(localFile).Length;
                using (Stream rs = req.GetRequestStream())
                using (FileStream fs = File.OpenRead(localFile)) {
                    fs.CopyTo(rs);
                }
                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8)) {
                    Result = sr.ReadToEnd();
                }
            } catch (WebException e) {
                ex = e;
                ErrorMessage = e.Message;
                // When the server answered with an error status, its response body replaces the
                // generic WebException message in ErrorMessage.
                if (e.Response != null) {
                    using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) {
                        ErrorMessage = sr.ReadToEnd();
                    }
                }
                return false;
            } catch (Exception e) {
                ex = e;
                ErrorMessage = e.Message;
                return false;
            }
            return true;
        }
    }
}
