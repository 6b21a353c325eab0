/*
 * Checks how FileServerService and KDFileService store file records, thumbnails and preview paths.
 * The constructor empties the four tables, registers directory 7 and reloads the directory cache,
 * so records read back afterwards carry that directory's path. Each test writes rows, reads them
 * back through the services and compares the fields.
 */
using System.Linq;
using Kingdee.BOS.FileServer;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Xunit;

namespace FileServer.Tests
{
    public class FileRecordTests
    {
        private readonly FileServerService _service = new FileServerService();

        public FileRecordTests()
        {
            Db.Clear("T_BAS_FILESERVERFILEINFO", "T_BAS_FILESERVERDIRINFO", "T_BAS_THUMBNAIL", "T_BAS_ATTACHMENT");
            // The trailing space in tenantA is expected to be trimmed, because the joined path
            // reads /srv/files/tenantA.
            Db.AddDir(7, "/srv/files", "tenantA ", true);
            KDFileService.UpdateFileServerInfoCache(Db.Id);
        }

        private static KDFile NewFile(string id) => new KDFile { ID = id, Name = "plan.xlsx", Location = "2026/plan.xlsx", RelativePath = "r/2026", FileSize = 10, IsCompleted = false };

        [Fact]
        public void SavedRecordIsReadBackWithTheDirectoryJoinedIn()
        {
            // NewFile sets neither a directory nor a suffix. The record reads back with suffix
            // .xlsx taken from its name, directory 7, and the joined path, which is repeated as
            // ThumbNailPath.
            Assert.True(KDFileService.Save(NewFile("f1"), Db.Id));
            var back = KDFileService.FindById("f1", Db.Id);
            Assert.Equal("plan.xlsx", back.Name);
            Assert.Equal(".xlsx", back.suffix);
            Assert.Equal("7", back.FileServerDirId);
            Assert.Equal("/srv/files/tenantA", back.swfDirPath);
            Assert.Equal(back.swfDirPath, back.ThumbNailPath);
            Assert.Equal(Db.Id, back.dbid);
            Assert.False(back.IsCompleted);

            var update = NewFile("f1");
            update.Name = "plan-v2.xlsx";
            update.FileServerId = 3;
            // Saving again with true for the same id is expected to overwrite the name and
            // FileServerId.
            KDFileService.Save(update, Db.Id, true);
            Assert.Equal("plan-v2.xlsx", KDFileService.GetKDFileById("f1", Db.Id).Name);
            Assert.Equal(3, KDFileService.FindById("f1", Db.Id).FileServerId);

            update.FileSize = 99;
            update.IsCompleted = true;
            KDFileService.Update(update, Db.Id);
            var updated = _service.GetKDFileById(Db.Ctx, "f1");
            Assert.Equal(99, updated.FileSize);
            Assert.True(updated.IsCompleted);

            KDFileService.Delete(update, Db.Id);
            Assert.Null(KDFileService.FindById("f1", Db.Id));
        }

        [Fact]
        public void CloudFileIsSavedWithDirectoryZeroAndTheContextUser()
        {
            var file = NewFile("c1");
            file.FileServerDirId = "7";
            file.FileStorage = 5;
            // The cloud file keeps storage 5 but is stored under directory 0 even though it was
            // given 7, so its directory path reads back empty.
            Assert.True(_service.SaveCloudFile(Db.Ctx, file));
            var back = _service.FindById(Db.Ctx, "c1");
            Assert.Equal("0", back.FileServerDirId);
            Assert.Equal(5, back.FileStorage);
            Assert.Equal(string.Empty, back.swfDirPath);
            _service.Delete(Db.Ctx, "c1");
            Assert.Null(_service.FindById(Db.Ctx, "c1"));
        }

        [Fact]
        public void FindByIdsDropsDuplicatesAndUnknownIds()
        {
            Db.AddFile("a");
            Db.AddFile("b");
            // The repeated a and the unknown missing are dropped. An empty id list gives an empty
            // result, not null.
            var found = _service.FindByIds(Db.Ctx, new[] { "a", "a", "b", "missing" }.ToList());
            Assert.Equal(new[] { "a", "b" }, found.Select(f => f.ID).OrderBy(i => i));
            Assert.Empty(_service.FindByIds(Db.Ctx, new System.Collections.Generic.List<string>()));
        }

