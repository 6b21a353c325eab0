/*
 * Checks FileServerService's attachment bookkeeping against a small database. The constructor
 * rebuilds a sample bill, its entry table and a master-controlled base-data table, registers their
 * form metadata and empties the attachment, thumbnail and file-info tables, so each test starts
 * from the same counts. Each test adds attachments through Db, calls one service method and reads
 * the results back with plain SQL.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>A sample bill (head and entry count fields) and base data under master control.</summary>
    public class AttachmentTests
    {
        private readonly FileServerService _service = new FileServerService();

        public AttachmentTests()
        {
            // Every test starts from this seed. Bill 1 has a head count of 2 and entry 10 a count
            // of 1, while bill 2 and entry 11 start at 0. Base rows 100, 101 and 102 share master
            // 100 and have a count of 1 each.
            Db.Exec(@"DROP TABLE IF EXISTS T_TEST_BILL, T_TEST_BILLENTRY, T_TEST_BASE;
CREATE TABLE T_TEST_BILL (FID INTEGER PRIMARY KEY, FATTCOUNT INTEGER DEFAULT 0, FFILE VARCHAR(100));
CREATE TABLE T_TEST_BILLENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FENTRYATTCOUNT INTEGER DEFAULT 0, FENTRYFILE VARCHAR(100));
CREATE TABLE T_TEST_BASE (FMATERIALID INTEGER PRIMARY KEY, FMASTERID INTEGER, FATTCOUNT INTEGER DEFAULT 0);
DELETE FROM T_STUB_FORMMETADATA WHERE FID LIKE 'TEST_%';
INSERT INTO T_STUB_FORMMETADATA VALUES
('TEST_Bill', '<Form Id=""TEST_Bill""><Entity Key=""FBillHead"" Table=""T_TEST_BILL"" Pk=""FID"">
  <Field Key=""FATTCOUNT"" Type=""attachmentcount""/><Field Key=""FFILE"" Type=""attachment""/></Entity>
  <Entity Key=""FEntity"" Table=""T_TEST_BILLENTRY"" Pk=""FENTRYID"" Type=""35"">
  <Field Key=""FENTRYATTCOUNT"" Type=""attachmentcount""/><Field Key=""FENTRYFILE"" Type=""attachment""/></Entity></Form>'),
('TEST_Base', '<Form Id=""TEST_Base"" BaseDataTypeControl=""true"" MasterPk=""FMASTERID""><Entity Key=""FBillHead"" Table=""T_TEST_BASE"" Pk=""FMATERIALID"">
  <Field Key=""FMASTERID"" Type=""int""/><Field Key=""FATTCOUNT"" Type=""attachmentcount""/></Entity></Form>');
INSERT INTO T_TEST_BILL VALUES (1, 2, NULL), (2, 0, NULL);
INSERT INTO T_TEST_BILLENTRY VALUES (10, 1, 1, NULL), (11, 1, 0, NULL);
INSERT INTO T_TEST_BASE VALUES (100, 100, 1), (101, 100, 1), (102, 100, 1);");
            Db.Clear("T_BAS_ATTACHMENT", "T_BAS_THUMBNAIL", "T_BAS_FILESERVERFILEINFO");
        }

        /// <summary>
        /// Loads the BusinessInfo that DeleteAttachment and SetDynamicObjectFileInfos receive, for
        /// one of the seeded form ids.
        /// </summary>
        private static BusinessInfo Info(string formId) => new MetaDataService().Load(Db.Ctx, formId).BusinessInfo;

        private static int Count(string sql) => Db.Scalar<int>(sql);

        [Fact]
        public void DeletingAnAttachmentLowersHeadAndEntryCountsAndDropsTheThumbnail()
        {
            Db.AddAttachment(1, "f1", billType: "TEST_Bill", interId: "1", thumbnailId: "n1");
            Db.Exec("INSERT INTO T_BAS_THUMBNAIL(FTHUMBNAILID) VALUES ('n1')");
            var key = new AttachmentKey { BillInterID = "1", EntryInterID = "10", AttachmentCountFieldKeys = new List<string> { "FATTCOUNT", "FENTRYATTCOUNT" } };
            // Passing both keys makes one delete lower bill 1's head count from 2 to 1 and entry
            // 10's count from 1 to 0. It also removes the attachment and thumbnail n1.
            Assert.True(_service.DeleteAttachment(Db.Ctx, 1, key, Info("TEST_Bill")));
            Assert.Equal(0, Count("SELECT COUNT(1) FROM T_BAS_ATTACHMENT"));
            Assert.Equal(0, Count("SELECT COUNT(1) FROM T_BAS_THUMBNAIL"));
            Assert.Equal(1, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 1"));
            Assert.Equal(0, Count("SELECT FENTRYATTCOUNT FROM T_TEST_BILLENTRY WHERE FENTRYID = 10"));
            // A null attachment id gives false, not an exception.
            Assert.False(_service.DeleteAttachment(Db.Ctx, null, key, Info("TEST_Bill")));
        }

        [Fact]
        public void DeletingABaseDataAttachmentLowersEveryRowOfTheMaster()
        {
            // All three base rows share master 100. Deleting the one attachment filed under 100
            // must therefore bring every count from 1 to 0, a sum of 0 rather than 2.
            Db.AddAttachment(2, "f2", billType: "TEST_Base", interId: "100");
            var key = new AttachmentKey { BillInterID = "100", AttachmentCountFieldKeys = new List<string> { "FATTCOUNT" } };
            Assert.True(_service.DeleteAttachment(Db.Ctx, "2", key, Info("TEST_Base")));
            Assert.Equal(0, Count("SELECT SUM(FATTCOUNT) FROM T_TEST_BASE"));
        }

        [Fact]
        public void AFailedDeletionChangesNothing()
        {
            Db.AddAttachment(3, "f3", billType: "TEST_Bill", interId: "1", thumbnailId: "n3");
            Db.Exec("INSERT INTO T_BAS_THUMBNAIL(FTHUMBNAILID) VALUES ('n3')");
            // FNOSUCHFIELD is not a field of TEST_Bill, and the deletion fails.
            var key = new AttachmentKey { BillInterID = "1", AttachmentCountFieldKeys = new List<string> { "FATTCOUNT", "FNOSUCHFIELD" } };
            Assert.False(_service.DeleteAttachment(Db.Ctx, 3, key, Info("TEST_Bill")));
            // No part of the deletion is kept: the attachment stays, its thumbnail stays, and the
            // valid FATTCOUNT key still reads 2.
            Assert.Equal(1, Count("SELECT COUNT(1) FROM T_BAS_ATTACHMENT"));
            Assert.Equal(1, Count("SELECT COUNT(1) FROM T_BAS_THUMBNAIL"));
            Assert.Equal(2, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 1"));
        }

        [Fact]
        public void ClearingABillDeletesItsAttachmentsAndNamesTheFilesKeptOutside()
        {
            // Attachments 4 and 5 hang on the unsaved bill's temporary id temp7, and 5 uses
            // storage 1. Attachment 6 belongs to bill 2 and must survive.
            Db.AddAttachment(4, "inDb", billType: "TEST_Bill", interId: "temp7", thumbnailId: "n4");
            Db.AddAttachment(5, "onServer", storage: "1", billType: "TEST_Bill", interId: "temp7");
            Db.AddAttachment(6, "other", storage: "1", billType: "TEST_Bill", interId: "2");
            Db.AddFile("onServer");
            Db.Exec("INSERT INTO T_BAS_THUMBNAIL(FTHUMBNAILID) VALUES ('n4')");
            var view = new DynamicFormView(Db.Ctx, "TEST_Bill", "page1") { TempBillInterId = "temp7" };
            // The view's TempBillInterId picks which attachments go. The out list names only
            // onServer, the file of the storage-1 attachment.
            var result = _service.TryClearBillAttachments(Db.Ctx, view, out var serverFileIds);
            Assert.True(result.Success);
            Assert.Equal(new[] { "onServer" }, serverFileIds);
            // A sum of 6 means only attachment 6 is left.
            Assert.Equal(6, Count("SELECT SUM(FID) FROM T_BAS_ATTACHMENT"));
            Assert.Equal(0, Count("SELECT COUNT(1) FROM T_BAS_THUMBNAIL"));

            // Without a view the call fails and still sets the out list, to an empty list rather
            // than null.
            var failed = _service.TryClearBillAttachments(Db.Ctx, null, out serverFileIds);
            Assert.False(failed.Success);
            Assert.Empty(serverFileIds);
        }

        [Fact]
        public void TemporaryBillIdIsReplacedAndBlankArgumentsThrow()
        {
            Db.AddAttachment(7, "f7", billType: "TEST_Bill", interId: "temp9");
            _service.UpdateBillInterId(Db.Ctx, "2", "temp9", "TEST_Bill");
            Assert.Equal("2", Db.Scalar<string>("SELECT FINTERID FROM T_BAS_ATTACHMENT WHERE FID = 7"));
            // Each blank argument throws a KDException that names it. A lone space counts as blank
            // for pkValue, an empty string for tempBillInterId and null for formId.
            Assert.Contains("pkValue", Assert.Throws<KDException>(() => _service.UpdateBillInterId(Db.Ctx, " ", "t", "f")).Message);
            Assert.Contains("tempBillInterId", Assert.Throws<KDException>(() => _service.UpdateBillInterId(Db.Ctx, "1", "", "f")).Message);
            Assert.Contains("formId", Assert.Throws<KDException>(() => _service.UpdateBillInterId(Db.Ctx, "1", "t", null)).Message);
        }

        [Fact]
        public void AttachmentCountsAreRebuiltAndUnknownFormsReported()
        {
            // Bill 1 gets head attachment 20 and attachment 23 on entry 11. Bill 2 gets 21 and 22,
            // and base master 100 gets 24 and 25.
            Db.AddAttachment(20, "a", billType: "TEST_Bill", interId: "1");
            Db.AddAttachment(21, "b", billType: "TEST_Bill", interId: "2");
            Db.AddAttachment(22, "c", billType: "TEST_Bill", interId: "2");
            Db.AddAttachment(23, "d", billType: "TEST_Bill", interId: "1", entryKey: "FEntity", entryInterId: "11");
            Db.AddAttachment(24, "e", billType: "TEST_Base", interId: "100");
            Db.AddAttachment(25, "f", billType: "TEST_Base", interId: "100");
            // The unknown form fails the result with its id as the message, yet TEST_Base, listed
            // after it, is still rebuilt.
            var result = _service.UpgradeAttachmentCount(Db.Ctx, new[] { "TEST_Bill", "NO_SUCH_FORM", "TEST_Base" });
            Assert.False(result.Success);
            Assert.Equal("NO_SUCH_FORM", result.Message);
            // Counts are recomputed, not adjusted. Bill 1's head goes from 2 to 1 because
            // attachment 23 counts only on entry 11, entry 10 drops from 1 to 0, and both base
            // rows of master 100 read 2.
            Assert.Equal(1, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 1"));
            Assert.Equal(2, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 2"));
            Assert.Equal(0, Count("SELECT FENTRYATTCOUNT FROM T_TEST_BILLENTRY WHERE FENTRYID = 10"));
            Assert.Equal(1, Count("SELECT FENTRYATTCOUNT FROM T_TEST_BILLENTRY WHERE FENTRYID = 11"));
            Assert.Equal(2, Count("SELECT FATTCOUNT FROM T_TEST_BASE WHERE FMATERIALID = 100"));
            Assert.Equal(2, Count("SELECT FATTCOUNT FROM T_TEST_BASE WHERE FMATERIALID = 101"));
            Assert.True(_service.UpgradeAttachmentCount(Db.Ctx, new[] { "TEST_Bill" }).Success);
        }

        [Fact]
        public void TheOlderUpgradeRebuildsOneForm()
        {
            Db.AddAttachment(30, "a", billType: "TEST_Bill", interId: "2");
            Db.AddAttachment(31, "b", billType: "TEST_Bill", interId: "1", entryKey: "FEntity", entryInterId: "11");
            Db.AddAttachment(32, "c", billType: "TEST_Bill", interId: "1", entryKey: "FEntity", entryInterId: "11");
            // The single-form overload. The unknown form in the next call must not throw, because
            // the test has no guard against an exception.
            _service.UpgradeAttachmentCount(Db.Ctx, "TEST_Bill");
            _service.UpgradeAttachmentCount(Db.Ctx, "NO_SUCH_FORM");
            // Bill 1's head falls from 2 to 0 because its two attachments sit on entry 11, which
            // reads 2.
            Assert.Equal(0, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 1"));
            Assert.Equal(1, Count("SELECT FATTCOUNT FROM T_TEST_BILL WHERE FID = 2"));
            Assert.Equal(2, Count("SELECT FENTRYATTCOUNT FROM T_TEST_BILLENTRY WHERE FENTRYID = 11"));
        }

        [Fact]
        public void AttachmentFieldsGetTheirFileInfosThenFromTheCache()
        {
            Db.AddFile("j19head", name: "head.pdf");
            Db.AddFile("j19entry", name: "entry.png");
            var info = Info("TEST_Bill");
            // Builds a fresh bill on each call, so the second run cannot reuse objects the first
            // one filled. The property names drop the leading F of the field keys FFILE and
            // FENTRYFILE.
            DynamicObjectCollection Bill()
            {
                var head = new DynamicObject(info.GetDynamicObjectType()) { ["FILE"] = "j19head" };
                var entry = new DynamicObject(info.GetEntity("FEntity").DynamicObjectType) { ["ENTRYFILE"] = "j19entry" };
                ((DynamicObjectCollection)head["FEntity"]).Add(entry);
                return new DynamicObjectCollection(info.GetDynamicObjectType()) { head };
            }
            var first = Bill();
            _service.SetDynamicObjectFileInfos(Db.Ctx, info, first);
            // Each attachment field gets a collection named after its property plus FileInfos.
            var headInfo = ((DynamicObjectCollection)first[0]["FILEFileInfos"]).Single();
            Assert.Equal("j19head", headInfo["FileID"]);
            Assert.Equal("head.pdf", headInfo["FileName"]);
            var entryRow = ((DynamicObjectCollection)first[0]["FEntity"])[0];
            Assert.Equal("entry.png", ((DynamicObjectCollection)entryRow["ENTRYFILEFileInfos"]).Single()["FileName"]);

            // The file-info table is now empty, so head.pdf can only come from what the first call
            // cached.
            Db.Clear("T_BAS_FILESERVERFILEINFO");
            var second = Bill();
            _service.SetDynamicObjectFileInfos(Db.Ctx, info, second);
            Assert.Equal("head.pdf", ((DynamicObjectCollection)second[0]["FILEFileInfos"]).Single()["FileName"]);
        }
    }
}
