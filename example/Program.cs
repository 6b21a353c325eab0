// The host's part: read the configuration, get a data-center context through ContextFactory,
// resolve the file service as the host does, and call a few jobs, printing what comes back.
using System;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.FileServer;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.Util;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument names the data center. With no arguments, "dc01" is used, and
            // that same id goes to every KDFileService call below.
            var dbId = args.Length > 0 ? args[0] : "dc01";
            Console.WriteLine("management center: " + KDConfiguration.Current.ManagementSiteUrl);
            var ctx = ContextFactory.GetContext(dbId);
            Console.WriteLine($"context: {ctx.DBId} ({ctx.DataCenterName}), database {ctx.DatabaseType}");

            // The host keeps the upload directory in the data center; make sure one is set.
            DBUtils.Execute(ctx, "DELETE FROM T_BAS_FILESERVERDIRINFO WHERE FFILESERVERDIRID = 1");
            // The delete just before this removes every row with id 1, so each run ends with
            // exactly one such row and the insert never meets an earlier copy. Outside a
            // transaction scope, each of these statements runs on its own connection and takes
            // effect at once.
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_FILESERVERDIRINFO(FFILESERVERDIRID, FDIRPATH, FTENANTDIR, FISDEFAULT) VALUES (1, '/srv/files', 'example', '1')");
            Console.WriteLine("upload directory: " + KDFileService.GetFileServerDirInfoWithoutCatch(dbId));

            // The cast reaches GetFileStorgaeType and ValidateWhiteList, which the
            // IFileServerService interface here does not declare. If the resolved service is some
            // other class, the cast throws InvalidCastException.
            var service = (FileServerService)ServiceHelper.GetService<IFileServerService>();
            // The Guid "N" format gives 32 hex digits without hyphens, so each run saves a record
            // under a new id.
            var file = new KDFile
            {
                ID = Guid.NewGuid().ToString("N"),
                Name = "report.docx",
                Location = "2026/12/report.docx",
                RelativePath = "example/2026/12",
                FileSize = 2048,
                IsCompleted = true
            };
            KDFileService.Save(file, dbId);
            var back = KDFileService.FindById(file.ID, dbId);
            // FileServerDirId, swfDirPath and CreateTime are not set on file above, so the values
            // printed for them come from the record that was read back.
            Console.WriteLine($"saved and read back: {back.ID} {back.Name} {back.FileSize} bytes, completed={back.IsCompleted}, " +
                              $"dir={back.FileServerDirId}, path={back.swfDirPath}, created={back.CreateTime:yyyy-MM-dd HH:mm}");
            Console.WriteLine("storage type in use: " + service.GetFileStorgaeType(ctx));
            Console.WriteLine("upload check of report.docx: " + service.ValidateWhiteList(ctx, "report.docx").Success);
            // The record that was read back is passed here, not the one built above.
            KDFileService.Delete(back, dbId);
            // Prints False when the delete removed the record.
            Console.WriteLine("deleted, found again: " + (KDFileService.FindById(file.ID, dbId) != null));
            return 0;
        }
    }
}
