// Stand-in for the host platform's service layer: service lookup, platform parameters, the
// management center proxies (reading the JSON file that HostURL names), the licence (always
// unpaid) and the product model (no packages).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App
{
    /// <summary>Resolves an interface to the one class implementing it among the loaded assemblies.</summary>
    public static class ServiceHelper
    {
        private static readonly ConcurrentDictionary<Type, Type> Implementations = new ConcurrentDictionary<Type, Type>();

        public static T GetService<T>()
        {
            var type = Implementations.GetOrAdd(typeof(T), service =>
            {
                var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                    .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .Where(t => t.IsClass && !t.IsAbstract && service.IsAssignableFrom(t)).ToList();
                if (found.Count != 1) throw new KDException("ServiceHelper", $"{found.Count} classes implement {service.FullName}.");
                return found[0];
            });
            return (T)Activator.CreateInstance(type, true);
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx) => App.ServiceHelper.GetService<T>();
        public static ISystemParameterService GetSystemParameterService(Context ctx) => GetService<ISystemParameterService>(ctx);
        public static IViewService GetViewService(Context ctx) => GetService<IViewService>(ctx);
        public static IDataCenterService GetDataCenterService(Context ctx) => GetService<IDataCenterService>(ctx);
        public static void CloseService(object service) { }
    }

    public interface ISystemParameterService
    {
        DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId);
        DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool loadAll);
        object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key);
    }

    public interface IKDConfigurationService { string GetUploadWhiteList(Context ctx); }

    public interface IDataCenterService
    {
        Context GetManagementDataCenterContext();
        bool IsDeployAsPublicCloud(Context ctx);
        string GetProductVersion(Context ctx);
    }

    public interface IDBService
    {
        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql);
        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object tableName, object option, CommandType commandType, params SqlParam[] ps);
    }

    public interface IMetaDataService { FormMetadata Load(Context ctx, string formId, bool loadReference = true); }

    public interface IViewService { DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter); }
}

namespace Kingdee.BOS.App.Core
{
    using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;

    /// <summary>Platform parameters: one JSON document per parameter form in T_STUB_SYSPARAM.</summary>
    public class SystemParameterService : ISystemParameterService, IKDConfigurationService
    {
        /// <summary>
        /// The orgId and acctBookId are ignored, so every organization and account book reads the
        /// same row for a form id. The platform keeps these parameters per organization and account
        /// book.
        /// </summary>
        public DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId)
        {
            var json = DBUtils.ExecuteScalar<string>(ctx, "SELECT FJSON FROM T_STUB_SYSPARAM WHERE FFORMID = @FFORMID", null, new SqlParam("@FFORMID", KDDbType.String, formId));
            return json == null ? null : ToDynamicObject(JObject.Parse(json), formId);
        }

