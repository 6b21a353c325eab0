/*
 * Checks FileServerService.PreviewFile against a view that records what it is sent. The
 * constructor resets platform parameters, empties two tables, installs an HttpContext for
 * erp.test:8080 and builds a view on a dc01 context; Dispose resets both shared settings. With the
 * local service, an opened preview adds one OpenClientLocalResource action, sends it once and
 * shows one message. Without the local service, the BOS_FilePreview form is shown instead. The
 * last test calls the office-to-PDF converter directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.FileServer;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Xunit;

namespace FileServer.Tests
{
    public class PreviewTests : IDisposable
    {
        private readonly FileServerService _service = new FileServerService();
        private readonly DynamicFormView _view;

        public PreviewTests()
        {
            PlatformParams.Reset();
            Db.Clear("T_BAS_ATTACHMENT", "T_BAS_FILESERVERFILEINFO");
            // The scheme, host and port of this URL are what the absolute download links must
            // start with.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://erp.test:8080/page.aspx", ""), new HttpResponse(TextWriter.Null));
            var ctx = Db.NewContext("dc01");
            ctx.ClientInfo.BrowserType = "Chrome on Windows";
            _view = new DynamicFormView(ctx, "BD_Test", "page-1");
        }

        public void Dispose()
        {
            PlatformParams.Reset();
            HttpContext.Current = null;
        }

        private FilePreviewArgs Args(bool local = true, int index = 0) =>
            new FilePreviewArgs { View = _view, ForceLocalService = local, CurrentFileIndex = index, FormId = "BD_Test", BillNo = "B001", FieldKey = "FFile" };

        /// <summary>
        /// Checks the single action, its single send and the one message shown before every
        /// successful local open, then returns the action's JSON.
        /// </summary>
        private JSONObject OpenedResource()
        {
            var action = _view.Actions.Single();
            Assert.Equal("OpenClientLocalResource", action.Key);
            Assert.Equal(1, _view.SentActions);
            Assert.Equal("附件正在加载中..", _view.Messages.Single());
            return (JSONObject)action.Value;
        }

        [Fact]
        public void AnAttachmentIsOpenedByTheLocalServiceWithAnAbsoluteDownloadLink()
        {
            Db.AddAttachment(5, "f5", name: "plan.docx");
            using (var log = new LogCapture())
            {
                _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "5") });
                var open = OpenedResource();
                // FileId 5 is an attachment id here. The target name is that attachment's name.
                Assert.StartsWith("http://erp.test:8080/FileUpLoadServices/DownloadHandler?id=", (string)open["filepath"]);
                Assert.Equal("5", open["fileid"]);
                Assert.Equal("plan.docx", open["targetfilename"]);
                Assert.Equal("page-1", open["pageid"]);
                // The behaviour log line may appear after PreviewFile returns, so the test polls
                // up to 50 times 100 ms, five seconds in all.
                for (int i = 0; i < 50 && !log.Text.Contains("LocalViewService"); i++) Thread.Sleep(100);
                Assert.Contains("DBId:dc01 LocalViewService", log.Text);
            }
        }

        [Fact]
        public void FilePathsAreOpenedWhenPresentAndRefusedWhenMissing()
        {
            var path = Path.Combine(Path.GetTempPath(), "preview one.txt");
            File.WriteAllText(path, "x");
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FilePath, path) });
            var open = OpenedResource();
            // A physical path gets a PhysicalPath_ id, and the space in the file name is encoded
            // as a plus.
            Assert.StartsWith("PhysicalPath_", (string)open["fileid"]);
            Assert.Equal("preview+one.txt", open["targetfilename"]);

            var missing = new DynamicFormView(_view.Context, "BD_Test", "page-2");
            _service.PreviewFile(new FilePreviewArgs { View = missing, ForceLocalService = true }, new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FilePath, path + ".gone") });
            Assert.Equal("附件预览失败，文件不存在。", missing.Messages.Single());
        }

        [Fact]
        public void UnknownAttachmentsAndFileIdsShowTheEmptyDataMessage()
        {
            Db.AddFile("sqlfile", name: "scan.pdf");
            // There is no attachment 77 and no file nosuchfile, and a blank Sql id finds nothing,
            // so all three show the same message.
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "77") });
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.Sql, "nosuchfile") });
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.Sql, " ") });
            Assert.Equal(3, _view.Messages.Count(m => m == "附件预览失败，所选数据包为空。"));

            // A Sql id is looked up as a file id. Its message is the fourth, coming after the
            // three failures.
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.Sql, "sqlfile") });
            Assert.Equal("scan.pdf", OpenedResourceAfter(3)["targetfilename"]);
        }

        private JSONObject OpenedResourceAfter(int messages)
        {
            Assert.Equal("附件正在加载中..", _view.Messages[messages]);
            return (JSONObject)_view.Actions.Single().Value;
        }

        [Fact]
        public void Base64ContentIsWrittenToTheTempFolderAndOpened()
        {
            var bytes = new byte[] { 137, 80, 78, 71 };
            // The file is written as chart.png in the temp folder without the ../ part, while the
            // target name keeps that part, encoded as ..%2fchart.png.
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.Base64, Convert.ToBase64String(bytes)) { FileName = "../chart.png" } });
            var open = OpenedResource();
            Assert.Equal("..%2fchart.png", open["targetfilename"]);
            Assert.Equal(bytes, File.ReadAllBytes(PathUtils.GetPhysicalPath("TempFilePath", "chart.png")));
        }

        [Fact]
        public void TheLocalServiceRefusesOtherSystemsAndForbiddenDownloads()
        {
            // A browser string naming another operating system is refused with its own message.
            // The empty string set next passes that check.
            _view.Context.ClientInfo.BrowserType = "Safari on macOS";
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "9") { FileName = "a.docx" } });
            Assert.Equal("此操作系统不支持本地文件服务预览。", _view.Messages.Last());

            _view.Context.ClientInfo.BrowserType = string.Empty;
            Db.AddAttachment(6, "f6", name: "secret.docx");
            // Attachment 6, with FISALLOWDOWNLOAD set to '1', and arguments with CanDownload false
            // each give the forbidden-download message, two in all. DontVerifyDownload then lets
            // attachment 6 open.
            Db.Exec("UPDATE T_BAS_ATTACHMENT SET FISALLOWDOWNLOAD = '1' WHERE FID = 6");
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "6") });
            var args = Args();
            args.CanDownload = false;
            _service.PreviewFile(args, new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "9") { FileName = "a.docx" } });
            Assert.Equal(2, _view.Messages.Count(m => m == "当前附件禁止下载，无法进行本地服务预览。"));

            PlatformParams.Set("{\"DontVerifyDownload\": true}");
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "6") });
            Assert.Equal("OpenClientLocalResource", _view.Actions.Single().Key);
        }

        [Fact]
        public void ThePreviewFormIsShownWithoutTheLocalService()
        {
            var files = new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "5") };
            var args = Args(local: false);
            _service.PreviewFile(args, files);
            var form = _view.ShownForms.Single();
            Assert.Equal("BOS_FilePreview", form.FormId);
            Assert.Equal("page-1", form.ParentPageId);
            // The form receives the same argument and list objects, not copies, and a width of 0.
            Assert.Same(args, form.CustomComplexParams["args"]);
            Assert.Same(files, form.CustomComplexParams["fileInfo"]);
            Assert.Equal(0, form.Width);

            // With full-screen online preview on, the second form is 10000 wide. Local resource
            // opening is enabled too, yet no action is added.
            PlatformParams.Set("{\"IsEnableLocalResOpen\": true, \"IsFullScreenOnlinePreview\": true}");
            _service.PreviewFile(Args(local: false), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "5") { FileName = "photo.JPG" } });
            Assert.Equal(10000, _view.ShownForms[1].Width);
            Assert.Empty(_view.Actions);
        }

        [Fact]
        public void AnIndexOutOfRangeEndsInTheErrorMessage()
        {
            // Index 3 into a one-item list fails. At StackTraceLevel 0 the error shows no stack
            // frames, and at 100 it names PreviewFile.
            _service.PreviewFile(Args(index: 3), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "5") });
            Assert.DoesNotContain(" at ", _view.ErrorMessages.Single());
            Assert.Empty(_view.Actions);
            KDConfiguration.Current.StackTraceLevel = 100;
            try { _service.PreviewFile(Args(index: 3), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "5") }); }
            finally { KDConfiguration.Current.StackTraceLevel = 0; }
            Assert.Contains("PreviewFile", _view.ErrorMessages[1]);
            // An empty FileId gives the same message as unknown data, not an error.
            _service.PreviewFile(Args(), new List<FilePreviewInfo> { new FilePreviewInfo(FilePreviewType.FileId, "") });
            Assert.Equal("附件预览失败，所选数据包为空。", _view.Messages.Single());
        }

        [Fact]
        public void OfficeFilesComeBackAsPdfOrWithTheConvertersMessage()
        {
            var source = Path.Combine(Path.GetTempPath(), "convert-me.docx");
            File.WriteAllText(source, "document body");
            var converter = new PreviewFileConvertService();
            var pdf = converter.ConvertOfficeToPreviewFile(Db.Ctx, new KDFile { ID = "c1", suffix = ".docx" }, new Uri(source).AbsoluteUri);
            Assert.True(pdf.Success, pdf.Message);
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf.ContentBytes, 0, 4));
            // The source body, document body, is 13 bytes: 8, plus a space, plus 4.
            Assert.Contains("c1.pdf: converted from 13 bytes", System.Text.Encoding.ASCII.GetString(pdf.ContentBytes));

            var refused = converter.ConvertOfficeToPreviewFile(Db.Ctx, new KDFile { ID = "c2", suffix = ".exe" }, new Uri(source).AbsoluteUri);
            Assert.False(refused.Success);
            // The suffix appears in the message without its dot.
            Assert.Equal("Unsupported file type: exe", refused.Message);

            var old = KDConfiguration.Current.PreviewFileConvertServiceUrl;
            // Nothing listens on port 1 of the loopback address, so the result carries a
            // WebException. The URL is restored in finally.
            KDConfiguration.Current.PreviewFileConvertServiceUrl = "http://127.0.0.1:1/";
            try
            {
                var down = converter.ConvertOfficeToPreviewFile(Db.Ctx, new KDFile { ID = "c3", suffix = ".docx" }, new Uri(source).AbsoluteUri);
                Assert.False(down.Success);
                Assert.Contains("WebException", down.Message);
            }
            finally { KDConfiguration.Current.PreviewFileConvertServiceUrl = old; }
        }
    }
}
