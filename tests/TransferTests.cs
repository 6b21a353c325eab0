/*
 * Exercises the storage transfer tool's queries in FileServerService. These cover which stores can
 * be picked, the cloud and file-server connection lists, the top folders of a cloud storage, and
 * the WHERE clause built from a filter. They also cover counts and batches of what is left to
 * move, the writes that record a move, and the clearing of content left in the database. The
 * constructor empties the nine tables involved. Filter builds a tuple of store codes, a date range
 * around today and an optional bill-type list, and several tests pass 21-entry id lists for the
 * long-list path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>The storage transfer tool: choices, counts, batches, recording and dirty data.</summary>
    public class TransferTests
    {
        private readonly FileServerService _service = new FileServerService();
        /// <summary>
        /// The range runs from yesterday to two days ahead, so rows written during a test fall
        /// inside it.
        /// </summary>
        private static readonly DateTime From = DateTime.Today.AddDays(-1), To = DateTime.Today.AddDays(2);

        public TransferTests()
        {
            Db.Clear("T_BAS_ATTACHMENT", "T_BAS_FILESERVERFILEINFO", "T_BAS_THUMBNAIL", "T_BAS_FILESERVICETRANHIS", "T_META_STORAGESERVICE",
                "T_BAS_STORAGESERVICEPLUGIN", "T_BAS_FILESERVERINFO", "T_META_FORMENUMITEM", "T_META_FORMENUMITEM_L");
        }

        /// <summary>
        /// Builds n bill types with MulObjType_Id values BT0 to BT(n-1), the field the filter
        /// reads.
        /// </summary>
        private static DynamicObjectCollection BillTypes(int count)
        {
            var type = new DynamicObjectType("BillType");
            type.Properties.Add(new DynamicProperty("MulObjType_Id", typeof(string)));
            var items = new DynamicObjectCollection(type);
            items.AddRange(Enumerable.Range(0, count).Select(i => new DynamicObject(type) { ["MulObjType_Id"] = "BT" + i }));
            return items;
        }

        /// <summary>
        /// Zero bill types passes null, which puts no bill-type condition on the filter.
        /// </summary>
        private static Tuple<string[], DateTime, DateTime, DynamicObjectCollection> Filter(string[] stores, int billTypes = 0) =>
            Tuple.Create(stores, From, To, billTypes == 0 ? null : BillTypes(billTypes));

        /// <summary>
        /// Inserts count rows starting at FID first, all under one store and bill type. Each row
        /// has file id file{n}, name n{n}.txt and the two content bytes 1 and 2, and PostgreSQL's
        /// GENERATE_SERIES makes the rows in one statement.
        /// </summary>
        private static void AddDbAttachments(int first, int count, string storage, string billType = "BT0") =>
            Db.Exec($"INSERT INTO T_BAS_ATTACHMENT(FID, FFILEID, FFILESTORAGE, FBILLTYPE, FINTERID, FATTACHMENT, FATTACHMENTNAME) " +
                    $"SELECT G, 'file' || G, '{storage}', '{billType}', '1', '\\x0102'::BYTEA, 'n' || G || '.txt' FROM GENERATE_SERIES({first}, {first + count - 1}) G");

        [Fact]
        public void TargetStoresLeaveOutTheExcludedItemAndTheSourceOnlyItem()
        {
            // Inserts six enum items, with captions from the 2052 language rows. Four are under
            // the form the tool reads, one of those ('7') has the last column set to '1', and one
            // is under another form. Neither of the last two appears in the results below.
            Db.Exec(@"INSERT INTO T_META_FORMENUMITEM VALUES
('db', '5f910924-50c4-4c1b-8fd6-d006ef9d2aac', '0', 1, '0'), ('fs', '5f910924-50c4-4c1b-8fd6-d006ef9d2aac', '1', 2, '0'),
('81aff423-970d-435f-af31-c72a17549c46', '5f910924-50c4-4c1b-8fd6-d006ef9d2aac', '9', 3, '0'),
('017785c6-1ac9-49cd-81ad-673b6860547d', '5f910924-50c4-4c1b-8fd6-d006ef9d2aac', '8', 4, '0'),
('gone', '5f910924-50c4-4c1b-8fd6-d006ef9d2aac', '7', 5, '1'), ('elsewhere', 'other-form', '6', 6, '0');
INSERT INTO T_META_FORMENUMITEM_L SELECT FENUMID, 2052, 'caption ' || FVALUE FROM T_META_FORMENUMITEM;");
            // The captions hold 0, 1, 9 and 8 in sequence order. Store types drop 9, and targets
            // start with an empty item and drop both 9 and 8, so the item at index 2 is store 1.
            var captions = _service.LoadTargetStore(Db.Ctx, out var storeTypes, out var targets);
            Assert.Equal(new[] { "0", "1", "9", "8" }, captions.Keys);
            Assert.Equal("caption 9", captions["9"]);
            Assert.Equal(new[] { "0", "1", "8" }, storeTypes.Items.Select(i => i.Value));
            Assert.Equal(new[] { "", "0", "1" }, targets.Items.Select(i => i.Value));
            Assert.Equal("caption 1", targets.Items[2].Caption.Value);
        }

        [Fact]
        public void CloudConnectionsAreListedWithTheirDecodedConfiguration()
        {
            var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"Bucket\":\"b1\"}"));
            // Row 5 holds the Base64 text inside XML tags and row 6 holds it bare; both decode to
            // the same JSON. Row -111111 and the Oss row are left out, leaving keys 5 and 6.
            Db.Exec($"INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '1', '<xml>{encoded}</xml>'), (6, 'Aws.Plugin', '0', '{encoded}'), (-111111, 'Aws.Plugin', '1', '{encoded}'), (7, 'Oss.Plugin', '1', '{encoded}')");
            var connections = new EnumObject();
            var configs = _service.LoadCloudStorageConnConfigObj(Db.Ctx, "Aws.Plugin", ref connections);
            Assert.Equal(new[] { "5", "6" }, configs.Keys);
            Assert.Equal("{\"Bucket\":\"b1\"}", configs["5"]);
            // Each caption is the id, the class name and a mark that differs with FUSED.
            Assert.Equal("5：Aws.Plugin （启用）", connections.Items[0].Caption.Value);
            Assert.Equal("6：Aws.Plugin （禁用）", connections.Items[1].Caption.Value);
        }

        [Fact]
        public void FileServerConnectionsHaveCaptionsWithAndWithoutPort()
        {
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID, FSCHEME, FFILESERVERHOST, FPORT, FVIRDIR, FUSED, FENABLE) VALUES (1, 'http', 'fs1', '8080 ', 'files', '1', '0'), (2, 'https', 'fs2', '', 'docs', '0', '1')");
            var connections = new EnumObject();
            var args = _service.LoadFileServerConnConfigObj(Db.Ctx, ref connections);
            Assert.Equal("1：http://fs1:8080/files/ （默认，不禁用）", connections.Items[0].Caption.Value);
            Assert.Equal("2：https://fs2/docs/ （非默认，禁用）", connections.Items[1].Caption.Value);
            Assert.Equal("8080", args["1"].Port);
            Assert.Equal("fs2", args["2"].FileServerHost);
        }

        [Fact]
        public void CloudTopFoldersAreFoundUntilNothingNewTurnsUp()
        {
            Db.AddFile("r", storage: 5, location: "root.txt");
            Db.AddFile("a", storage: 5, location: "docs/a/x.pdf");
            Db.AddFile("b", storage: 5, location: "docs/b.pdf");
            Db.AddFile("c", storage: 5, location: "img/c.png");
            Db.AddFile("d", storage: 6, location: "other/d.png");
            Db.AddFile("e", storage: 7, location: "root.txt");
            // Only files inside a folder count. root.txt adds nothing, while docs/a/x.pdf and
            // docs/b.pdf both give docs, and rows of other storages are ignored. Storage 7,
            // holding only a root file, gives none, and so does storage 0.
            Assert.Equal(new[] { "docs", "img" }, _service.GetAwsStorageDirs(Db.Ctx, 5).OrderBy(d => d));
            Assert.Empty(_service.GetAwsStorageDirs(Db.Ctx, 7));
            Assert.Empty(_service.GetAwsStorageDirs(Db.Ctx, 0));
        }

        [Fact]
        public void WhereFilterCoversStoresAndBillTypes()
        {
            // Sets up three store-0 rows under BT0, two store-1 rows under BT1 and one store-3 row
            // under BT25.
            AddDbAttachments(1, 3, "0", "BT0");
            AddDbAttachments(4, 2, "1", "BT1");
            AddDbAttachments(6, 1, "3", "BT25");
            int Matches(Tuple<string[], DateTime, DateTime, DynamicObjectCollection> filter)
            {
                var where = _service.GetAllWhereFilterSql(filter, out var ps);
                return DBUtils.ExecuteScalar(Db.Ctx, "SELECT COUNT(1) FROM T_BAS_ATTACHMENT WHERE " + where, 0, ps.ToArray());
            }
            // With no store, the clause is the always-false 1 = 2 and needs no parameters.
            Assert.Equal("1 = 2 ", _service.GetAllWhereFilterSql(Filter(new string[0]), out var none));
            Assert.Empty(none);
            Assert.Equal(3, Matches(Filter(new[] { "0" })));
            Assert.Equal(6, Matches(Filter(new[] { "0", "1", "3" })));
            // One bill type keeps the three BT0 rows. Twenty types run BT0 to BT19 and give 3 + 2
            // = 5, leaving BT25 out; 26 types reach BT25 and give all 6.
            Assert.Equal(3, Matches(Filter(new[] { "0", "1" }, 1)));
            Assert.Equal(5, Matches(Filter(new[] { "0", "1", "3" }, 20)));
            Assert.Equal(6, Matches(Filter(new[] { "0", "1", "3" }, 26)));
            Assert.Equal(0, Matches(Tuple.Create(new[] { "0" }, From.AddDays(-10), From.AddDays(-5), (DynamicObjectCollection)null)));
            Db.Exec("UPDATE T_BAS_ATTACHMENT SET FCREATETIME = '2026-12-01 10:00'");
            // The rows are stamped at ten in the morning, yet a range that ends on that day still
            // matches, so the end date covers its whole day.
            Assert.Equal(3, Matches(Tuple.Create(new[] { "0" }, new DateTime(2026, 11, 30), new DateTime(2026, 12, 1), (DynamicObjectCollection)null)));
        }

        [Fact]
        public void TransferCountsAreGroupedByBillTypeAndStorage()
        {
            AddDbAttachments(1, 2, "0", "BT0");
            AddDbAttachments(3, 2, "3", "BT1");
            Db.AddFile("file3", storage: 5);
            Db.AddFile("file4", storage: 6);
            // With source 3 and id 5, store-0 rows count as they are, but store-3 rows count only
            // when their file is on storage 5. file3 is and file4 is on 6, so BT1 counts 1. Each
            // tuple is bill type, store and count.
            var counts = _service.GetCalculateTransInfo(Db.Ctx, "3", "5", Filter(new[] { "0", "3" }));
            Assert.Equal(new[] { "BT0|0|2", "BT1|3|1" }, counts.Select(c => $"{c.Item1}|{c.Item2}|{c.Item3}").OrderBy(c => c));
            // With source 1 both store-3 rows count, so id 5 does not narrow them here.
            var byServer = _service.GetCalculateTransInfo(Db.Ctx, "1", "5", Filter(new[] { "3" }));
            Assert.Equal(2, byServer.Single().Item3);
        }

        [Fact]
        public void FileFieldCountsFallUnderThePluginValueOrTheFileServer()
        {
            // Aws.Plugin maps to store value 3, so files on storages 5 and 7 fall under 3, while
            // files on servers 1 and 2 fall under 1.
            Db.Exec("INSERT INTO T_BAS_STORAGESERVICEPLUGIN VALUES ('Aws.Plugin', 3)");
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '1', NULL), (7, 'Aws.Plugin', '0', NULL)");
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID) VALUES (1), (2)");
            Db.AddFile("fa", server: 1);
            Db.AddFile("fb", server: 2);
            Db.AddFile("fc", storage: 5);
            Db.AddFile("fd", storage: 7);
            Db.AddFile("fe", server: 1);
            Db.AddAttachment(1, "fe");
            var filter = new FileTransferFilterParams { StoreTypes = new[] { "1", "3" }, DateStart = From, DateEnd = To };
            var counts = _service.GetFielFieldTransInfo(Db.Ctx, "3", "7", filter);
            // Store 1 counts fa and fb but not fe, which an attachment references. Store 3 counts
            // fc but not fd, which is on storage 7, the id passed in.
            Assert.Equal(2, counts["1"]);
            Assert.Equal(1, counts["3"]);
            Assert.Equal(new[] { "fa", "fb", "fc" }, _service.GetFileFieldTranList(Db.Ctx, "3", "7", filter, new List<string>()).Keys.OrderBy(k => k));
            // Ids in the exclusion list are dropped, whether the list is short or has 22 entries.
            Assert.Equal(new[] { "fc" }, _service.GetFileFieldTranList(Db.Ctx, "3", "7", filter, new List<string> { "fa", "fb" }).Keys);
            var excluded = Enumerable.Range(0, 21).Select(i => "x" + i).Concat(new[] { "fa" }).ToList();
            Assert.Equal(new[] { "fb", "fc" }, _service.GetFileFieldTranList(Db.Ctx, "3", "7", filter, excluded).Keys.OrderBy(k => k));
            // Store value 4 has no files, so the result has no keys at all.
            Assert.Empty(_service.GetFielFieldTransInfo(Db.Ctx, "3", "7", new FileTransferFilterParams { StoreTypes = new[] { "4" }, DateStart = From, DateEnd = To }));
            Db.Exec("UPDATE T_BAS_FILESERVERFILEINFO SET FCREATEDATE = '2026-12-01 10:00'");
            var lastDay = new FileTransferFilterParams { StoreTypes = new[] { "1", "3" }, DateStart = new DateTime(2026, 11, 30), DateEnd = new DateTime(2026, 12, 1) };
            // As with the attachment filter, files stamped late on the range's last day still
            // count.
            Assert.Equal(2, _service.GetFielFieldTransInfo(Db.Ctx, "3", "7", lastDay)["1"]);
            Assert.Equal(3, _service.GetFileFieldTranList(Db.Ctx, "3", "7", lastDay, new List<string>()).Count);
        }

        [Fact]
        public void CloudFolderMovesSkipTheTargetFolder()
        {
            Db.AddFile("a", storage: 5, location: "docs/a.pdf");
            Db.AddFile("b", storage: 5, location: "docs/b.pdf");
            Db.AddFile("c", storage: 5, location: "img/c.png");
            Db.AddFile("d", storage: 6, location: "docs/d.png");
            var filter = new FileTransferFilterParams { SourceAwsDirs = new[] { "docs", "IMG" }, TargetAwsDir = "img" };
            // IMG matches the target img regardless of case and is skipped, and d is on another
            // storage. That leaves only docs, with a and b.
            Assert.Equal(new Dictionary<string, int> { { "docs", 2 } }, _service.GetAwsDirMoveTransInfo(Db.Ctx, 5, filter));
            Assert.Equal(new[] { "a", "b" }, _service.GetAwsDirMoveTranList(Db.Ctx, 5, filter, new List<string>()).OrderBy(i => i));
            var many = Enumerable.Range(0, 21).Select(i => "x" + i).Concat(new[] { "a" }).ToList();
            Assert.Equal(new[] { "b" }, _service.GetAwsDirMoveTranList(Db.Ctx, 5, filter, many));
            // A source that is the target, or a filter with no folders, gives nothing.
            Assert.Empty(_service.GetAwsDirMoveTranList(Db.Ctx, 5, new FileTransferFilterParams { SourceAwsDirs = new[] { "img" }, TargetAwsDir = "img" }, new List<string>()));
            Assert.Empty(_service.GetAwsDirMoveTranList(Db.Ctx, 5, new FileTransferFilterParams(), new List<string>()));
        }

        [Fact]
        public void DatabaseBatchesHoldAtMostAThousandAndLeaveExcludedIdsOut()
        {
            AddDbAttachments(1, 1005, "0");
            Db.Exec("INSERT INTO T_BAS_ATTACHMENT(FID, FFILESTORAGE, FATTACHMENT) VALUES (2000, '0', NULL)");
            // The 1005 rows with content give a batch capped at 1000.
            Assert.True(_service.TryGetDatabaseTranList(Db.Ctx, Filter(new[] { "0" }), new List<string>(), out var batch));
            Assert.Equal(1000, batch.Count);
            Db.Exec("DELETE FROM T_BAS_ATTACHMENT WHERE FID > 30 AND FID < 2000");
            // Rows 1 to 30 and row 2000 remain. Excluding 1 and 2 (with 2 listed twice) leaves 28,
            // since row 2000, whose content is null, is not included.
            _service.TryGetDatabaseTranList(Db.Ctx, Filter(new[] { "0" }), new List<string> { "1", "2", "2" }, out batch);
            Assert.Equal(28, batch.Count);
            _service.TryGetDatabaseTranList(Db.Ctx, Filter(new[] { "0" }), Enumerable.Range(1, 25).Select(i => i.ToString()).ToList(), out batch);
            Assert.Equal(new[] { "26", "27", "28", "29", "30" }, batch.OrderBy(i => int.Parse(i)));
            // With no store there is no batch, and the call returns false.
            Assert.False(_service.TryGetDatabaseTranList(Db.Ctx, Filter(new string[0]), new List<string>(), out batch));

            // Only two rows come back for the three ids, the first holding the two content bytes.
            using (var reader = _service.GetDBFileReader(Db.Ctx, new List<string> { "26", "27", "2000" }))
            {
                Assert.True(reader.Read());
                Assert.Equal(new byte[] { 1, 2 }, (byte[])reader["FAttachment"]);
                Assert.True(reader.Read());
                Assert.False(reader.Read());
            }
            var ids = Enumerable.Range(1, 25).Select(i => i.ToString()).ToList();
            // All 25 ids of the longer list come back.
            using (var reader = _service.GetDBFileReader(Db.Ctx, ids))
            {
                int rows = 0;
                while (reader.Read()) rows++;
                Assert.Equal(25, rows);
            }
        }

        [Fact]
        public void FileServiceBatchesCompareTheTargetByServerOrStorage()
        {
            AddDbAttachments(1, 3, "1");
            Db.AddFile("file1", server: 2);
            Db.AddFile("file2", storage: 2);
            // Store-1 attachments 1 to 3 use file1 to file3. With source type 1, the target 2 is
            // compared with the server id, so file1 on server 2 drops out. Each tuple is
            // attachment id, file id and name.
            Assert.True(_service.TryGetFileServiceTranList(Db.Ctx, "1", "2", Filter(new[] { "1" }), new List<string>(), out var byServer));
            Assert.Equal(new[] { "file2", "file3" }, byServer.Select(t => t.Item2).OrderBy(f => f));
            Assert.Equal("n3.txt", byServer.Single(t => t.Item1 == "3").Item3);
            // With type 3, the target is compared with the storage, so file2 drops out. Excluding
            // attachment 3 then leaves file1.
            _service.TryGetFileServiceTranList(Db.Ctx, "3", "2", Filter(new[] { "1" }), new List<string> { "3" }, out var byStorage);
            Assert.Equal(new[] { "file1" }, byStorage.Select(t => t.Item2));
        }

        /// <summary>
        /// Builds a successful result whose location is the new path, used in the file, viewer and
        /// preview dictionaries.
        /// </summary>
        private static FileUploadOnlyResult Moved(string location) => new FileUploadOnlyResult { Success = true, Location = location, RelativePath = "rel/" + location, FileServerDirId = 3 };

        [Fact]
        public void AMoveToAFileServerKeepsTheOldLocationInTheHistory()
        {
            Db.AddFile("f1", storage: 5, location: "cloud/f1.doc");
            Db.AddFile("f2", storage: 5, location: "cloud/f2.doc");
            Db.AddFile("f3", storage: 5, location: "cloud/f3.doc");
            Db.AddAttachment(1, "f1", storage: "3");
            Db.AddAttachment(2, "f3", storage: "3");
            var batch = new DateTime(2026, 12, 1, 8, 30, 0);
            // The batch start is read from the call context slot TransFileBatch. The slot is freed
            // afterwards so later tests on this thread see no batch.
            CallContext.SetData("TransFileBatch", batch);
            try
            {
                // The arguments are target type 1, server 9, then results for the files, the
                // viewer copies and the previews. f2 fails and is neither moved nor recorded,
                // which leaves two history rows.
                _service.UpdateFileServiceStorageTransfer(Db.Ctx, 1, 9,
                    new Dictionary<string, FileServiceResult> { { "f1", Moved("new/f1.doc") }, { "f2", new FileServiceResult { Success = false } }, { "f3", Moved("new/f3.doc") } },
                    new Dictionary<string, FileServiceResult> { { "f1", Moved("new/f1.swf") }, { "f3", new FileServiceResult { Message = "NotSupportFileReview" } } },
                    new Dictionary<string, FileServiceResult> { { "f1", new FileServiceResult { Message = "other failure" } }, { "f3", Moved("new/f3.pdf") } });
            }
            finally { CallContext.FreeNamedDataSlot("TransFileBatch"); }

            var fid = Db.Scalar<string>("SELECT FID FROM T_BAS_FILESERVICETRANHIS WHERE FFILEID = 'f1'");
            var history = KDFileService.GetTransferRecord(Db.Ctx, fid);
            // The history keeps the old location, store type 3, the old storage 5 and the batch
            // start from the call context.
            Assert.Equal("cloud/f1.doc", history.Location);
            Assert.Equal(3, history.FileStorageType);
            Assert.Equal(5, history.FileStorage);
            Assert.Equal(batch, Db.Scalar<DateTime>("SELECT FBATCHSTARTDATE FROM T_BAS_FILESERVICETRANHIS WHERE FFILEID = 'f1'"));
            Assert.Equal(2L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVICETRANHIS"));

            var f1 = _service.FindById(Db.Ctx, "f1");
            // f1 now sits on server 9 with storage 0. Its viewer copy is recorded with count 1,
            // and its failed preview leaves an empty path.
            Assert.Equal("new/f1.doc", f1.Location);
            Assert.Equal(0, f1.FileStorage);
            Assert.Equal(9, f1.FileServerId);
            Assert.Equal("new/f1.swf", f1.swflocation);
            Assert.Equal(1, f1.SwfCount);
            Assert.Equal(string.Empty, f1.PreviewFilePath);
            var f3 = _service.FindById(Db.Ctx, "f3");
            // A NotSupportFileReview message is stored in place of the viewer location, while f3's
            // preview path is set.
            Assert.Equal("NotSupportFileReview", f3.swflocation);
            Assert.Equal("new/f3.pdf", f3.PreviewFilePath);
            Assert.Equal("cloud/f2.doc", _service.FindById(Db.Ctx, "f2").Location);
            // The attachment's store value becomes the target type 1.
            Assert.Equal("1", Db.Scalar<string>("SELECT FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FID = 1"));

            // After the delete, the service's getter has nothing left to return.
            KDFileService.DeleteTransferRecord(Db.Ctx, fid);
            Assert.Null(_service.GetTransferRecord(Db.Ctx, fid));
        }

        [Fact]
        public void AMoveToACloudStorageOfManyFilesUsesOneArrayParameter()
        {
            var ids = Enumerable.Range(0, 21).Select(i => "m" + i).ToList();
            foreach (var id in ids) Db.AddFile(id, server: 2, location: "fs/" + id);
            // Moves 21 files on server 2 to storage 5 of type 3, with no viewer results.
            _service.UpdateFileServiceStorageTransfer(Db.Ctx, 3, 5, ids.ToDictionary(i => i, i => (FileServiceResult)Moved("cloud/" + i)), null);
            Assert.Equal(21L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVERFILEINFO WHERE FFILESTORAGE = 5 AND FFILESERVERID = 0 AND FLOCATIONPATH LIKE 'cloud/%'"));
            // With no batch in the call context, the history gets the fixed value that this
            // assertion names.
            Assert.Equal(new DateTime(1900, 1, 2), Db.Scalar<DateTime>("SELECT MAX(FBATCHSTARTDATE) FROM T_BAS_FILESERVICETRANHIS"));
            // Every history row keeps the old fs/ path.
            Assert.Equal(21L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVICETRANHIS WHERE FLOCATIONPATH LIKE 'fs/%'"));
        }

        [Fact]
        public void DatabaseContentMovedOutGetsItsNewFileAndStorage()
        {
            AddDbAttachments(40, 2, "0");
            // Attachment 40 takes the uploaded file id and the target store value 3. The failed 41
            // keeps its file and store 0.
            _service.UpdateDatabaseStorageTransfer(Db.Ctx, 3, new Dictionary<string, FileServiceResult>
            {
                { "40", new FileUploadResult { Success = true, FileId = "moved40" } }, { "41", new FileServiceResult { Success = false } }
            });
            Assert.Equal("moved40|3", Db.Scalar<string>("SELECT FFILEID || '|' || FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FID = 40"));
            Assert.Equal("file41|0", Db.Scalar<string>("SELECT FFILEID || '|' || FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FID = 41"));
        }

        [Fact]
        public void DirtyDatabaseContentIsClearedInBatchesWithItsThumbnails()
        {
            // The 1003 store-1 rows still hold content, which counts as dirty, while the two
            // store-0 rows keep content that belongs in the database.
            AddDbAttachments(1, 1003, "1");
            AddDbAttachments(2001, 2, "0");
            Db.Exec("UPDATE T_BAS_ATTACHMENT SET FTHUMBNAILID = 't' || FID WHERE FID IN (5, 1002, 2001)");
            Db.Exec("INSERT INTO T_BAS_THUMBNAIL(FTHUMBNAILID) VALUES ('t5'), ('t1002'), ('t2001')");
            Db.Exec("INSERT INTO T_BAS_FILESERVICETRANHIS(FID) VALUES ('h1'), ('h2')");
            // DB counts the dirty rows and FS counts the two history rows.
            Assert.Equal(new Dictionary<string, int> { { "DB", 1003 }, { "FS", 2 } }, _service.GetCalculateTransDirtyDataInfo(Db.Ctx));
            // The 1005 matches the 1003 rows cleared plus the two thumbnails t5 and t1002 removed.
            // t2001 stays with its store-0 row.
            Assert.Equal(1005, _service.ClearAllDatabaseStorage(Db.Ctx));
            Assert.Equal(0, _service.GetCalculateTransDirtyDataInfo(Db.Ctx)["DB"]);
            Assert.Equal(new[] { "t2001" }, Db.Scalar<string>("SELECT STRING_AGG(FTHUMBNAILID, ',') FROM T_BAS_THUMBNAIL").Split(','));
            Assert.Equal(2L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_ATTACHMENT WHERE FATTACHMENT IS NOT NULL"));
            // Returns true with both history ids.
            Assert.True(_service.TryGetTranRecordByPart(Db.Ctx, out var records));
            Assert.Equal(new[] { "h1", "h2" }, records.OrderBy(r => r));
        }

        [Fact]
        public void CloudFilesAreMappedBackToTheFileServer()
        {
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '0', NULL), (6, 'Aws.Plugin', '0', 'x'), (7, 'Aws.Plugin', '1', NULL)");
            Db.AddFile("a", storage: 5, location: "aws/a");
            Db.AddFile("b", storage: 5, location: "aws/b");
            Db.AddFile("c", storage: 6, location: "aws/c");
            Db.AddAttachment(1, "a", storage: "5");
            Db.AddAttachment(2, "b", storage: "5");
            Db.AddAttachment(3, "c", storage: "6");
            // Only row 5 qualifies: row 6 has kernel XML and row 7 is in use.
            var configIds = KDFileService.GetAwsConfigIdList(Db.Ctx);
            Assert.Equal(new[] { 5 }, configIds);
            var files = KDFileService.GetAwsFileInfoList(Db.Ctx, configIds);
            Assert.Equal(new[] { "a", "b" }, files.Select(f => f.ID).OrderBy(i => i));
            Assert.Empty(KDFileService.GetAwsFileInfoList(Db.Ctx, new List<int>()));

            foreach (var f in files) { f.FileServerId = 4; f.FileServerDirId = "2"; f.Location = "fs/" + f.ID; }
            KDFileService.UpdateMappingInfo(Db.Ctx, files.Take(1).ToList());
            // Mapping one file sets its attachment's store value to 1.
            Assert.Equal("1", Db.Scalar<string>("SELECT FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FFILEID = '" + files[0].ID + "'"));
            KDFileService.UpdateMappingInfo(Db.Ctx, files);
            Assert.Equal(2L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_ATTACHMENT WHERE FFILESTORAGE = '1'"));
            // The file rows move to storage 0 on server 4 and directory 2 with their fs/ paths,
            // while attachment 3 on storage 6 is untouched.
            Assert.Equal(2L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVERFILEINFO WHERE FFILESTORAGE = 0 AND FFILESERVERID = 4 AND FFILESERVERDIRID = 2 AND FLOCATIONPATH LIKE 'fs/%'"));
            Assert.Equal("6", Db.Scalar<string>("SELECT FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FID = 3"));

            var many = Enumerable.Range(0, 21).Select(i => new Kingdee.BOS.FileServer.KDFile { ID = "m" + i, FileServerDirId = "2", FileServerId = 4 }).ToList();
            foreach (var f in many) { Db.AddFile(f.ID, storage: 5); Db.AddAttachment(100 + many.IndexOf(f), f.ID, storage: "5"); }
            // Remaps 21 more files in one call, bringing the count of store-1 attachments to 23.
            KDFileService.UpdateMappingInfo(Db.Ctx, many);
            Assert.Equal(23L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_ATTACHMENT WHERE FFILESTORAGE = '1'"));
            Assert.Equal("6", Db.Scalar<string>("SELECT FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FID = 3"));
        }
    }
}