        public DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool loadAll) => Load(ctx, orgId, acctBookId, formId);

        public object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key) => Load(ctx, orgId, acctBookId, formId)?[key];

        public string GetUploadWhiteList(Context ctx) => ObjectUtils.GetString(PlatformParameter(ctx, "UploadWhiteList"));

        /// <summary>One key of the platform parameters (BOS_PlatformConfig).</summary>
        internal static object PlatformParameter(Context ctx, string key) => new SystemParameterService().GetParamter(ctx, 0, 0, "BOS_PlatformConfig", key);

        private static DynamicObject ToDynamicObject(JObject json, string typeName) => ToDynamicObject(json, TypeOf(new[] { json }, typeName));

        private static DynamicObject ToDynamicObject(JObject json, DynamicObjectType type)
        {
            var obj = new DynamicObject(type);
            foreach (var p in json.Properties())
            {
                if (p.Value is JArray array)
                {
                    var itemType = type.Properties[p.Name].ItemType;
                    var items = (DynamicObjectCollection)obj[p.Name];
                    items.AddRange(array.OfType<JObject>().Select(o => ToDynamicObject(o, itemType)));
                }
                else obj[p.Name] = (p.Value as JValue)?.Value;
            }
            return obj;
        }

        /// <summary>A type with every key the objects hold; arrays become collections of their own type.</summary>
        private static DynamicObjectType TypeOf(IEnumerable<JObject> objects, string name)
        {
            var type = new DynamicObjectType(name);
            foreach (var group in objects.SelectMany(o => o.Properties()).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                var arrays = group.Select(p => p.Value).OfType<JArray>().ToList();
                type.Properties.Add(arrays.Count > 0
                    ? new DynamicProperty(group.Key, typeof(DynamicObjectCollection), TypeOf(arrays.SelectMany(a => a.OfType<JObject>()), group.Key))
                    : new DynamicProperty(group.Key, typeof(object)));
            }
            return type;
        }
    }

    public class DataCenterService : IDataCenterService
    {
        private static ManagementCenterServiceProxy Proxy() => new ManagementCenterServiceProxy { HostURL = KDConfiguration.Current.ManagementSiteUrl };
        public Context GetManagementDataCenterContext() => new Context { DBId = Proxy().ManagementData.Value<string>("ManagementDataCenterId") };
        public bool IsDeployAsPublicCloud(Context ctx) => Proxy().ManagementData.Value<bool>("IsDeployAsPublicCloud");
        public string GetProductVersion(Context ctx) => Proxy().ManagementData.Value<string>("ProductVersion");
    }

    public class DBService : IDBService
    {
        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql) => ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text);

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object tableName, object option, CommandType commandType, params SqlParam[] ps)
        {
            using (var reader = DBUtils.ExecuteReader(ctx, sql, ps))
            {
                var type = new DynamicObjectType("QueryResult");
                for (int i = 0; i < reader.FieldCount; i++) type.Properties.Add(new DynamicProperty(reader.GetName(i), reader.GetFieldType(i)));
                var rows = new DynamicObjectCollection(type);
                while (reader.Read())
                {
                    var row = new DynamicObject(type);
                    for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
                return rows;
            }
        }
    }
}

namespace Kingdee.BOS.App.Core.Configuration
{
    public class DbConfigurationService
    {
        public int GetFlowStorageRemindDays(Context ctx) => Get(ctx, "FlowStorageRemindDays");
        public int GetFlowStorageLimitedSpeed(Context ctx) => Get(ctx, "FlowStorageLimitedSpeed");
        private static int Get(Context ctx, string key) => ObjectUtils.Object2Int(SystemParameterService.PlatformParameter(ctx, key), 0);
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClient
{
    /// <summary>
    /// The management center: a JSON file named by HostURL, as a path or a file: URL. Anything
    /// else cannot be reached.
    /// </summary>
    public abstract class BaseServiceProxy
    {
        public string HostURL { get; set; }

        internal JObject ManagementData
        {
            get
            {
                var path = HostURL ?? string.Empty;
                if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) path = new Uri(path).LocalPath;
                else if (path.Contains("://") || path.Length == 0) throw new KDException("BaseServiceProxy", $"The management center at '{HostURL}' cannot be reached.");
                if (!File.Exists(path)) throw new KDException("BaseServiceProxy", $"The management center at '{HostURL}' cannot be reached.");
                return JObject.Parse(File.ReadAllText(path));
            }
        }
    }
}

namespace Kingdee.BOS.MC.ServiceFacade.KDServiceClient
{
    using Kingdee.BOS.ServiceFacade.KDServiceClient;

    public class ManagementCenterServiceProxy : BaseServiceProxy
    {
        private static readonly ConcurrentDictionary<string, FlowStorageUpdateInfo> FlowUpdates = new ConcurrentDictionary<string, FlowStorageUpdateInfo>();

        public Context GetDataCenterContextByID(string id)
        {
            var dc = DataCenter(id);
            return new Context
            {
                DBId = dc.Value<string>("Id"),
                DataCenterName = dc.Value<string>("Name"),
                TenantId = dc.Value<string>("TenantId"),
                ConnectionString = dc.Value<string>("ConnectionString"),
                DatabaseType = DatabaseType.KingbaseES
            };
        }

        public string GetHostNumberByDataCenterId(string id) => DataCenter(id).Value<string>("HostNumber");

        public bool GetIsFlowControlled(string tenantId) => FlowRecords(tenantId).Any(r => r.Value<bool>("IsFlowControlled"));

