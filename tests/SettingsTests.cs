/*
 * Checks how FileServerService switches between file-server addresses in T_BAS_FILESERVERINFO and
 * storage services in T_META_STORAGESERVICE so that at most one source stays in use, and how each
 * change bumps a configuration version. Each test starts from the constructor's seed: addresses 1
 * and 2, both flagged used and not disabled, plus cloud row 5 in use. Saves go through the
 * service, while Flag reads FUSED straight from a table. UpdateFileServerConfigVersion both bumps
 * and returns the version, so reading it also counts as a bump.
 */
using System;
using System.Linq;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.Util;
using Xunit;

namespace FileServer.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the constructor reseeds the tables before
        /// each one.
        /// </summary>
        private readonly FileServerService _service = new FileServerService();

        public SettingsTests()
        {
            Db.Clear("T_META_STORAGESERVICE", "T_BAS_FILESERVERINFO");
            // Address 1 has a port and address 2 has none. FENABLE '0' is the not-disabled state,
            // since DisableFileService later leaves no row with it.
            Db.Exec("INSERT INTO T_BAS_FILESERVERINFO(FID, FSCHEME, FFILESERVERHOST, FPORT, FVIRDIR, FUSED, FENABLE) VALUES (1, 'http', 'fs1.local', '8080', 'files', '1', '0'), (2, 'http', 'fs2.local', '', 'files', '1', '0')");
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (5, 'Aws.Plugin', '1', 'x')");
        }

        /// <summary>
        /// Returns null when no row has the FID, which the rollback test relies on. The id is
        /// formatted into the SQL, so only integers go in.
        /// </summary>
        private static string Flag(string table, int id) => Db.Scalar<string>($"SELECT FUSED FROM {table} WHERE FID = {id}");

        private Kingdee.BOS.Orm.DataEntity.DynamicObject Address(int id) =>
            new ViewService().Load(Db.Ctx, "BOS_FileServerAdr", null, OQLFilter.CreateHeadEntityFilter("FID = " + id)).Single();

        [Fact]
        public void SwitchingToAFileServerTurnsEverythingElseOff()
        {
            // The save bumps the version once and the final read bumps it again, so the last call
            // returns version + 2.
            int version = _service.UpdateFileServerConfigVersion(Db.Ctx);
            var address = Address(2);
            address["ENABLE"] = false;
            address["USED"] = true;
            // Saving address 2 as used has three effects. It turns cloud row 5 and address 1 off,
            // and it creates the -111111 row, in use and with class name FileServerClassName.
            Assert.True(_service.SaveFileAddress(Db.Ctx, address));

            Assert.Equal("0", Flag("T_META_STORAGESERVICE", 5));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", -111111));
            Assert.Equal("FileServerClassName", Db.Scalar<string>("SELECT FCLASSNAME FROM T_META_STORAGESERVICE WHERE FID = -111111"));
            Assert.Equal("0", Flag("T_BAS_FILESERVERINFO", 1));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 2));
            Assert.Equal(version + 2, _service.UpdateFileServerConfigVersion(Db.Ctx));

            // Address 1 has been stored as unused since the first save. Saving it as loaded
            // switches the -111111 row off again, and the count shows that row is updated, not
            // inserted a second time.
            Assert.True(_service.SaveFileAddress(Db.Ctx, Address(1)));
            Assert.Equal(1L, Db.Scalar<long>("SELECT COUNT(1) FROM T_META_STORAGESERVICE WHERE FID = -111111"));
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", -111111));

            // A new object with no FID is inserted as row 3. Because it is used, it takes the used
            // flag from address 2.
            var added = new Kingdee.BOS.Orm.DataEntity.DynamicObject(address.DynamicObjectType) { ["FILESERVERHOST"] = "fs3.local", ["USED"] = true };
            Assert.True(_service.SaveFileAddress(Db.Ctx, added));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 3));
            Assert.Equal("0", Flag("T_BAS_FILESERVERINFO", 2));
        }

        [Fact]
        public void SavingAnAddressWithoutStorageRowsCreatesTheFileServerRow()
        {
            // With no storage rows at all, saving even an unused address inserts the -111111 row,
            // switched off, and leaves the other address's flag alone.
            Db.Clear("T_META_STORAGESERVICE");
            var address = Address(1);
            address["USED"] = false;
            _service.SaveFileAddress(Db.Ctx, address);
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", -111111));
            Assert.Equal("0", Flag("T_BAS_FILESERVERINFO", 1));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 2));
        }

        /// <summary>
        /// Points the management-center URL at a .invalid host, which cannot resolve, so the
        /// version update throws. The finally block restores the shared setting even when the
        /// assertion fails.
        /// </summary>
        private static void ThrowsWhileTheManagementCenterIsUnreachable(Action call)
        {
            var old = KDConfiguration.Current.ManagementSiteUrl;
            KDConfiguration.Current.ManagementSiteUrl = "https://management.invalid/";
            try { Assert.ThrowsAny<Exception>(call); }
            finally { KDConfiguration.Current.ManagementSiteUrl = old; }
        }

        [Fact]
        public void AFailingVersionUpdateRollsTheSaveBack()
        {
            var address = Address(2);
            address["ENABLE"] = false;
            // The flags read as they did before the call and no -111111 row exists, so the save's
            // writes are undone when the version update throws.
            ThrowsWhileTheManagementCenterIsUnreachable(() => _service.SaveFileAddress(Db.Ctx, address));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", 5));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 1));
            Assert.Null(Flag("T_META_STORAGESERVICE", -111111));
        }

        [Fact]
        public void AFailingVersionUpdateLeavesTheFlagsOfDisableFileService()
        {
            // Neither FUSED nor FENABLE changes when the version update fails inside
            // DisableFileService.
            ThrowsWhileTheManagementCenterIsUnreachable(() => _service.DisableFileService(Db.Ctx));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", 5));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 1));
            Assert.Equal("0", Db.Scalar<string>("SELECT FENABLE FROM T_BAS_FILESERVERINFO WHERE FID = 1"));
        }

        [Fact]
        public void AddressesReadAsUsedOnlyWhileTheFileServerRowIsUsed()
        {
            // With no -111111 row, every address reads as unused although both are stored with
            // FUSED '1'. Once that row is in use, both read as used, and loading leaves the stored
            // flag of address 1 as it was.
            Assert.All(_service.LoadFileServerAddress(Db.Ctx), a => Assert.False((bool)a["USED"]));
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (-111111, 'FileServerClassName', '1', NULL)");
            var loaded = _service.LoadFileServerAddress(Db.Ctx);
            Assert.Equal(2, loaded.Length);
            Assert.All(loaded, a => Assert.True((bool)a["USED"]));
            Assert.Equal("1", Flag("T_BAS_FILESERVERINFO", 1));
        }

        [Fact]
        public void DeletingTheLastUsedAddressTurnsTheFileServerRowOff()
        {
            Db.Exec("INSERT INTO T_META_STORAGESERVICE VALUES (-111111, 'FileServerClassName', '1', NULL)");
            // Deleting address 1 keeps -111111 on because address 2 is still used. Deleting
            // address 2 then empties the table and turns -111111 off.
            Assert.True(_service.DeleteFileServerAddress(Db.Ctx, new[] { "1" }));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", -111111));
            Assert.True(_service.DeleteFileServerAddress(Db.Ctx, new[] { "2" }));
            Assert.Equal(0L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVERINFO"));
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", -111111));
        }

        [Fact]
        public void ServerHostIsChangedAndFileServicesDisabled()
        {
            int version = _service.UpdateFileServerConfigVersion(Db.Ctx);
            _service.UpdateFileServerIP(Db.Ctx, 1, "fs-new.local");
            Assert.Equal("fs-new.local", Db.Scalar<string>("SELECT FFILESERVERHOST FROM T_BAS_FILESERVERINFO WHERE FID = 1"));
            _service.DisableFileService(Db.Ctx);
            // Afterwards no address is used or left not disabled, and cloud row 5 is switched off
            // too.
            Assert.Equal(0L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVERINFO WHERE FUSED = '1' OR FENABLE = '0'"));
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", 5));
            // There are three bumps: one from UpdateFileServerIP, one from DisableFileService and
            // one from this read.
            Assert.Equal(version + 3, _service.UpdateFileServerConfigVersion(Db.Ctx));
        }

        [Fact]
        public void SavingAUsedStorageLeavesItTheOnlyOneInUse()
        {
            // A null id inserts a new row, which gets FID 6 after the seeded 5. Saving it as used
            // turns row 5 and every address off.
            Assert.True(_service.SaveStorageService(Db.Ctx, null, "Oss.Plugin", "<xml>a</xml>", true));
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", 5));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", 6));
            Assert.Equal("Oss.Plugin", Db.Scalar<string>("SELECT FCLASSNAME FROM T_META_STORAGESERVICE WHERE FID = 6"));
            Assert.Equal(0L, Db.Scalar<long>("SELECT COUNT(1) FROM T_BAS_FILESERVERINFO WHERE FUSED = '1'"));

            // For an existing id the class name passed in is not written, only the kernel XML and
            // the used flag. Row 6 goes off as row 5 comes on.
            Assert.True(_service.SaveStorageService(Db.Ctx, "5", "Ignored", "<xml>b</xml>", true));
            Assert.Equal("1", Flag("T_META_STORAGESERVICE", 5));
            Assert.Equal("0", Flag("T_META_STORAGESERVICE", 6));
            Assert.Equal("Aws.Plugin", Db.Scalar<string>("SELECT FCLASSNAME FROM T_META_STORAGESERVICE WHERE FID = 5"));
            Assert.Equal("<xml>b</xml>", Db.Scalar<string>("SELECT FKERNELXML FROM T_META_STORAGESERVICE WHERE FID = 5"));

            // Saving the used row as unused leaves no storage row in use; the flag is not handed
            // to another row.
            _service.SaveStorageService(Db.Ctx, "5", "", "<xml>c</xml>", false);
            Assert.Equal(0L, Db.Scalar<long>("SELECT COUNT(1) FROM T_META_STORAGESERVICE WHERE FUSED = '1'"));
        }
    }
}