        [Fact]
        public void LoadFileInfosInlineUpToTwentyIdsAndAsAnArrayBeyond()
        {
            var ids = Enumerable.Range(0, 25).Select(i => "L" + i).ToArray();
            foreach (var id in ids) Db.AddFile(id);
            // Three known ids plus one that contains a quote give three rows, so the quote must
            // not break the lookup. 27 ids with two repeats give 25 rows, and no ids give null,
            // unlike FindByIds.
            var few = _service.LoadFileInfos(Db.Ctx, ids.Take(3).Concat(new[] { "o'neil" }).ToArray());
            Assert.Equal(3, few.Length);
            Assert.Equal("b.txt", few[0]["FFILENAME"]);
            var many = _service.LoadFileInfos(Db.Ctx, ids.Concat(ids.Take(2)).ToArray());
            Assert.Equal(25, many.Length);
            Assert.Null(_service.LoadFileInfos(Db.Ctx, new string[0]));
        }

        [Fact]
        public void PreviewPathsAreOverwrittenTogether()
        {
            Db.AddFile("p1");
            Db.Exec("UPDATE T_BAS_FILESERVERFILEINFO SET FPICTUREFILEPATH = 'old.png' WHERE FFILEID = 'p1'");
            var file = new KDFile { ID = "p1", swflocation = "p1.swf", PreviewFilePath = "p1.pdf", SwfCount = 4, ThumbnailId = "t1" };
            // One call writes the swf location, preview path, swf count and thumbnail id, and
            // empties the old picture path.
            Assert.True(KDFileService.UpdateSwfLocation(file, Db.Id, "ignored", 0));
            var back = _service.FindById(Db.Ctx, "p1");
            Assert.Equal("p1.swf", back.swflocation);
            Assert.Equal("p1.pdf", back.PreviewFilePath);
            Assert.Equal(string.Empty, back.PictureFilePath);
            Assert.Equal(4, back.SwfCount);
            Assert.Equal("t1", back.ThumbnailId);

            file.PreviewFilePath = "p1-v2.pdf";
            Assert.True(_service.UpdatePreviewInfo(Db.Ctx, file));
            Assert.Equal("p1-v2.pdf", _service.FindById(Db.Ctx, "p1").PreviewFilePath);
            Assert.False(_service.UpdateSwfLocation(Db.Ctx, new KDFile { ID = "unknown" }));
        }

        [Fact]
        public void ThumbnailContentAndSizesRoundTrip()
        {
            // The content includes a byte above 127 and must come back equal, along with both
            // master sizes and the size text.
            var nail = new NailFileInfo { ThumbnailId = "n1", ThumbnailContent = new byte[] { 1, 2, 3, 250 }, ThumbnailLocation = "n1.png", MasterWidth = 640, MasterHeight = 480, ThumbnailSizeArg = "100x75" };
            Assert.True(KDFileService.SaveNailInfo(Db.Ctx, nail));
            var back = KDFileService.GetNailFileInfoById(Db.Ctx, "n1");
            Assert.Equal(nail.ThumbnailContent, back.ThumbnailContent);
            Assert.Equal(640, back.MasterWidth);
            Assert.Equal(480, back.MasterHeight);
            Assert.Equal("100x75", back.ThumbnailSizeArg);

            Db.AddFile("f9");
            Db.AddAttachment(9, "f9");
            Assert.True(KDFileService.UpdateFileNailNumber(Db.Ctx, "f9", "n1"));
            Assert.Equal("n1", _service.FindById(Db.Ctx, "f9").ThumbnailId);
            // Attachment 9 exists and 10 does not, so only the first update reports true.
            Assert.True(_service.UpdateAttachmentNailNumber(Db.Ctx, 9, "n1"));
            Assert.False(_service.UpdateAttachmentNailNumber(Db.Ctx, 10, "n1"));
            Assert.Equal("n1", Db.Scalar<string>("SELECT FTHUMBNAILID FROM T_BAS_ATTACHMENT WHERE FID = 9"));

            // A blank thumbnail id deletes nothing; n1 goes only when it is named.
            KDFileService.DeleteNailInfo(Db.Ctx, " ");
            Assert.NotNull(_service.GetNailFileInfoById(Db.Ctx, "n1"));
            KDFileService.DeleteNailInfo(Db.Ctx, "n1");
            Assert.Null(_service.GetNailFileInfoById(Db.Ctx, "n1"));
        }
    }
}
