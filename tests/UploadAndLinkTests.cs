/*
 * Exercises the file-server service's upload checks, flow-control lookups, preview and download
 * link building, site URL resolution and picture detection. Each test drives the shared service
 * through platform parameters or configuration and asserts on returned messages, URLs and stored
 * tokens. The constructor and Dispose reset the platform parameters, so every test starts from an
 * empty parameter set. Tests that change configuration restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Util;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>A named other-preview plug-in, as a customer would register one.</summary>
    public class NamedPreviewPlugin : AbstractOtherPreviewServicePlugin
    {
        /// <summary>
        /// Builds its answer from the setting name, file name and file URL, so a test can tell this
        /// plug-in produced the link.
        /// </summary>
        public override string GetPreviewUrl(OtherPreviewArg arg) => $"named:{arg.SettingName}:{arg.FileName}:{arg.FileUrl}";
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so the reset in the constructor and in Dispose
    /// runs around every test.
    /// </summary>
    public class UploadAndLinkTests : IDisposable
    {
        private readonly FileServerService _service = new FileServerService();
        private const string FileUrl = "http://files.example.test:8080/FileUpLoadServices/DownloadHandler?id=k1";

        public UploadAndLinkTests() { PlatformParams.Reset(); }

        public void Dispose() { PlatformParams.Reset(); }

        [Fact]
        public void UploadNamesAreCheckedInOrder()
        {
            // A name without an extension is refused before any character check. The semicolon in
            // the next name is in the default illegal set, so the message lists that set.
            Assert.Equal("不支持上传无法识别的文件。", _service.ValidateWhiteList(Db.Ctx, "README").Message);
            var illegal = _service.ValidateWhiteList(Db.Ctx, "a;b.txt");
            Assert.False(illegal.Success);
            Assert.Contains("\\/:*?\"<>|;", illegal.Message);
            Assert.True(_service.ValidateWhiteList(Db.Ctx, "a#b.txt").Success);
            // The "#" character is allowed by default and is refused only once FileNameIllegalChar
            // adds it. The extension check ignores case, so ".PDF" passes.
            PlatformParams.Set("{\"FileNameIllegalChar\": \"#\"}");
            Assert.Contains("#", _service.ValidateWhiteList(Db.Ctx, "a#b.txt").Message);
            Assert.Contains("白名单", _service.ValidateWhiteList(Db.Ctx, "setup.exe").Message);
            Assert.True(_service.ValidateWhiteList(Db.Ctx, "Report.PDF").Success);

            // 117 characters plus ".txt" makes 121 and is refused; dropping one character gives
            // 120, which passes.
            var longName = new string('n', 117) + ".txt";
            Assert.Equal(longName + "的文件名过长.", _service.ValidateFileName(Db.Ctx, longName).Message);
            Assert.True(_service.ValidateFileName(Db.Ctx, longName.Substring(1)).Success);
        }

        /// <summary>
        /// Clears the service's static cached deployment flag so the next call reads the
        /// public-cloud setting again.
        /// </summary>
        private static void ResetPublicCloudFlag() =>
            typeof(FileServerService).GetField("_isDeployAsPublicCloud", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

        [Fact]
        public void FlowControlIsThePlainAnswerOutsideAPublicCloudOrWithoutATenant()
        {
            ResetPublicCloudFlag();
            // Outside a public cloud, the info only echoes the requested type and nothing is
            // flow-controlled, even for a tenant context.
            Assert.Equal(Enu_FlowCrlType.Storage, _service.GetFlowControlInfo(Db.Ctx, Enu_FlowCrlType.Storage).Type);
            Assert.False(_service.GetIsFlowControlled(Db.Ctx));
            var tenant = ContextFactory.GetContext("dc02");
            Assert.Null(_service.GetFlowControlInfo(tenant, Enu_FlowCrlType.NetWork).FId);
            Assert.False(_service.GetIsFlowControlled(tenant));
        }

        [Fact]
        public void FlowControlInAPublicCloudComesFromTheManagementCenterThenTheCache()
        {
            var original = KDConfiguration.Current.ManagementSiteUrl;
            var cloud = Path.Combine(Path.GetTempPath(), "mc-public-cloud.json");
            // Copies the management-site file with IsDeployAsPublicCloud switched to true and
            // points the configuration at the copy.
            File.WriteAllText(cloud, File.ReadAllText(original).Replace("\"IsDeployAsPublicCloud\": false", "\"IsDeployAsPublicCloud\": true"));
            KDConfiguration.Current.ManagementSiteUrl = cloud;
            ResetPublicCloudFlag();
            try
            {
                var tenant = ContextFactory.GetContext("dc02");
                // With flow storage control turned off, even a tenant gets no record. With it on,
                // a context without a tenant still gets none.
                KDConfiguration.Current.IsEnableFlowStorageControl = false;
                Assert.Null(_service.GetFlowControlInfo(tenant, Enu_FlowCrlType.NetWork).FId);
                KDConfiguration.Current.IsEnableFlowStorageControl = true;
                Assert.Null(_service.GetFlowControlInfo(Db.Ctx, Enu_FlowCrlType.NetWork).FId);

                // These values come from the management-center file for the tenant.
                var info = _service.GetFlowControlInfo(tenant, Enu_FlowCrlType.NetWork);
                Assert.Equal("fc02", info.FId);
                Assert.Equal(120, info.Used);
                // The licence knows no dates, so the record comes back as the management center has it, uncached.
                Assert.Equal(100, info.Buy);
                Assert.Equal(0, info.UpDownSpeedLimit);
                Assert.NotSame(info, _service.GetFlowControlInfo(tenant, Enu_FlowCrlType.NetWork));
                Assert.Equal(Enu_FlowCrlType.Storage, _service.GetFlowControlInfo(tenant, Enu_FlowCrlType.Storage).Type);

                // The first answer is kept. After the file switches IsFlowControlled to false, the
                // service still says true, while a fresh proxy reading the file directly says
                // false.
                Assert.True(_service.GetIsFlowControlled(tenant));
                File.WriteAllText(cloud, File.ReadAllText(cloud).Replace("\"IsFlowControlled\": true", "\"IsFlowControlled\": false"));
                Assert.True(_service.GetIsFlowControlled(tenant));
                Assert.False(new ManagementCenterServiceProxy { HostURL = cloud }.GetIsFlowControlled("tenant02"));
            }
            finally
            {
                // Restores the real site file and clears the flag so later tests do not see
                // public-cloud mode.
                KDConfiguration.Current.ManagementSiteUrl = original;
                ResetPublicCloudFlag();
            }
        }

        /// <summary>
        /// Two entries are chosen by the file URL's host and port. The first has printing and a
        /// custom parameter. The second uses port 443 and its own viewer host.
        /// </summary>
        private const string Office365 = @"{""IsUseOtherViewService"": true, ""SelectedViewService"": ""0"", ""OfficeWeb365Entity"": [
  {""Host"": ""files.example.test"", ""Port"": 8080, ""WebSiteId"": ""site1"", ""Vector"": ""12345678"", ""SecretKey"": ""abcdefgh"", ""SupportPrint"": true, ""CustomParam"": ""lang=en""},
  {""Host"": ""secure.example.test"", ""Port"": 443, ""WebSiteId"": ""site2"", ""Vector"": ""87654321"", ""SecretKey"": ""hgfedcba"", ""OfficeWeb365Url"": ""view.example.test""}]}";

        /// <summary>
        /// Reverses the URL-safe substitutions ('_' for '+', '@' for '/'), then DES-decrypts with
        /// the UTF-8 bytes of key and vector, showing that furl carries the file URL.
        /// </summary>
        private static string Decrypt(string furl, string vector, string key)
        {
            var data = Convert.FromBase64String(furl.Replace('_', '+').Replace('@', '/'));
            using (var des = new DESCryptoServiceProvider())
            using (var decryptor = des.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(vector)))
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
        }

        [Fact]
        public void OfficeOnlineLinkIsEncryptedForTheMatchingHostAndPort()
        {
            PlatformParams.Set(Office365);
            // The upper-case extension is accepted. The link uses the entry matching host and port
            // 8080.
            var url = _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = FileUrl, FileName = "plan.DOCX" });
            var furl = HttpUtility.ParseQueryString(new Uri(url).Query)["furl"];
            Assert.StartsWith("http://ow365.cn/?i=site1&furl=", url);
            // SupportPrint adds the print flag, and the entry's CustomParam is appended last.
            Assert.EndsWith("&info=print&lang=en", url);
            Assert.Equal(FileUrl, Decrypt(furl, "12345678", "abcdefgh"));

            // An https file URL on the second entry yields ssl=1 and that entry's viewer host.
            // Without SupportPrint there is no info part.
            var secure = _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = "https://secure.example.test/d?id=2", FileName = "a.pdf" });
            Assert.StartsWith("https://view.example.test/?i=site2&ssl=1&furl=", secure);
            Assert.DoesNotContain("&info=", secure);

            // These are refused in turn: an unsupported extension, a host that matches no entry
            // (the message names it), and a missing file URL.
            Assert.Equal("预览失败，不支持的文件类型。", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = FileUrl, FileName = "a.exe" })).Message);
            Assert.Contains("other.test", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = "http://other.test/x", FileName = "a.pdf" })).Message);
            Assert.Equal("参数传递有误，下载地址不允许为空。", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileName = "a.pdf" })).Message);
            Assert.Contains(".wps", _service.GetOnlineViewSupportTypes(Db.Ctx));
            // OW365Extension replaces the default list; items are trimmed and given a leading dot.
            PlatformParams.Set("{\"OW365Extension\": \"pdf, docx\"}");
            Assert.Equal(new[] { ".pdf", ".docx" }, _service.GetOnlineViewSupportTypes(Db.Ctx));
        }

        /// <summary>
        /// The disabled entry is skipped. "docs" serves docx and xlsx, adding its parameter and
        /// passing the file URL under "src". "rest" has no extensions, so it takes other types
        /// through the plug-in named by its assembly-qualified type.
        /// </summary>
        private const string OtherServices = @"{""IsUseOtherViewService"": true, ""SelectedViewService"": ""1"", ""UploadWhiteList"": ""PDF,txt"", ""OtherPreviewServiceEntity"": [
  {""FSettingName"": ""off"", ""FIsEnable"": false, ""FServerUrl"": ""http://off.test/"", ""FSupportedExtensions"": """", ""FPreviewServicePlugin"": """"},
  {""FSettingName"": ""docs"", ""FIsEnable"": true, ""FServerUrl"": ""http://preview.test/view"", ""FSupportedExtensions"": ""docx, .xlsx"", ""FParameter"": ""mode=1"", ""FFileUrlHandler"": ""src"", ""FPreviewServicePlugin"": """"},
  {""FSettingName"": ""rest"", ""FIsEnable"": true, ""FServerUrl"": ""http://rest.test/"", ""FSupportedExtensions"": """", ""FPreviewServicePlugin"": ""FileServer.Tests.NamedPreviewPlugin, FileServer.Tests""}]}";

        [Fact]
        public void OtherServiceLinkComesFromTheDefaultOrTheNamedPlugin()
        {
            PlatformParams.Set(OtherServices);
            // The default plug-in builds the server URL, then "?", the parameter, and the handler
            // name set to the URL-encoded file URL.
            Assert.Equal("http://preview.test/view?mode=1&src=" + HttpUtility.UrlEncode(FileUrl),
                _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = FileUrl, FileName = "a.docx" }));
            Assert.Equal($"named:rest:a.pdf:{FileUrl}", _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = FileUrl, FileName = "a.pdf" }));
            Assert.StartsWith("http://preview.test/view?", _service.GetOnlineViewUrl(Db.Ctx, FileUrl));
            // Extensions from enabled entries come first, then the upload whitelist lower-cased
            // with dots.
            Assert.Equal(new[] { ".docx", ".xlsx", ".pdf", ".txt" }, _service.GetOnlineViewSupportTypes(Db.Ctx));

            var preview = ServiceHelper.GetService<IOtherPreviewService>();
            var arg = new OtherPreviewArg { Context = Db.Ctx, ServerUrl = "http://p.test/v?x=1", FileUrl = "http://f/1" };
            // A server URL that already has a query gets "&url=" with the file URL encoded. An
            // empty PluginTypeName is filled with the default plug-in's type.
            Assert.Equal("http://p.test/v?x=1&url=http%3a%2f%2ff%2f1", preview.GetPreviewUrl(arg));
            Assert.Contains("DefaultOtherPreviewServicePlugin", arg.PluginTypeName);
            using (var log = new LogCapture())
            {
                // An unknown plug-in type throws, and the failure is logged under the
                // BOS-OtherPreviewService tag.
                Assert.ThrowsAny<Exception>(() => preview.GetPreviewUrl(new OtherPreviewArg { Context = Db.Ctx, PluginTypeName = "No.Such.Plugin, NoSuchAssembly" }));
                Assert.Contains("BOS-OtherPreviewService", log.Text);
            }
        }

        [Fact]
        public void OnlinePreviewRefusesWhenNotEnabledOrNotConfigured()
        {
            var arg = new OtherPreviewArg { FileUrl = FileUrl, FileName = "a.pdf" };
            // Preview is off by default, so both the link and the type list are refused.
            Assert.Equal("BOS平台参数设置未启用第三方预览服务。", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, arg)).Message);
            Assert.Throws<KDException>(() => _service.GetOnlineViewSupportTypes(Db.Ctx));
            PlatformParams.Set("{\"IsUseOtherViewService\": true, \"SelectedViewService\": \"1\"}");
            // Turning preview on without any service entries gives the not-configured message,
            // whichever service is selected.
            Assert.Equal("BOS平台参数设置未配置第三方预览服务相关参数。", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, arg)).Message);
            Assert.Equal("BOS平台参数设置未配置第三方预览服务相关参数。", Assert.Throws<KDException>(() => _service.GetOnlineViewSupportTypes(Db.Ctx)).Message);
            PlatformParams.Set("{\"SelectedViewService\": \"0\"}");
            Assert.Equal("BOS平台参数设置未配置第三方预览服务相关参数。", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, arg)).Message);
            // With "rest" disabled, nothing covers .png, and the message names the extension in
            // brackets.
            PlatformParams.Set(OtherServices.Replace("\"FIsEnable\": true, \"FServerUrl\": \"http://rest.test/\"", "\"FIsEnable\": false, \"FServerUrl\": \"http://rest.test/\""));
            Assert.Contains("【.png】", Assert.Throws<KDException>(() => _service.GetOnlineViewUrl(Db.Ctx, new OtherPreviewArg { FileUrl = FileUrl, FileName = "a.png" })).Message);
        }

        /// <summary>
        /// The download URL is relative; the text after the handler prefix is the cache key of the
        /// stored token.
        /// </summary>
        private static FileTokenData Token(string url) =>
            new FileServerCacheServiceProxy().GetFileTokenData(url.Substring("FileUpLoadServices/DownloadHandler?id=".Length));

        [Fact]
        public void DownloadLinksStoreATokenWithExpiryAndCount()
        {
            var url = _service.GetDownloadUrl(Db.Ctx, DownloadIdType.FileId, "file-1");
            var token = Token(url);
            Assert.Equal("file-1", token.Data["id"]);
            Assert.Equal(DownloadIdType.FileId, token.Data["type"]);
            // Default tokens allow 5 requests for about 180 seconds and ignore repeats from the
            // same session.
            Assert.Equal(5, token.MaxTimes);
            Assert.InRange((token.Expiry - DateTime.Now).TotalSeconds, 170, 180);
            Assert.True(token.IgnoreSameSession);

            // Platform parameters raise these defaults to 10 requests and 300 seconds.
            PlatformParams.Set("{\"OnlyOnceFileURL\": true, \"FileUrlExpiration\": 300, \"FileUrlMaxRequestTimes\": 10}");
            token = Token(_service.GetDownloadUrl(Db.Ctx, DownloadIdType.FilePath, "/tmp/x"));
            Assert.Equal(10, token.MaxTimes);
            Assert.InRange((token.Expiry - DateTime.Now).TotalSeconds, 290, 300);

            // The caller's values 600 and -1 are used here, and ExpTime is removed from the
            // caller's dictionary.
            var other = new Dictionary<string, object> { { "ExpTime", 600 }, { "MaxTimesUsed", -1 }, { "IgnoreSameSession", false } };
            token = Token(_service.GetDownloadUrl(Db.Ctx, DownloadIdType.Sql, "s", other));
            Assert.Equal(-1, token.MaxTimes);
            Assert.False(token.IgnoreSameSession);
            Assert.InRange((token.Expiry - DateTime.Now).TotalSeconds, 590, 600);
            Assert.False(other.ContainsKey("ExpTime"));
            // Here 60 and 3 are not used; the token keeps the platform's 300 seconds and 10
            // requests.
            token = Token(_service.GetDownloadUrl(Db.Ctx, DownloadIdType.Sql, "s", new Dictionary<string, object> { { "ExpTime", 60 }, { "MaxTimesUsed", 3 } }));
            Assert.Equal(10, token.MaxTimes);
            Assert.InRange((token.Expiry - DateTime.Now).TotalSeconds, 290, 300);
        }

        [Fact]
        public void SiteUrlIsTheConfiguredOneOrBuiltFromTheRequestOrCached()
        {
            var ctx = Db.NewContext("dc02");
            // A fresh context with no request and nothing configured cannot build a site URL.
            Assert.Throws<KDException>(() => _service.GetAppSiteOuterNetUrl(ctx, null));
            // Port 80 is dropped and a trailing slash is added. The result is then cached for the
            // next null request.
            Assert.Equal("http://site.test/", _service.GetAppSiteOuterNetUrl(ctx, new HttpRequest("", "http://site.test:80/page.aspx", "")));
            Assert.Equal("http://site.test/", _service.GetAppSiteOuterNetUrl(ctx, null));
            // A later request with a non-default port keeps that port in the result.
            Assert.Equal("http://site.test:8080/", _service.GetAppSiteOuterNetUrl(ctx, new HttpRequest("", "http://site.test:8080/page.aspx", "")));
            // A configured outer URL wins, and its repeated trailing slashes collapse to one.
            KDConfiguration.Current.AppSiteOuterNetUrl = "https://outer.test/app//";
            try { Assert.Equal("https://outer.test/app/", _service.GetAppSiteOuterNetUrl(ctx, null)); }
            finally { KDConfiguration.Current.AppSiteOuterNetUrl = string.Empty; }
        }

        [Fact]
        public void PictureTypesFollowTheClientsList()
        {
            // The default client's list matches case-insensitively and includes .webp. The Windows
            // client's list does not. An extension without a dot never matches.
            Assert.True(_service.IsPicAttachment(Db.NewContext("dc01"), ".WEBP"));
            Assert.False(_service.IsPicAttachment(Db.NewContext("dc01", ClientType.Windows), ".webp"));
            Assert.True(_service.IsPicAttachment(Db.NewContext("dc01", ClientType.Silverlight), ".jpg"));
            Assert.False(_service.IsPicAttachment(Db.NewContext("dc01"), "jpg"));
        }
    }
}
