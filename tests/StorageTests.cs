/*
 * Checks the lookups that decide where files go: the upload directory, a data center's cloud
 * upload folder, the storage plugin and storage type in use, and the file counts per server or
 * storage. It also covers attachment flags and the move of files with no location onto a file
 * server. The constructor empties all six tables, so each test inserts only the rows it needs
 * through Db. Static KDFileService and CloudStorageService lookups take the data center id Db.Id,
 * while FileServerService methods take a context.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.FileServer.App.Core;
using Xunit;

namespace FileServer.Tests
{
    public class StorageTests
    {
        private readonly FileServerService _service = new FileServerService();

        public StorageTests()
        {
            Db.Clear("T_BAS_FILESERVERFILEINFO", "T_BAS_FILESERVERDIRINFO", "T_BAS_ATTACHMENT", "T_META_STORAGESERVICE", "T_BAS_STORAGESERVICEPLUGIN", "T_BAS_FILESERVERINFO");
        }

        [Fact]
        public void UploadDirectoryIsTheDefaultOrTheOnlyOne()
        {
            Db.AddDir(1, "/one", "", false);
            Db.AddDir(2, "/two", "t2", true);
            Db.AddDir(0, "/zero", "", true);
            // Of the two default directories, id 0 is passed over and id 2 is chosen. Its tenant
            // folder t2 is appended to the path after a slash.
            Assert.Equal("/two/t2", KDFileService.GetFileServerDirInfoWithoutCatch(Db.Id));
            Assert.Equal(2, KDFileService.GetFileServerDirId(Db.Id));

            Db.Exec("DELETE FROM T_BAS_FILESERVERDIRINFO WHERE FFILESERVERDIRID = 2");
            // The cached getter still returns the deleted directory, while the uncached one
            // re-reads the table. The default id 0 is again passed over, so /one is used, with
            // nothing added for its empty tenant folder.
            Assert.Equal("/two/t2", KDFileService.GetFileServerDirInfo(Db.Id));
            Assert.Equal("/one", KDFileService.GetFileServerDirInfoWithoutCatch(Db.Id));
            Assert.Equal(1, KDFileService.GetFileServerDirId(Db.Id));
        }

        [Fact]
        public void NoUploadDirectoryThrowsAndCachesNothing()
        {
            Db.AddDir(1, "/one", "", false);
            Db.AddDir(3, "/three", "", false);
            // Two directories and no default leave nothing to choose. The cache update, the cached
            // getter and Save all throw, which shows the failed update stored nothing.
            Assert.Throws<KDExceptionUploadDirNotSet>(() => KDFileService.UpdateFileServerInfoCache(Db.Id));
            Assert.Throws<KDExceptionUploadDirNotSet>(() => KDFileService.GetFileServerDirInfo(Db.Id));
            Assert.Throws<KDExceptionUploadDirNotSet>(() => KDFileService.Save(new Kingdee.BOS.FileServer.KDFile { ID = "x" }, Db.Id));
        }

        [Fact]
        public void CloudUploadDirIsTheDatabaseOrTheTenantsHostNumber()
        {
            // dc01 gives its own id, dc02 gives a host number, and dc03 makes the call throw.
            Assert.Equal("dc01", _service.GetCloudFileUploadDir(Db.Ctx));
            Assert.Equal("host02", _service.GetCloudFileUploadDir(ContextFactory.GetContext("dc02")));
            Assert.Throws<KDException>(() => _service.GetCloudFileUploadDir(ContextFactory.GetContext("dc03")));
        }

        [Fact]
        public void CloudStoragePluginLookupsFollowTheUsedRow()
        {
            // With no rows, the lookups give an empty name and -1. After the insert they follow
            // the used row 5, and ByFid reads the unused row 6 by id. An unknown data center gets
            // the empty results rather than an exception.
            Assert.Equal(string.Empty, CloudStorageService.GetCloudStoragePluginClassName(Db.Id));
            Assert.Equal(-1, CloudStorageService.GetCloudStoragePluginId(Db.Id));
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '1', NULL), (6, 'Oss.Plugin', '0', NULL)");
            Assert.Equal("Aws.Plugin", CloudStorageService.GetCloudStoragePluginClassName(Db.Id));
            Assert.Equal(5, CloudStorageService.GetCloudStoragePluginId(Db.Id));
            Assert.Equal("Oss.Plugin", CloudStorageService.GetCloudStoragePluginClassNameByFid(Db.Id, 6));
            Assert.Equal(string.Empty, CloudStorageService.GetCloudStoragePluginClassNameByFid("nowhere", 6));
            Assert.Equal(-1, CloudStorageService.GetCloudStoragePluginId("nowhere"));
            Assert.Equal("Aws.Plugin", _service.GetUsedStorageServiceClassName(Db.Ctx));
        }

        [Fact]
        public void StorageTypeComesFromThePluginOrTheFileServer()
        {
            // No rows give type 0. A used, not-disabled address gives type 1 and its id as a
            // string.
            Assert.Equal(0, _service.GetFileStorgaeType(Db.Ctx));
            Assert.False(_service.UsedFileServer(Db.Ctx));
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID, FFILESERVERHOST, FUSED, FENABLE) VALUES (1, 'fs', '1', '0')");
            Assert.True(_service.UsedFileServer(Db.Ctx));
            Assert.Equal(1, _service.GetFileStorgaeType(Db.Ctx));
            Assert.Equal("1", KDFileService.GetUsedFileServerID(Db.Id));

            Db.Exec("INSERT INTO T_BAS_STORAGESERVICEPLUGIN VALUES ('aws.plugin', 3), ('Oss.Plugin', 4)");
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '1', NULL)");
            // The dictionary keeps each stored case, yet the used class Aws.Plugin still matches
            // aws.plugin. It gives type 3, which wins over the used file server.
            Assert.Equal(new Dictionary<int, string> { { 3, "aws.plugin" }, { 4, "Oss.Plugin" } }, _service.GetFileServicePluginDic(Db.Ctx));
            Assert.Equal(3, _service.GetFileStorgaeType(Db.Ctx));

            Db.Exec("INSERT INTO T_BAS_STORAGESERVICEPLUGIN VALUES (' ', 8)");
            // A blank class name makes the whole lookup fail, with a message that names its value
            // 8.
            var ex = Assert.Throws<KDException>(() => _service.GetFileServicePluginDic(Db.Ctx));
            Assert.Contains("8", ex.Message);
        }

        [Fact]
        public void UsedFileServerIsFalseWhenEveryServerIsDisabled()
        {
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID, FUSED, FENABLE) VALUES (1, '1', '1')");
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (-111111, 'FileServerClassName', '1', NULL)");
            // FENABLE '1' marks the only address disabled. No file server counts as used, even
            // though the -111111 row is in use.
            Assert.False(_service.UsedFileServer(Db.Ctx));
            Assert.Equal(string.Empty, KDFileService.GetUsedFileServerID(Db.Id));
        }

        [Fact]
        public void FileReferencesAreCountedByServerAndStorage()
        {
            Db.AddFile("a", storage: 0, server: 2);
            Db.AddFile("b", storage: 0, server: 2);
            Db.AddFile("c", storage: 5, server: 0);
            // Files a and b count under server 2 and c under storage 5, while the zero ids are
            // left out of both maps. Each check is true when any id given has files of its own
            // kind, and false for an empty list.
            Assert.Equal(new Dictionary<int, int> { { 2, 2 } }, _service.GetFsConnIdsOfFiles(Db.Ctx));
            Assert.Equal(new Dictionary<int, int> { { 5, 1 } }, _service.GetCsConnIdsOfFiles(Db.Ctx));
            Assert.True(_service.IsFileServerServiceUsed(Db.Ctx, new[] { "9", "2" }));
            Assert.False(_service.IsFileServerServiceUsed(Db.Ctx, new[] { "9" }));
            Assert.False(_service.IsFileServerServiceUsed(Db.Ctx, new string[0]));
            Assert.True(_service.IsCloudStorageServiceUsed(Db.Ctx, new[] { "5" }));
            Assert.False(_service.IsCloudStorageServiceUsed(Db.Ctx, new[] { "2" }));
            Assert.False(_service.IsCloudStorageServiceUsed(Db.Ctx, new string[0]));
        }

        [Fact]
        public void AttachmentLookupsByFileId()
        {
            Db.AddFile("a");
            Db.AddAttachment(1, "a", storage: "3");
            // The attachment's FFILESTORAGE is returned as stored, and an unknown file id gives an
            // empty string.
            Assert.Equal("3", KDFileService.GetFileStorgaeByFileId("a", Db.Id));
            Assert.Equal(string.Empty, KDFileService.GetFileStorgaeByFileId("none", Db.Id));
            Assert.True(_service.ExistOtherRef(Db.Ctx, "a"));
            Assert.False(_service.ExistOtherRef(Db.Ctx, "none"));
            // Downloads are allowed by default and for an id with no attachment, while
            // FISALLOWDOWNLOAD '1' blocks them.
            Assert.True(_service.CheckAttachmentIsCanDownload(Db.Ctx, "a"));
            Assert.True(_service.CheckAttachmentIsCanDownload(Db.Ctx, "none"));
            Db.Exec("UPDATE T_BAS_ATTACHMENT SET FISALLOWDOWNLOAD = '1'");
            Assert.False(_service.CheckAttachmentIsCanDownload(Db.Ctx, "a"));
        }

        [Fact]
        public void OldFilesAreMovedToAFileServerOnlyWhenUnassigned()
        {
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID, FCREATEDATE) VALUES (1, ''), (2, NULL), (3, '2026-01-01')");
            // Empty and null creation dates both give true; only a set date gives false.
            Assert.True(_service.IsFileServerAddressSynchronous(Db.Ctx, "1"));
            Assert.True(_service.IsFileServerAddressSynchronous(Db.Ctx, "2"));
            Assert.False(_service.IsFileServerAddressSynchronous(Db.Ctx, "3"));

            Db.AddFile("free");
            Db.AddFile("cloud", storage: 5);
            Db.AddFile("server", server: 3);
            // Only the file with neither a cloud storage nor a server gets address 1. The others
            // keep 0 and 3.
            _service.SynchronousFileServerAddressToFileInfo(Db.Ctx, "1");
            Assert.Equal(1, _service.FindById(Db.Ctx, "free").FileServerId);
            Assert.Equal(0, _service.FindById(Db.Ctx, "cloud").FileServerId);
            Assert.Equal(3, _service.FindById(Db.Ctx, "server").FileServerId);

            Db.AddAttachment(4, "old");
            // Attachment 4 is pointed at file free. Id 5 has no attachment, so that call returns
            // false.
            Assert.True(_service.ChangeDB2FileServer(Db.Ctx, "4", "free"));
            Assert.Equal("free", Db.Scalar<string>("SELECT FFILEID FROM T_BAS_ATTACHMENT WHERE FID = 4"));
            Assert.False(_service.ChangeDB2FileServer(Db.Ctx, "5", "free"));
        }
    }
}
