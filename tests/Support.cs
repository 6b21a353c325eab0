using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.FileServer.App.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace FileServer.Tests
{
    /// <summary>The test process set up as the host would be.</summary>
    internal static class HostSetup
    {
        /// <summary>
        /// Under Mono, once System.Web has started, WebRequest reads its prefix list through the web
        /// configuration, which fails outside a hosted site; read it first, as a hosted site has.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            System.Net.WebRequest.Create("http://127.0.0.1/");
            // The short dates the transfer tool writes into its SQL are read by the database as
            // month/day/year, so the host runs with the invariant culture whatever the machine's locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        }
    }

    /// <summary>The data center dc01 of the stand-in management center, and direct SQL for test rows.</summary>
    public static class Db
    {
        public const string Id = "dc01";
        public static Context Ctx => ContextFactory.GetContext(Id);

        /// <summary>A context of its own for the data center, for a test that changes the client's details.</summary>
        public static Context NewContext(string dbId, ClientType client = ClientType.Html)
        {
            var shared = ContextFactory.GetContext(dbId);
            return new Context { DBId = shared.DBId, TenantId = shared.TenantId, ConnectionString = shared.ConnectionString, ClientType = client, UserToken = "user-token" };
        }

        public static int Exec(string sql, params SqlParam[] ps) => DBUtils.Execute(Ctx, sql, ps);

        public static T Scalar<T>(string sql, params SqlParam[] ps) => DBUtils.ExecuteScalar(Ctx, sql, default(T), ps);

        public static void Clear(params string[] tables)
        {
            foreach (var table in tables) Exec("DELETE FROM " + table);
        }

        public static void AddDir(int id, string path, string tenantDir, bool isDefault) =>
            Exec($"INSERT INTO T_BAS_FILESERVERDIRINFO VALUES ({id}, '{path}', '{tenantDir}', '{(isDefault ? 1 : 0)}')");

        public static void AddFile(string id, int storage = 0, int server = 0, string location = "a/b.txt", string name = "b.txt") =>
            Exec("INSERT INTO T_BAS_FILESERVERFILEINFO(FFILEID, FFILENAME, FLOCATIONPATH, FFILESTORAGE, FFILESERVERID, FCREATEDATE) VALUES (@ID, @N, @L, @S, @F, NOW())",
                new SqlParam("@ID", KDDbType.String, id), new SqlParam("@N", KDDbType.String, name), new SqlParam("@L", KDDbType.String, location),
                new SqlParam("@S", KDDbType.Int32, storage), new SqlParam("@F", KDDbType.Int32, server));

        public static void AddAttachment(int id, string fileId, string storage = "0", string billType = "BD_Test", string interId = "1",
            string entryKey = " ", string entryInterId = "", byte[] content = null, string thumbnailId = null, string name = "b.txt") =>
            Exec("INSERT INTO T_BAS_ATTACHMENT(FID, FFILEID, FFILESTORAGE, FBILLTYPE, FINTERID, FENTRYKEY, FENTRYINTERID, FATTACHMENT, FTHUMBNAILID, FATTACHMENTNAME, FEXTNAME) " +
                 "VALUES (@ID, @FILE, @S, @B, @I, @EK, @EI, @C, @T, @N, @X)",
                new SqlParam("@ID", KDDbType.Int32, id), new SqlParam("@FILE", KDDbType.String, fileId), new SqlParam("@S", KDDbType.String, storage),
                new SqlParam("@B", KDDbType.String, billType), new SqlParam("@I", KDDbType.String, interId), new SqlParam("@EK", KDDbType.String, entryKey),
                new SqlParam("@EI", KDDbType.String, entryInterId), new SqlParam("@C", KDDbType.Binary, content), new SqlParam("@T", KDDbType.String, thumbnailId),
                new SqlParam("@N", KDDbType.String, name), new SqlParam("@X", KDDbType.String, Path.GetExtension(name)));
    }

    /// <summary>The platform parameters (BOS_PlatformConfig) of the stand-in: reset, or merged with a JSON patch.</summary>
    public static class PlatformParams
    {
        private static string _default;

        public static void Reset()
        {
            if (_default == null) _default = Db.Scalar<string>("SELECT FJSON FROM T_STUB_SYSPARAM WHERE FFORMID = 'BOS_PlatformConfig'");
            Db.Exec("UPDATE T_STUB_SYSPARAM SET FJSON = @J WHERE FFORMID = 'BOS_PlatformConfig'", new SqlParam("@J", KDDbType.String, _default));
        }

        public static void Set(string jsonPatch) =>
            Db.Exec("UPDATE T_STUB_SYSPARAM SET FJSON = (FJSON::JSONB || @P::JSONB)::TEXT WHERE FFORMID = 'BOS_PlatformConfig'", new SqlParam("@P", KDDbType.String, jsonPatch));
    }

    /// <summary>Captures what is written to standard error, where the log goes.</summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly TextWriter _old = Console.Error;
        private readonly StringWriter _writer = new StringWriter();
        public LogCapture() { Console.SetError(_writer); }
        public string Text => _writer.ToString();
        public void Dispose() { Console.SetError(_old); }
    }
}
