/*
 * Tests the gateway's file routes against the shared GatewayService. Update scripts, template
 * folders and packages are listed and fetched by date. Uploads are checked against the application
 * key, and paths outside the service or unknown functions are refused. Post sends a form to a
 * /Server/Token/ route and keeps only the answer text, while tiger.Client() gives an
 * HttpConnection for the client-side calls. Each test deletes the local files and folders it
 * creates.
 */
using System;
using System.IO;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>
    /// Tests in the Gateway collection, MasterDataTests among them, run one after another and
    /// receive the GatewayService through the constructor.
    /// </summary>
    [Collection("Gateway")]
    public class FileRouteTests
    {
        readonly GatewayService tiger;

        public FileRouteTests(GatewayService t) { tiger = t; }

        /// <summary>
        /// CardService.Form turns the name, value pairs into the form body; only Item2, the answer
        /// text, is kept.
        /// </summary>
        string Post(string route, params string[] form) => tiger.Post("/Server/Token/" + route, CardService.Form(form)).Item2;

        [Fact]
        public void Templates_scripts_and_packages_are_listed_and_fetched()
        {
            // A caller's version below the script's gets the script list, each name ended by a
            // semicolon; a version equal to the script's gets an empty answer.
            Assert.Equal("update20260101;", Post("GetDBUpdateScript", "apptime", "2000-01-01", "version", "2025"));
            Assert.Equal("", Post("GetDBUpdateScript", "apptime", "2000-01-01", "version", "20260101"));
            using (var c = tiger.Client())
            {
                Assert.True(c.GetDirectoryFileList(@"C:\pos\bill_print\", "*.txt"));
                Assert.Contains("a.txt,", c.Result);
                // The route answers with a server file name that GetFile then downloads. The check
                // reads the zip as text, which works because zip headers store entry names
                // uncompressed.
                string zip = Post("GetExcelTemplate", "Lastdate", "2000-01-01", "item", "bill_print");
                Assert.True(c.GetFile(zip, tiger.Local(".zip")));
                Assert.Contains("a.txt", File.ReadAllText(tiger.Local(".zip")));
                // A Lastdate after every file gives an empty answer instead of an archive name.
                Assert.Equal("", Post("GetExcelTemplate", "Lastdate", "2099-01-01"));
                // fetched with no date, each folder is dated by its own files: a newer print template here does not hide bill_excel's
                string here = Jalmevik.NoName.ApplicationPath;
                TigerProcess.MakeTemp(here);
                Directory.CreateDirectory(Path.Combine(here, "bill_print"));
                File.WriteAllText(Path.Combine(here, "bill_print", "p.xls"), "");
                // The p.xls write time is set a day ahead, later than the e.xls put on the server,
                // yet e.xls must still arrive under ApplicationPath\bill_excel. Both folders are
                // removed afterwards so later runs start empty.
                File.SetLastWriteTime(Path.Combine(here, "bill_print", "p.xls"), DateTime.Now.AddDays(1));
                tiger.Put($@"bill_excel\db{tiger.Corpid}\e.xls", "表");
                Assert.True(c.GetExcelTemplate(tiger.Corpid));
                Assert.Equal("表", File.ReadAllText(Path.Combine(here, "bill_excel", "e.xls")));
                foreach (string f in new[] { "bill_print", "bill_excel" }) Directory.Delete(Path.Combine(here, f), true);
                // With an old date the whole plugins folder is packed into the .pkg file, whose
                // text holds the entry name plugins/a.dll.
                Assert.True(c.GetPackageFolder("POS", "plugins", "2000-01-01", tiger.Local(".pkg")));
                Assert.Contains("plugins/a.dll", File.ReadAllText(tiger.Local(".pkg")));
                // nothing newer on the server: the package already here stays
                Assert.False(c.GetPackageFolder("POS", "plugins", "2099-01-01", tiger.Local(".pkg")));
                Assert.True(File.Exists(tiger.Local(".pkg")));
                // The update package is built in the service's temp folder under a POS_ name;
                // DeleteTempFile with that name removes it and answers empty.
                string pkg = Post("PostToServer", "Func", "GetUpdatePackage", "AppName", "POS", "LocalModitime", "2000-01-01");
                Assert.StartsWith("POS_", pkg);
                Assert.Equal("", Post("PostToServer", "Func", "DeleteTempFile", "data", "{\"ServerFile\":\"" + pkg + "\"}"));
                Assert.False(File.Exists(Path.Combine(tiger.Folder, "temp", pkg)));
                Assert.Contains("\"CODE\":\"0001\"", Post("PostToServer", "Func", "GetServerList"));
            }
            foreach (string f in new[] { ".zip", ".pkg" }) File.Delete(tiger.Local(f));
        }

        [Fact]
        public void Files_are_uploaded_with_the_application_key()
        {
            // The ini sits in a pos plus corpid folder beside the service folder. GetiniFile
            // returns its text with the password line commented out and its value dropped.
            string prog = "pos" + tiger.Corpid, ini = Path.Combine(tiger.Folder, "..", prog, prog + ".ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[Main]\r\nPassword=abc\r\n");
            string iniText = tiger.Post("/Server/Token/GetiniFile?program=" + prog).Item2;
            Assert.Contains("#Password=", iniText);
            Assert.DoesNotContain("Password=abc", iniText);
            Directory.Delete(Path.GetDirectoryName(ini), true);
            File.WriteAllText(tiger.Local(".txt"), "打印格式");
            using (var c = tiger.Client())
            {
                // ServerPath picks the target folder and the last segment of File picks the name,
                // so the upload lands as picture\f.txt under the service folder.
                string json = "{\"ApplicationKey\":\"YOUR_APPLICATION_KEY\",\"ServerPath\":\"picture\",\"File\":\"C:\\\\pos\\\\f.txt\"}";
                Assert.True(c.UploadFile("picture", json, tiger.Local(".txt"), "UploadFile"));
                Assert.Equal("打印格式", File.ReadAllText(Path.Combine(tiger.Folder, "picture", "f.txt")));
                // the upload's answer is read, so the next request on the kept-alive socket gets its own
                using (var f = new Jalmevik.FWS.fclient())
                {
                    f.Connect("127.0.0.1", tiger.Port);
                    f.UploadFile("picture", json, tiger.Local(".txt"));
                    Assert.Equal("update20260101;", f.PostString("GetDBUpdateScript", new g.xdicstring { ["apptime"] = "2000-01-01", ["version"] = "2025" }).Item2);
                }
                // Changing the key is enough for a refusal: the client returns false and keeps the
                // server's message in ErrorMessage.
                Assert.False(c.UploadFile("picture", json.Replace("YOUR_", "MY_"), tiger.Local(".txt"), "UploadFile"));
                Assert.Contains("未经授权的访问", c.ErrorMessage);
                // program upgrades are taken only on the vendor's listed machines
                Assert.False(c.UploadFile("UpgradeFiles", json, tiger.Local(".txt"), "UpgradeFile"));
                Assert.Contains("当前服务器不支持本项操作", c.ErrorMessage);
            }
            File.Delete(tiger.Local(".txt"));
        }

        [Fact]
        public void Files_outside_the_service_and_unknown_functions_are_refused()
        {
            // A relative path climbing out of the served folders makes GetFile throw.
            using (var c = tiger.Client())
                Assert.ThrowsAny<Exception>(() => c.GetFile("../../Tiger.ini", tiger.Local(".ini")));
            // An unknown Func and a missing template folder each come back as error text in a
            // normal answer, not as an exception.
            Assert.Contains("无效的接口函数", Post("PostToServer", "Func", "GetAnything"));
            Assert.Contains("打印格式目录不存在", Post("GetDirectoryFileList", "path", @"C:\pos\nothere"));
        }
    }
}
