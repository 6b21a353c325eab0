/*
 * Server-side maintenance and configuration helpers for the attachment file service. They clear
 * database copies of attachments already moved to file storage, count and page leftover transfer
 * data, build the outer site URL, resolve tenant flow and storage control information, check
 * upload file names and extensions, read storage plugin and per-storage file counts, and route
 * third-party preview URL requests. ClearAllDatabaseStorage keeps pulling id batches from
 * TryGetDbTranRecordByPart until none remain. GetFlowControlInfo combines a management-center
 * call, the licensed amount and the encryption-unit dates from GetEncryUnitValidDate, and caches
 * the result per database, tenant and type. GetAppSiteOuterNetUrl stores each URL it builds per
 * database id, so later calls without an HTTP request can reuse it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Transactions;
using System.Security.Cryptography;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;                     //StringUtils, CacheUtil
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Log;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;           //DynamicObject
using Kingdee.BOS.DataEntity;               //FlowControlInfo
using Kingdee.BOS.Core.Objects.FileService; //OtherPreviewArg
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.ProductModel;             //ProductModelMapEncryptionUnit
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.ServiceFacade.KDServiceClient;  //BaseServiceProxy
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;  //ManagementCenterServiceProxy


namespace Kingdee.BOS.FileServer.App.Core
{
    /// <summary>
    /// 附件中心服务检测工具服务(服务端)
    /// </summary>
    public partial class FileServerService : IFileServerService
    {
        /// <summary>
        /// 清除已转存到文件服务的附件在数据库中的存储
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns>清除的记录数</returns>
        public int ClearAllDatabaseStorage(Context ctx)
        {
            // Running total of the counts that ExecuteBatch reports for each cleared batch.
            int result = 0;
            // Each pass clears up to 1000 rows. The update nulls FAttachment, so cleared rows stop
            // matching the selection and the next pass gets the following batch; the loop ends
            // when a query finds no row left.
            while (true)
            {
                List<long> dbTranRecordIds;
                bool hasInvalidData = this.TryGetDbTranRecordByPart(ctx, out dbTranRecordIds);
                if (!hasInvalidData)
                {
                    break;
                }
                // Thumbnails are deleted before the attachment update because the update nulls
                // FThumbnailId, and after it the subquery would find nothing to delete. The IN
                // operand comes from GetSqlWithCardinality, given the batch size and the @FID
                // table parameter.
                string delThumbSql = string.Format(@"DELETE T_BAS_Thumbnail WHERE FThumbnailId in 
  (SELECT FThumbnailId FROM T_BAS_Attachment WHERE FID IN {0} AND FThumbnailId IS NOT NULL)", StringUtils.GetSqlWithCardinality(dbTranRecordIds.Count, "@FID"));
                string attachmentUpdateSql = string.Format(@"UPDATE T_BAS_Attachment SET FAttachment = NULL, FThumbnailId = NULL 
  WHERE FID IN {0}", StringUtils.GetSqlWithCardinality(dbTranRecordIds.Count, "@FID"));
                // Both statements get the same id array, so they act on the same batch, and the
                // list order keeps the thumbnail delete first.
                List<SqlObject> list = new List<SqlObject>()
                {
                    new SqlObject(delThumbSql, new List<SqlParam>() { new SqlParam("@FID", KDDbType.udt_inttable, dbTranRecordIds.ToArray())}),
                    new SqlObject(attachmentUpdateSql, new List<SqlParam>() { new SqlParam("@FID", KDDbType.udt_inttable, dbTranRecordIds.ToArray())}),
                    };
                int clearCount = 0;
                // Both statements run in one transaction. A batch that fails before Complete loses
                // neither its thumbnails nor its stored content.
                using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    clearCount = DBUtils.ExecuteBatch(ctx, list);
                    transactionScope.Complete();
                    result += clearCount;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns counts keyed DB, for attachments marked as stored outside the database that
        /// still hold content, and FS, for rows in the transfer history table. Each UNION branch
        /// yields one row with its own DataType, so Add meets no duplicate key.
        /// </summary>
        public Dictionary<string, int> GetCalculateTransDirtyDataInfo(Context ctx)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            string sql = @"SELECT 'DB' AS DataType, COUNT(1) AS DataCount FROM T_BAS_Attachment
  WHERE FFileStorage <> '0' AND FFileStorage IS NOT NULL AND FAttachment IS NOT NULL
UNION
SELECT 'FS' AS DataType, COUNT(1) AS DataCount FROM T_BAS_FILESERVICETRANHIS";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    string type = reader["DataType"].ToString();
                    int count = DBReaderUtils.GetInt(reader, "DataCount");
                    result.Add(type, count);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads at most 10000 history ids as strings, and the boolean tells whether any were
        /// found. The list is empty rather than null when it returns false, and this method removes
        /// nothing, so calling it again returns the same ids.
        /// </summary>
        public bool TryGetTranRecordByPart(Context ctx, out List<string> tranRecordIds)
        {
            tranRecordIds = new List<string>();
            string sql = "SELECT TOP 10000 FID FROM T_BAS_FILESERVICETRANHIS";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    tranRecordIds.Add(reader["FID"].ToString());
                }
            }
            return tranRecordIds.Count > 0;
        }

        /// <summary>
        /// Uses the same criteria as the DB count in GetCalculateTransDirtyDataInfo, capped at 1000
        /// ids per call so each ClearAllDatabaseStorage pass touches a bounded batch. FID is parsed
        /// to long from its string form.
        /// </summary>
        private bool TryGetDbTranRecordByPart(Context ctx, out List<long> dbTranRecordIds)
        {
            dbTranRecordIds = new List<long>();
            string sql = @"SELECT TOP 1000 FID FROM T_BAS_ATTACHMENT 
WHERE FFileStorage <> '0' AND FFileStorage IS NOT NULL AND FAttachment IS NOT NULL";

            using (IDataReader re = DBUtils.ExecuteReader(ctx, sql))
            {
                while (re.Read())
                {
                    dbTranRecordIds.Add(long.Parse(re["FID"].ToString()));
                }
            }
            return dbTranRecordIds.Count > 0;
        }
        
        /// <summary>
        /// 在系统环境下，URL地址不准确，可能是通过环境变量查出来的端口。使用一个外部环境的URL地址替换
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public string GetAppSiteOuterNetUrl(Context ctx, HttpRequest request)
        {
            // A configured outer URL takes priority and is normalised to exactly one trailing
            // slash. For example, a value ending in two slashes loses both and gets one back.
            var res = KDConfiguration.Current.AppSiteOuterNetUrl;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(res))
            {
                return res.TrimEnd('/') + "/";
            }

            string res1;
            // Without a request, the only usable value is one stored by an earlier call with a
            // request for the same database id. If none was stored, the call throws.
            if (request == null)
            {
                // 使用corelite调用时取不到真实url地址，需要一个兜底方案
                AppSiteOuterNetUrlDic.TryGetValue(ctx.DBId, out res1);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(res1))
                {
                    return res1;
                }
                else
                {
                    throw new KDException("GetAppSiteOuterNetUrl", ResManager.LoadKDString("HttpRequest参数不允许为null。", "0025466030032833", SubSystemType.FILESERVER));
                }
            }
            // 读取反向代理请求信息，优先已经配置好的 
            var protocol = request.Headers.Get("X-Forwarded-Proto");
            // Forwarded headers set by a reverse proxy win over the request's own URL for both the
            // scheme and the port.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(protocol))
            {
                protocol = request.Url.Scheme;
            }        
            var port = request.Headers.Get("X-Forwarded-Port");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(port))
            {
                var p80 = request.Url.Port;
                port = p80.ToString();
            }

            if ("80".Equals(port, StringComparison.OrdinalIgnoreCase) || "443".Equals(port, StringComparison.OrdinalIgnoreCase))
            {
                port = string.Empty;
            }
            var iisPath = request.ApplicationPath;

            res = $"{protocol}://{request.Url.Host}{(ObjectUtils.IsNullOrEmptyOrWhiteSpace(port) ? "" : ":" + port)}{iisPath}".TrimEnd('/') + "/" ;
            // Keeps the latest URL for each database id, replacing any older one, for the
            // request-less branch above.
            AppSiteOuterNetUrlDic.AddOrUpdate(ctx.DBId, res, (k, v) => res);
            return res;

        }
        /// <summary>
        /// 是否部署到公有云
        /// </summary>
        private static bool IsDeployAsPublicCloud
        {
            get
            {
                // The data center is queried on first use, and the answer is kept in a static
                // nullable field that later reads in the process reuse.
                if (_isDeployAsPublicCloud == null)
                {
                    var dataCenterService = ServiceHelper.GetService<IDataCenterService>();
                    var ctx = dataCenterService.GetManagementDataCenterContext();
                    _isDeployAsPublicCloud = dataCenterService.IsDeployAsPublicCloud(ctx);
                }
                return _isDeployAsPublicCloud.Value;
            }
        }

        
        [Obsolete("已弃用，改用GetFlowControlInfo()")]
        public bool GetIsFlowControlled(Context ctx)
        {
            // Outside a public cloud deployment, or without a tenant id, false is returned without
            // any cache or remote call.
            if (!IsDeployAsPublicCloud || ObjectUtils.IsNullOrEmptyOrWhiteSpace(ctx.TenantId))
            {
                return false;
            }
            string tenantId = ctx.TenantId;
            // The per-tenant answer is cached for 300 seconds before the management center is
            // asked again.
            object cValue = CacheUtil.GetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", tenantId);
            if (cValue != null)
            {
                return Convert.ToBoolean(cValue);
            }
            ManagementCenterServiceProxy service = new ManagementCenterServiceProxy
            {
                HostURL = KDConfiguration.Current.ManagementSiteUrl
            };
            bool value = service.GetIsFlowControlled(ctx.TenantId);
            CacheUtil.SetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", tenantId, value, TimeSpan.FromSeconds(300.0));
            return value;
        }

        /// <summary>
        /// 获取流量或存储的控制信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public FlowControlInfo GetFlowControlInfo(Context ctx, Enu_FlowCrlType type)
        {            
            // A missing tenant, disabled flow-storage control or a non-public-cloud deployment
            // each yield an empty info carrying only the requested type. This default is logged
            // but not cached.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ctx.TenantId) || !KDConfiguration.Current.IsEnableFlowStorageControl
                || !IsDeployAsPublicCloud)
            {
                LoggerWithContext.Info(ctx, "BOS-GetFlowControlInfo", "IsEnableFlowStorageControl = false or IsDeployAsPublicCloud = false or ctx.TenantId is null, dbid=" + ctx.DBId);
                return new FlowControlInfo() { Type = type };
            }
            // The key joins database id, tenant id and type name, so network and storage info for
            // one tenant are cached separately.
            var cacheKey = ctx.DBId + ctx.TenantId + type.ToString();
            var cValue = CacheUtil.GetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", cacheKey);
            if (cValue != null)
            {
                return cValue as FlowControlInfo;
            }
            try
            {
                // On a cache miss, the management center's record for this tenant and type is
                // fetched. A null reply becomes an empty info so the license steps below still
                // run.
                var service = new ManagementCenterServiceProxy()
                {
                    HostURL = KDConfiguration.Current.ManagementSiteUrl
                };
                var controlInfo = service.GetFlowControlInfo(ctx.TenantId, type);
                if (controlInfo == null)
                {
                    LoggerWithContext.Info(ctx, "BOS-GetFlowControlInfo", "controlInfo is null, dbid=" + ctx.DBId);
                    controlInfo = new FlowControlInfo() { Type = type };
                }
                //获取购买附件中心网络流量或空间的数量
                var appName = type == Enu_FlowCrlType.NetWork ? "NetWorkFlowService" : "StorageService";
                // The network type reads the purchased amount of the NetWorkFlowService app group;
                // every other type reads StorageService.
                var buyAmount = LicenseVerifier.GetAppGroupAmount(ctx, appName);
                LoggerWithContext.Info(ctx, "BOS-GetFlowControlInfo", $"buyAmount={buyAmount}, dbid={ctx.DBId}, type ={appName}");
                //加密点信息
                var tValidDate = this.GetEncryUnitValidDate(ctx, type);
                // Without unit dates, the remote record is returned as fetched. Buy is not applied
                // and nothing is cached.
                if (tValidDate == null)
                {
                    LoggerWithContext.Error(ctx, "BOS-GetFlowControlInfo", "tValidDate = null", null);
                    return controlInfo;
                }
                // DateTime.MinValue in either date means no usable period. The purchased amount is
                // still applied and cached for 60 minutes, but the remote record is not updated.
                if (tValidDate.Item1 == DateTime.MinValue || tValidDate.Item2 == DateTime.MinValue)
                {
                    LoggerWithContext.Error(ctx, "BOS-GetFlowControlInfo", $"GetEncryUnitValidDate tValidDate => BeginDateTime:{tValidDate.Item1}, EndDateTime:{tValidDate.Item2}, buyAmount:{buyAmount}, dbid:{ctx.DBId}", null);
                    //缓存60分钟
                    controlInfo.Buy = buyAmount;                  
                    CacheUtil.SetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", cacheKey, controlInfo
                        , TimeSpan.FromMinutes(60));
                    return controlInfo;
                }
                else
                {
                    LoggerWithContext.Info(ctx, "BOS-GetFlowControlInfo", $"GetEncryUnitValidDate,BeginDateTime:{tValidDate.Item1},EndDateTime:{tValidDate.Item2} dbid:{ctx.DBId}");
                }
                //允许购买数量和控制信息一致，授权日期也一致，则不需要更新授权期限
                if (buyAmount == controlInfo.Buy && controlInfo.SysDateFrom != null && tValidDate.Item1.Equals(controlInfo.SysDateFrom.Value) 
                    && controlInfo.SysDateTo != null && tValidDate.Item2.Equals(controlInfo.SysDateTo.Value))
                {
                    // This branch runs when the amount and both dates already match the remote
                    // record, so no update is sent. Usage above a positive purchase, for example
                    // Used 120 with Buy 100, loads the remind-days setting, and a speeding limit
                    // type loads the configured speed.
                    if (controlInfo.Used > 0 && controlInfo.Buy > 0 && controlInfo.Used > controlInfo.Buy)
                    {
                        controlInfo.RemindDaysBeforeSpeedLimit = new Kingdee.BOS.App.Core.Configuration.DbConfigurationService().GetFlowStorageRemindDays(ctx);
                    }
                    if (controlInfo.LimitType == Enu_LimitType.Speeding)
                    {
                        controlInfo.UpDownSpeedLimit  = new Kingdee.BOS.App.Core.Configuration.DbConfigurationService().GetFlowStorageLimitedSpeed(ctx);
                    } 
                    // On this path, the refreshed remind days and speed exist only in the cached
                    // copy.
                    CacheUtil.SetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", cacheKey, controlInfo
                        //缓存60分钟
                    , TimeSpan.FromMinutes(60));
                    return controlInfo;
                }
                //允许购买的数量和控制信息不一致，需要立即更新授权期限，授权起始和结束时间
                controlInfo.SysDateFrom = tValidDate.Item1;
                // Any mismatch in the amount or either date replaces the record's period and
                // amount with the license values, which are then pushed to the management center
                // before caching.
                controlInfo.SysDateTo = tValidDate.Item2;

                controlInfo.Buy = buyAmount; //允许购买的数量            
                // The update carries only the record id, tenant, type, amount and period. Remind
                // days and speed are set on the local object afterwards and are not sent.
                FlowStorageUpdateInfo info = new FlowStorageUpdateInfo
                {
                    Buy = buyAmount,
                    FId = controlInfo.FId,
                    TenantId = ctx.TenantId,
                    Type = type,
                    SysDateTo = controlInfo.SysDateTo,
                    SysDateFrom = controlInfo.SysDateFrom
                };
                if (controlInfo.Used >0 && controlInfo.Buy > 0 && controlInfo.Used > controlInfo.Buy)
                {
                    controlInfo.RemindDaysBeforeSpeedLimit = new Kingdee.BOS.App.Core.Configuration.DbConfigurationService().GetFlowStorageRemindDays(ctx);
                }
                if (controlInfo.LimitType == Enu_LimitType.Speeding)
                {
                    //更新限速值
                    controlInfo.UpDownSpeedLimit = new Kingdee.BOS.App.Core.Configuration.DbConfigurationService().GetFlowStorageLimitedSpeed(ctx);
                }               
                // The remote update runs before caching. If it throws, the catch below returns an
                // empty info and nothing is cached.
                service.UpdateFlowControlInfo(info);
                CacheUtil.SetRCache(ctx.GetAreaCacheKey(), "BOS_FileServiceFlowControl", cacheKey, controlInfo,
                    //缓存60分钟
                    TimeSpan.FromMinutes(60));
                return controlInfo;
            }
            catch (Exception ex)
            {
                // Any failure in the remote calls, license lookup or product sync degrades to an
                // empty info with just the type, instead of the exception reaching the caller.
                LoggerWithContext.Error(ctx, "BOS-GetFlowControlInfo", ex.Message, ex);
                return new FlowControlInfo() { Type = type };
            }
        }

        /// <summary>
        /// 获取产品的授权期限
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Tuple<DateTime, DateTime> GetEncryUnitValidDate(Context ctx, Enu_FlowCrlType type)
        {
            // Syncs the current product model and looks up the package keyed K3Cloud_ERP, ignoring
            // case. A missing package comes back as a default pair with a null Value and leads to
            // a null return.
            var container = ProductModelContainerFactory.TryGetCurrent(ctx);
            container.SyncKDProduct(ctx);
            var pageInfo = container.KDProduct.Packages.FirstOrDefault(i => i.Key.EqualsIgnoreCase("K3Cloud_ERP"));
            if (pageInfo.Value == null || pageInfo.Value.EncryptionUnit == null)
            {
                LoggerWithContext.Info(ctx, "BOS-GetProductUsageTermSpan", "pageInfo.Value or pageInfo.Value.EncryptionUnit is null, dbid =" + ctx.DBId);
                return null;
            }
            ProductModelMapEncryptionUnit proEncryUnit = null;
            // For each type, the second unit key listed is used instead of the first whenever it
            // exists and its value is not "0". For example, for network, key 167 with value "0"
            // falls back to key 466.
            if (type == Enu_FlowCrlType.NetWork)
            {//网络流量--普通表加密点
              
                //网络流量
                proEncryUnit = pageInfo.Value.EncryptionUnit.FirstOrDefault(i => i.EncryptionUnitKey.Equals("466"));
                //流水表
                ProductModelMapEncryptionUnit proEncryUnitR = pageInfo.Value.EncryptionUnit.FirstOrDefault(i => i.EncryptionUnitKey.Equals("167"));
                //流水表加密点存在且未禁用时，使用流水表加密点
                if (proEncryUnitR != null && ObjectUtils.GetString(proEncryUnitR.EncryptionUnitValue) != "0")
                {
                    proEncryUnit = proEncryUnitR;
                }
            }
            else if (type == Enu_FlowCrlType.Storage)
            {//存储加密点
                //历史数据
                proEncryUnit = pageInfo.Value.EncryptionUnit.FirstOrDefault(i => i.EncryptionUnitKey.Equals("467"));
                //流水表
                ProductModelMapEncryptionUnit proEncryUnitR = pageInfo.Value.EncryptionUnit.FirstOrDefault(i => i.EncryptionUnitKey.Equals("170"));
                //流水表加密点存在且未禁用时，使用流水表加密点
                if (proEncryUnitR != null && ObjectUtils.GetString(proEncryUnitR.EncryptionUnitValue) != "0")
                {
                    proEncryUnit = proEncryUnitR;
                }
            }
            
            // No matching unit, which includes a type other than network or storage, returns null.
            // GetFlowControlInfo treats that as missing dates.
            if (proEncryUnit == null)
            {
                LoggerWithContext.Info(ctx, "BOS-GetProductUsageTermSpan", "proEncryUnit = null, dbid =" + ctx.DBId);
                return null;
            }
            // Item1 is the unit's begin time and Item2 its end time, which GetFlowControlInfo
            // compares with SysDateFrom and SysDateTo.
            return new Tuple<DateTime, DateTime>(proEncryUnit.BeginDateTime, proEncryUnit.EndDateTime);
        }

        public FileServiceResult ValidateWhiteList(Context ctx, string fileName)
        {
            // Each rejection returns this result with only a message set. Success is set to true
            // only when the extension is on the whitelist.
            FileServiceResult result = new Kingdee.BOS.FileServer.Core.Object.CheckFileServiceResult();
            // A null name, a name with no extension or a name ending in a dot gives an empty
            // extension and is refused before the character check.
            string extension = Path.GetExtension(fileName);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(extension))
            {
                result.Message = ResManager.LoadKDString("不支持上传无法识别的文件。", "002426000002770", SubSystemType.FILESERVER);    //211
                return result;
            }

            if (!this.TryCheckFileNameIsValid(ctx, fileName, out string message))
            {
                result.Message = message;
                return result;
            }
            // Dots are removed and the rest lowercased, so .PDF becomes pdf before the whitelist
            // lookup.
            extension = extension.Replace(".", "").ToLower();
            IKDConfigurationService kdConfigService = ServiceHelper.GetService<IKDConfigurationService>();

            // The whitelist setting is split on commas and matched against the bare extension
            // ignoring case.
            string[] uploadWhiteList = kdConfigService.GetUploadWhiteList(ctx).Split(',');
            if (uploadWhiteList.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                result.Success = true;
                return result;
            }

            result.Message = ResManager.LoadKDString("文件类型受限，如需上传请在BOS平台参数设置中配置文件上传白名单。", "0025466030033528", SubSystemType.FILESERVER);
            return result;
        }

        /// <summary>
        /// The message stays empty when the name passes. ValidateWhiteList copies it unchanged into
        /// its result when the name fails.
        /// </summary>
        private bool TryCheckFileNameIsValid(Context ctx, string fileName, out string message)
        {
            message = string.Empty;
            string illegalChar = this.GetFileNameIllegalChar(ctx);
            // A name holding any of the illegal characters is refused, and the message names them.
            if (fileName.IndexOfAny(illegalChar.ToCharArray()) >= 0)
            {
                message = string.Format(ResManager.LoadKDString("文件名不能包含下列字符：{0}", "FileNameIllegalChar", SubSystemType.FILESERVER), illegalChar);
                return false;
            }
            return true;
        }

        private string GetFileNameIllegalChar(Context ctx)
        {
            // The built-in characters are always checked. The platform parameter can only add to
            // them: Union keeps the defaults first and appends configured characters not already
            // present, so a configured "#;" adds just "#".
            string defaultValue = "\\/:*?\"<>|;";
            ISystemParameterService svc = ServiceHelper.GetService<ISystemParameterService>();
            var result = ObjectUtils.GetString(svc.GetParamter(ctx, 0L, 0L, "BOS_PlatformConfig", "FileNameIllegalChar"));
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(result))
            {
                //给默认检查加上扩展检查
                defaultValue = new string(defaultValue.Union(result).ToArray());
            }
            return defaultValue;
        }

        /// <summary>
        /// Maps each storage value in FVALUE, with "0" as its fallback, to its plugin class name. A
        /// blank plugin name aborts the whole read with an exception, and a repeated value keeps
        /// the last row read.
        /// </summary>
        public Dictionary<int, string> GetFileServicePluginDic(Context ctx)
        {
            var pluginDic = new Dictionary<int, string>();
            string sql = "SELECT FSTORAGESERVICECLASS, FVALUE FROM T_BAS_STORAGESERVICEPLUGIN";
            using (var reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    int storageValue = int.Parse(GetDataReaderValue(reader, "FVALUE", "0"));
                    var pluginName = GetDataReaderValue(reader, "FSTORAGESERVICECLASS", string.Empty);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(pluginName))
                    {
                        throw new KDException("GetFileServicePluginDic", $"值为“{storageValue}”的存储服务实例，插件设置为空，请检查预插数据是否有误。");
                    }
                    pluginDic[storageValue] = pluginName;
                }
            }
            return pluginDic;
        }

        /// <summary>
        /// Counts file-info rows per file server id. Rows whose id is 0, which is also the fallback
        /// given to GetDataReaderValue, are skipped.
        /// </summary>
        public Dictionary<int, int> GetFsConnIdsOfFiles(Context ctx)
        {
            Dictionary<int, int> usedFsConnIds = new Dictionary<int, int>();
            string sql = "SELECT FFILESERVERID, COUNT(1) FILECOUNT FROM T_BAS_FILESERVERFILEINFO GROUP BY FFILESERVERID";
            using (var reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    int storageValue = int.Parse(GetDataReaderValue(reader, "FFILESERVERID", "0"));
                    if (storageValue == 0)
                    {
                        continue;
                    }
                    usedFsConnIds[storageValue] = int.Parse(GetDataReaderValue(reader, "FILECOUNT", "0"));
                }
            }
            return usedFsConnIds;
        }

        /// <summary>
        /// Same grouping as GetFsConnIdsOfFiles but over FFILESTORAGE, giving file counts per
        /// storage value with 0 left out.
        /// </summary>
        public Dictionary<int, int> GetCsConnIdsOfFiles(Context ctx)
        {
            Dictionary<int, int> usedCsConnIds = new Dictionary<int, int>();
            string sql = "SELECT FFILESTORAGE, COUNT(1) FILECOUNT FROM T_BAS_FILESERVERFILEINFO GROUP BY FFILESTORAGE";
            using (var reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    int storageValue = int.Parse(GetDataReaderValue(reader, "FFILESTORAGE", "0"));
                    if (storageValue == 0)
                    {
                        continue;
                    }
                    usedCsConnIds[storageValue] = int.Parse(GetDataReaderValue(reader, "FILECOUNT", "0"));
                }
            }
            return usedCsConnIds;
        }

        /// <summary>
        /// Returns true when at least one attachment row still points at the file id. 0 is passed
        /// as the scalar's default.
        /// </summary>
        public bool ExistOtherRef(Context ctx, string fileId)
        {
            List<SqlParam> lstParams = new List<SqlParam>();
            string sql = "Select count(1) from T_BAS_ATTACHMENT WHERE FFileId =@FFileId";
            lstParams.Add(new SqlParam("@FFileId", KDDbType.AnsiString, fileId));
            int count = DBUtils.ExecuteScalar<int>(ctx, sql, 0, lstParams.ToArray());
            return count > 0;
        }

        /// <summary>
        /// Writes the new host for one file server, then calls UpdateFileServerConfigVersion, so
        /// the version call always follows the host write.
        /// </summary>
        public void UpdateFileServerIP(Context ctx, int fileServerId, string newIP)
        {
            List<SqlParam> lstParams = new List<SqlParam>()
            {
                new SqlParam("@FFILESERVERHOST", KDDbType.AnsiString, newIP),
                new SqlParam("@FID", KDDbType.Int32, fileServerId)
            };
            string sql_update = $"UPDATE T_BAS_FileServerInfo SET FFILESERVERHOST = @FFILESERVERHOST WHERE FID = @FID";
            DBUtils.Execute(ctx, sql_update, lstParams);
            this.UpdateFileServerConfigVersion(ctx);
        }

        /// <summary>
        /// [已过时]获取第三方预览或在线浏览接入的URL
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="downloadUrl"></param>
        /// <returns></returns>
        [Obsolete("此方法已过时，不再维护")]
        public string GetOnlineViewUrl(Context ctx, string downloadUrl)
        {
            // Wraps the bare download URL in an argument and delegates to the overload below, so
            // both entry points share its checks.
            OtherPreviewArg arg = new OtherPreviewArg()
            {
                FileUrl = downloadUrl,
            };
            return this.GetOnlineViewUrl(ctx, arg);
        }

        public string GetOnlineViewUrl(Context ctx, OtherPreviewArg arg)
        {
            // An empty file URL fails at once. After that, the platform setting must enable
            // third-party preview and name a service type.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(arg.FileUrl))
            {
                throw new KDException("GetOnlineViewUrl", ResManager.LoadKDString("参数传递有误，下载地址不允许为空。", "0025466030033407", SubSystemType.FILESERVER));
            }
            // 1. 获取BOS平台参数设置中设置参数
            var svc = ServiceHelper.GetService<ISystemParameterService>();
            var dataEntity = svc.Load(ctx, 0, 0, "BOS_PlatformConfig", 0, true);
            var vendorServiceType = ObjectUtils.GetString(dataEntity["SelectedViewService"]);
            if (!ObjectUtils.Object2Bool(dataEntity["IsUseOtherViewService"], false) || String.IsNullOrWhiteSpace(vendorServiceType))
            {
                throw new KDException("GetOnlineViewUrl",
                    ResManager.LoadKDString("BOS平台参数设置未启用第三方预览服务。", "0025466030033408", SubSystemType.FILESERVER));
            }
            // 2. 按照类型获取下载URL
            switch (vendorServiceType)
            {
                // Selected types "0" and "1" pick the two URL builders. Any other value throws the
                // same not-enabled error as the check above.
                case "0":// 微软Office365
                    return GetOW365OnlineViewUrl(ctx, arg, dataEntity);
                case "1": // 其他第三方服务
                    return GetOtherServiceOnlineViewUrl(ctx, arg, dataEntity);
                default:
                    throw new KDException("GetOnlineViewUrl",
                    ResManager.LoadKDString("BOS平台参数设置未启用第三方预览服务。", "0025466030033408", SubSystemType.FILESERVER));
            }
        }
    }
}