        public FlowControlInfo GetFlowControlInfo(string tenantId, Enu_FlowCrlType type)
        {
            var record = FlowRecords(tenantId).FirstOrDefault(r => string.Equals(r.Value<string>("Type"), type.ToString(), StringComparison.OrdinalIgnoreCase));
            if (record == null) return null;
            var info = record.ToObject<FlowControlInfo>();
            if (FlowUpdates.TryGetValue(tenantId + "|" + type, out var update))
            {
                info.Buy = update.Buy;
                info.SysDateFrom = update.SysDateFrom;
                info.SysDateTo = update.SysDateTo;
            }
            return info;
        }

        public void UpdateFlowControlInfo(FlowStorageUpdateInfo info)
        {
            FlowRecords(info.TenantId);
            FlowUpdates[info.TenantId + "|" + info.Type] = info;
        }

        private IEnumerable<JObject> FlowRecords(string tenantId) =>
            (ManagementData["FlowControls"] as JArray ?? new JArray()).OfType<JObject>().Where(r => r.Value<string>("TenantId") == tenantId);

        private JObject DataCenter(string id) =>
            (ManagementData["DataCenters"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(d => string.Equals(d.Value<string>("Id"), id, StringComparison.OrdinalIgnoreCase))
            ?? throw new KDException("ManagementCenterServiceProxy", $"Data center '{id}' is unknown to the management center.");
    }

    public class FileTokenData
    {
        public Dictionary<string, object> Data { get; set; }
        public DateTime Expiry { get; set; }
        public int MaxTimes { get; set; }
        public bool IgnoreSameSession { get; set; }
    }

    /// <summary>File tokens and config versions, kept in memory.</summary>
    public class FileServerCacheServiceProxy : BaseServiceProxy
    {
        private static readonly ConcurrentDictionary<string, int> Versions = new ConcurrentDictionary<string, int>();
        private static readonly ConcurrentDictionary<string, FileTokenData> Tokens = new ConcurrentDictionary<string, FileTokenData>();

        public int UpdateFileServerConfigVersion(Context ctx, string key)
        {
            _ = ManagementData;
            return Versions.AddOrUpdate(ctx.DBId + "|" + key, 1, (k, v) => v + 1);
        }

        /// <summary>Keeps the data under a new random key; the expiry is in seconds.</summary>
        public string SetFileTokenData(Dictionary<string, object> data, int expTime, int maxTimes, bool ignoreSameSession)
        {
            _ = ManagementData;
            var key = Guid.NewGuid().ToString("N");
            Tokens[key] = new FileTokenData { Data = new Dictionary<string, object>(data), Expiry = DateTime.Now.AddSeconds(expTime), MaxTimes = maxTimes, IgnoreSameSession = ignoreSameSession };
            return key;
        }

        public FileTokenData GetFileTokenData(string key) => Tokens.TryGetValue(key, out var data) ? data : null;
    }
}

namespace Kingdee.BOS.VerificationHelper
{
    /// <summary>The licence: nothing was bought, always.</summary>
    public static class LicenseVerifier
    {
        public static int GetAppGroupAmount(Context ctx, string appName) => 0;
    }
}

namespace Kingdee.BOS.ProductModel
{
    public class ProductModelMapEncryptionUnit
    {
        public string EncryptionUnitKey { get; set; }
        public object EncryptionUnitValue { get; set; }
        public DateTime BeginDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
    }

    public class ProductModelPackage { public List<ProductModelMapEncryptionUnit> EncryptionUnit { get; set; } }

    public class KDProduct { public Dictionary<string, ProductModelPackage> Packages { get; } = new Dictionary<string, ProductModelPackage>(); }

    /// <summary>The product model: no package is known, so no licence dates are either.</summary>
    public static class ProductModelContainerFactory
    {
        public static ProductModelOperate.ProductModelContainer TryGetCurrent(Context ctx) => new ProductModelOperate.ProductModelContainer();
    }
}

namespace Kingdee.BOS.ProductModel.ProductModelOperate
{
    public class ProductModelContainer
    {
        public KDProduct KDProduct { get; } = new KDProduct();
        public void SyncKDProduct(Context ctx) { }
    }
}
