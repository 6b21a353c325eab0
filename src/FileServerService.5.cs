/*
 * Builds online-preview URLs for attachments from the BOS platform parameter record, and
 * recomputes attachment-count columns from the attachment table. GetOnlineViewSupportTypes loads
 * that record and returns the allowed extensions for the selected preview service.
 * GetOW365OnlineViewUrl checks the file's extension against that list, finds the setting row whose
 * host and port match the download URL, and puts the URL, encrypted by UrlEncrypt, into the query.
 * GetOtherServiceOnlineViewUrl lets GetOtherPreviewServiceSetting pick an enabled setting row for
 * the extension and hands it to an IOtherPreviewService. UpgradeAttachmentCount zeroes each
 * entity's count columns and merges fresh counts, one new transaction per entity.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using System.Transactions;

namespace Kingdee.BOS.FileServer.App.Core
{
    /// <summary>
    /// 附件服务
    /// </summary>
    public partial class FileServerService : Kingdee.BOS.Contracts.FileServer.IFileServerService
    {
        /// <summary>
        /// 获取OW365在线预览URL
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="arg"></param>
        /// <param name="paramData"></param>
        /// <returns></returns>
        private string GetOW365OnlineViewUrl(Context ctx, OtherPreviewArg arg, DynamicObject paramData)
        {
            // The extension keeps its leading dot and its case, e.g. "Report.DOCX" gives ".DOCX",
            // which the case-insensitive check below still accepts.
            string extName;
            var fileName = arg.FileName;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // Every entry of the supported list starts with a dot, so an empty extension (no
                // name, or a name like "readme") is always rejected below.
                extName = string.Empty;
            }
            else
            {
                extName = Path.GetExtension(fileName);
            }
            // This call throws when third-party preview is not enabled, and returns an empty array
            // when the parameter record is missing, in which case every file fails the check.
            var supportTexts = GetOnlineViewSupportTypes(ctx);
            if (!supportTexts.Contains(extName, StringComparer.OrdinalIgnoreCase))
            {
                throw new KDException("GetOnlineViewUrl", ResManager.LoadKDString("预览失败，不支持的文件类型。", "002011000005235", SubSystemType.ASMS));
            }

            // paramData must be the platform parameter record; each row of this entity describes
            // one preview server.
            var settingCollection = paramData["OfficeWeb365Entity"] as DynamicObjectCollection;
            if (settingCollection is null || settingCollection.Count <= 0)
            {
                throw new KDException("GetOnlineViewUrl", ResManager.LoadKDString("BOS平台参数设置未配置第三方预览服务相关参数。", "0025466030033409", SubSystemType.ASMS));
            }
            var uri = new Uri(arg.FileUrl);
            string url = null;
            // Rows are tried in order and the first one with the same host (case-insensitive) and
            // port wins; later matching rows are ignored.
            foreach (var setting in settingCollection)
            {
                // 附件下载地址的Host和Port匹配才能预览
                var host = ObjectUtils.GetString(setting["Host"]);
                var port = ObjectUtils.Object2Int(setting["Port"], 0);
                if (uri.Host.EqualsIgnoreCase(host) && uri.Port == port)
                {
                    var webSiteId = ObjectUtils.GetString(setting["WebSiteId"]);
                    var vector = ObjectUtils.GetString(setting["Vector"]);
                    var secretKey = ObjectUtils.GetString(setting["SecretKey"]);
                    var supportPrint = false;
                    // Optional columns are checked on the row's type first, so rows whose type
                    // lacks them still work with defaults.
                    if (setting.DynamicObjectType.Properties.ContainsKey("SupportPrint"))
                    {
                        // TryParse leaves supportPrint false when the text is not "true" in some
                        // casing, so an empty or odd value turns printing off.
                        bool.TryParse(ObjectUtils.GetString(setting["SupportPrint"]), out supportPrint);
                    }
                    var customParam = string.Empty;
                    if (setting.DynamicObjectType.Properties.ContainsKey("CustomParam"))
                    {
                        customParam = ObjectUtils.GetString(setting["CustomParam"]);
                        // A value like "a=1&b=2" becomes "&a=1&b=2" so it can be appended straight
                        // after the other query parameters.
                        if (!string.IsNullOrWhiteSpace(customParam) && !customParam.StartsWith("&"))
                        {
                            customParam = "&" + customParam;
                        }
                    }
                    string domain = null;
                    if (setting.DynamicObjectType.Properties.ContainsKey("OfficeWeb365Url"))
                    {
                        domain = ObjectUtils.GetString(setting["OfficeWeb365Url"]);
                    }
                    // An empty or missing domain falls back to the built-in default host.
                    if (string.IsNullOrWhiteSpace(domain))
                    {
                        domain = "ow365.cn";
                    }
                    // The full download URL, not only its path, is encrypted with this row's own
                    // vector and key.
                    var furl = this.UrlEncrypt(arg.FileUrl, vector, secretKey);
                    var IsSSL = uri.Scheme.EqualsIgnoreCase("https");
                    url = $"{(IsSSL ? "https" : "http")}://{domain}/?i={webSiteId}{(IsSSL ? "&ssl=1" : string.Empty)}&furl={furl}{(supportPrint ? "&info=" + KDConfiguration.Current.OfficeWeb365PrintInfoParam : string.Empty)}{customParam}";
                    break;
                }
            }
            // url stays null only when no row matched the download URL's host and port.
            if (url == null)
            {
                throw new KDException("GetOnlineViewUrl", string.Format(ResManager.LoadKDString("主机名为{0}、端口为{1}的下载地址，查无匹配的配置项，请检查第三方预览服务参数配置是否有误。",
    "0025466030033410", SubSystemType.ASMS), uri.Host, uri.Port));
            }
            return url;
        }
        /// <summary>
        /// 获取其他第三方服务的在线预览URL
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="arg"></param>
        /// <param name="paramData"></param>
        /// <returns></returns>
        private string GetOtherServiceOnlineViewUrl(Context ctx, OtherPreviewArg arg, DynamicObject paramData)
        {
            // The chosen setting, with file data copied onto it, is the whole argument passed to
            // the preview service.
            var serviceArg = GetOtherPreviewServiceSetting(ctx, arg, paramData);
            var previewService = ServiceFactory.GetService<IOtherPreviewService>(ctx);
            return previewService.GetPreviewUrl(serviceArg);
        }
        /// <summary>
        /// 取得预览服务配置
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="arg"></param>
        /// <param name="paramData"></param>
        /// <returns></returns>
        /// <exception cref="KDException"></exception>
        private OtherPreviewArg GetOtherPreviewServiceSetting(Context ctx, OtherPreviewArg arg, DynamicObject paramData)
        {
            // Each row of this entity is one configured third-party preview service.
            var settingCollection = paramData["OtherPreviewServiceEntity"] as DynamicObjectCollection;
            if (settingCollection is null || settingCollection.Count <= 0)
            {
                throw new KDException("GetOnlineViewUrl", ResManager.LoadKDString("BOS平台参数设置未配置第三方预览服务相关参数。", "0025466030033409", SubSystemType.ASMS));
            }
            var fileName = arg.FileName;
            // Extensions here include the leading dot, matching the dot-prefixed entries built
            // below.
            string extName = string.IsNullOrWhiteSpace(fileName) ? string.Empty : Path.GetExtension(fileName);
            // The setting text is split on commas, dots and spaces, so "pdf, .docx" gives ".pdf"
            // and ".docx"; an empty setting gives an empty array, which below means the row
            // accepts any extension.
            var serviceList = settingCollection
                .Select(e => new OtherPreviewArg
                {
                    SettingName = ObjectUtils.GetString(e["FSettingName"]),
                    IsEnable = ObjectUtils.Object2Bool(e["FIsEnable"]),
                    ServerUrl = ObjectUtils.GetString(e["FServerUrl"]),
                    SupportedExtensions = ObjectUtils.GetString(e["FSupportedExtensions"])
                                                     .Split(new[] { ',', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(s => "." + s)
                                                     .ToArray(),
                    Parameter = ObjectUtils.GetString(e["FParameter"]),
                    FileUrlHandler = ObjectUtils.GetString(e["FFileUrlHandler"]),
                    PluginTypeName = ObjectUtils.GetString(e["FPreviewServicePlugin"])
                })
                .Where(s => s.IsEnable);
            // Without an extension the first enabled row is used whatever its list; otherwise the
            // first enabled row that lists the extension or lists nothing, in row order.
            var useServiceArg = string.IsNullOrWhiteSpace(extName)
                ? serviceList.FirstOrDefault()
                : serviceList.FirstOrDefault(s => !s.SupportedExtensions.Any() || s.SupportedExtensions.Contains(extName, StringComparer.OrdinalIgnoreCase));
            // Null here means no row is enabled or none accepts the extension.
            if (useServiceArg is null)
            {
                throw new KDException("GetOnlineViewUrl", string.Format(ResManager.LoadKDString("预览文件后缀名【{0}】无匹配的其他第三方预览服务配置项。",
                    "0025466000008282", SubSystemType.ASMS), extName));
            }
            // The caller's arg is not changed; context, URL and file name are copied onto the new
            // setting object that is returned.
            useServiceArg.Context = ctx;
            useServiceArg.FileUrl = arg.FileUrl;
            useServiceArg.FileName = fileName;
            return useServiceArg;
        }

        /// <summary>
        /// 下载地址加密
        /// </summary>
        /// <param name="url"></param>
        /// <param name="vector"></param>
        /// <param name="secretKey"></param>
        /// <returns></returns>
        private string UrlEncrypt(string url, string vector, string secretKey)
        {
            // DES takes an 8-byte key, so the UTF-8 bytes of secretKey must be exactly 8 bytes
            // long or CreateEncryptor throws.
            var key = Encoding.UTF8.GetBytes(secretKey);
            var IV = Encoding.UTF8.GetBytes(vector);
            var input = Encoding.UTF8.GetBytes(url);
            using (var des = new DESCryptoServiceProvider())
            using (var mStream = new MemoryStream())
            {
                var transform = des.CreateEncryptor(key, IV);
                using (CryptoStream cStream = new CryptoStream(mStream, transform, CryptoStreamMode.Write))
                {
                    cStream.Write(input, 0, input.Length);
                    // FlushFinalBlock writes the padded last block; reading the stream before it
                    // would lose the tail of the cipher text.
                    cStream.FlushFinalBlock();
                    byte[] data0 = mStream.ToArray();
                    var data = Convert.ToBase64String(data0);
                    // '+' and '/' are swapped for '_' and '@' so the Base64 text can go into the
                    // query string; '=' padding is left as is.
                    return data.Replace('+', '_').Replace('/', '@');
                }
            }
        }


        /// <summary>
        /// 获取支持在线预览的文件类型
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        /// <exception cref="KDException"></exception>
        public string[] GetOnlineViewSupportTypes(Context ctx)
        {
            // Reads the shared platform parameter record named BOS_PlatformConfig; the two URL
            // methods expect the same record as their paramData.
            var ParamService = Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>();
            var paramData = ParamService.Load(ctx, 0, 0, "BOS_PlatformConfig");
            if (paramData is null)
            {
                return Array.Empty<string>();
            }
            var ServiceName = ObjectUtils.GetString(paramData["SelectedViewService"]);
            // Throws unless third-party preview is switched on and a service is selected; "0" and
            // "1" are the only selections handled below.
            if (!ObjectUtils.Object2Bool(paramData["IsUseOtherViewService"]) || string.IsNullOrWhiteSpace(ServiceName))
            {
                throw new KDException("GetOnlineViewSupportTypes", ResManager.LoadKDString("BOS平台参数设置未启用第三方预览服务。", "0025466030033408", SubSystemType.ASMS));
            }
            switch (ServiceName)
            {
                // The "0" selection reads the OW365 extension setting.
                case "0":
                    var OW365Extension = ObjectUtils.GetString(paramData["OW365Extension"]);
                    if (string.IsNullOrWhiteSpace(OW365Extension))
                    {
                        // With no configured list, a fixed default list is returned.
                        return new string[] { ".doc", ".docx", ".rtf", ".pdf", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".zip", ".rar", ".7z", ".wps", ".xml" };
                    }
                    else
                    {
                        // Split on commas, dots and spaces and re-prefixed, so "doc,.pdf docx"
                        // gives ".doc", ".pdf", ".docx"; the case is kept as typed.
                        return OW365Extension
                        .Split(new[] { ',', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => "." + s)
                        .ToArray();
                    }
                // The "1" selection unions the extension lists of all enabled service rows.
                case "1":
                    var settingCollection = paramData["OtherPreviewServiceEntity"] as DynamicObjectCollection;
                    if (settingCollection is null || settingCollection.Count == 0)
                    {
                        throw new KDException("GetOnlineViewSupportTypes", ResManager.LoadKDString("BOS平台参数设置未配置第三方预览服务相关参数。", "0025466030033409", SubSystemType.ASMS));
                    }
                    // The upload white list is lowercased and split only on commas; its entries
                    // are used by rows that list no extensions.
                    var allExtensions = ObjectUtils.GetString(paramData["UploadWhiteList"])
                        .ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Disabled rows add nothing; Distinct runs on the lowercased names before the
                    // dot is added, so "PDF" and "pdf" from two rows yield one ".pdf".
                    var result = settingCollection
                        .Where(e => ObjectUtils.Object2Bool(e["FIsEnable"]))
                        .SelectMany(e =>
                        {
                            var ext = ObjectUtils.GetString(e["FSupportedExtensions"]);
                            if (string.IsNullOrWhiteSpace(ext))
                            {
                                return allExtensions;
                            }
                            else
                            {
                                return ext.ToLowerInvariant().Split(new[] { ',', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                        })
                        .Distinct()
                        .Select(e => "." + e)
                        .ToArray();
                    return result;
                default:
                    throw new KDException("GetOnlineViewSupportTypes", ResManager.LoadKDString("BOS平台参数设置未配置第三方预览服务相关参数。", "0025466030033409", SubSystemType.ASMS));
            }
        }

        [Obsolete("请使用批量升级方法 UpgradeAttachmentCount，此方法不再维护")]
        public void UpgradeAttachmentCount(Context ctx, string formId)
        {
            // A failed or empty metadata load is only logged, and the method returns without
            // touching the database.
            FormMetadata binfo = null;
            try
            {
                binfo = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true) as FormMetadata;
                if (binfo == null)
                {
                    Logger.Debug("BOS", string.Format("标识为“{0}”的业务对象不存在表单元数据。", (object)formId));
                    return;
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS", string.Format("标识为“{0}”的业务对象加载元数据失败。", (object)formId), ex);
                return;
            }
            foreach (Entity entity in binfo.BusinessInfo.Entrys)
            {
                // Collects this entity's attachment-count fields; entities without any are
                // skipped.
                List<BOS.Core.Metadata.FieldElement.Field> list1 = entity.Fields.Where<BOS.Core.Metadata.FieldElement.Field>((Func<BOS.Core.Metadata.FieldElement.Field, bool>)(a => a is AttachmentCountField)).ToList<BOS.Core.Metadata.FieldElement.Field>();
                if (list1.Any<BOS.Core.Metadata.FieldElement.Field>())
                {
                    string empty = string.Empty;
                    List<SqlParam> list2 = (List<SqlParam>)null;
                    StringBuilder sb = new StringBuilder();
                    // The reset statement and the merge both use the first field's table, so all
                    // count fields are written into that table.
                    StringBuilder stringBuilder = new StringBuilder(string.Format("UPDATE {0} SET ", (object)list1[0].TableName));
                    foreach (BOS.Core.Metadata.FieldElement.Field field in list1)
                    {
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(field.FieldName))
                        {
                            // sb gathers the merge's SET list and stringBuilder the reset list;
                            // fields with blank names are left out of both.
                            sb.Append(field.FieldName + " = b.AttaCount,");
                            stringBuilder.Append(field.FieldName + " = 0,");
                        }
                    }
                    // A missing trailing comma means no field had a name, so nothing is run for
                    // this entity.
                    if (!sb.ToString().EndsWith(",", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug("BOS", string.Format("“{0}”业务对象在“{1}”实体下的附件数字段名为空。", (object)formId, (object)entity.Name));
                    }
                    else
                    {
                        // Drops the trailing comma from both lists, e.g. "FA = 0,FB = 0," becomes
                        // "FA = 0,FB = 0".
                        sb = sb.Remove(sb.Length - 1, 1);
                        stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
                        // Element type 34 uses the form's primary key and counts attachment rows
                        // whose FEntryKey is a single space; types 35 and 60502 use the entry
                        // primary key and count rows whose FENTRYKEY equals this entity's key.
                        switch (entity.ElementType)
                        {
                            case 34:
                                // The key is converted to text because FINTERID is compared as a
                                // string; SQL Server uses CONVERT with @-named parameters.
                                if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                                {
                                    empty = string.Format("/*dialect*/MERGE INTO {0} a \r\n  using(SELECT FINTERID, SUM(CASE WHEN FEntryKey = ' ' THEN 1 ELSE 0 END) AttaCount \r\n    FROM T_BAS_ATTACHMENT WHERE FBillType = @BillType GROUP BY FINTERID) b \r\n  ON (CONVERT(nvarchar(100), a.{2}) = b.FINTERID) WHEN MATCHED THEN UPDATE SET {1};", (object)list1[0].TableName, (object)sb, (object)binfo.BusinessInfo.GetForm().PkFieldName);
                                    list2 = new List<SqlParam>()
                  {
                    new SqlParam("@BillType", KDDbType.String, (object) formId)
                  };
                                }
                                // Oracle, DM and Kingbase use TO_CHAR and colon-named parameters.
                                if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.Kingbase)
                                {
                                    empty = string.Format("/*dialect*/ MERGE INTO {0} A \r\n  USING(SELECT FINTERID, SUM(CASE WHEN FENTRYKEY = ' ' THEN 1 ELSE 0 END) ATTACOUNT \r\n    FROM T_BAS_ATTACHMENT WHERE FBILLTYPE = :BILLTYPE GROUP BY FINTERID) B \r\n  ON (TO_CHAR(A.{2}) = B.FINTERID) WHEN MATCHED THEN UPDATE SET {1}", (object)list1[0].TableName, (object)sb, (object)binfo.BusinessInfo.GetForm().PkFieldName);
                                    list2 = new List<SqlParam>()
                  {
                    new SqlParam(":BILLTYPE", KDDbType.String, (object) formId)
                  };
                                    break;
                                }
                                break;
                            case 35:
                            case 60502:
                                if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                                {
                                    empty = string.Format("/*dialect*/MERGE INTO {0} a \r\n  using(SELECT  FENTRYINTERID, count(1) AS AttaCount \r\n    FROM T_BAS_ATTACHMENT WHERE FBillType = @BillType AND FENTRYKEY = @EntryKey GROUP BY FENTRYINTERID) b\r\n  ON (b.FENTRYINTERID = CONVERT(nvarchar(100), a.{2})) WHEN MATCHED THEN UPDATE SET {1};", (object)list1[0].TableName, (object)sb, (object)entity.EntryPkFieldName);
                                    list2 = new List<SqlParam>()
                  {
                    new SqlParam("@BillType", KDDbType.String, (object) formId),
                    new SqlParam("@EntryKey", KDDbType.String, (object) entity.Key)
                  };
                                }
                                if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.Kingbase)
                                {
                                    empty = string.Format("/*dialect*/MERGE INTO {0} A \r\n  USING(SELECT  FENTRYINTERID, COUNT(1) AS ATTACOUNT \r\n    FROM T_BAS_ATTACHMENT WHERE FBILLTYPE = :BILLTYPE AND FENTRYKEY = :ENTRYKEY GROUP BY FENTRYINTERID) B\r\n  ON (B.FENTRYINTERID = TO_CHAR(A.{2})) WHEN MATCHED THEN UPDATE SET {1}", (object)list1[0].TableName, (object)sb, (object)entity.EntryPkFieldName);
                                    list2 = new List<SqlParam>()
                  {
                    new SqlParam(":BillType", KDDbType.String, (object) formId),
                    new SqlParam(":EntryKey", KDDbType.String, (object) entity.Key)
                  };
                                    break;
                                }
                                break;
                        }
                        try
                        {
                            // The reset runs before the merge because MERGE only updates matched
                            // rows; a record whose attachments were all deleted has no row in the
                            // count query and would keep its old count without the zeroing.
                            // RequiresNew makes both statements commit or fail together, apart
                            // from any surrounding transaction.
                            using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
                            {
                                DBUtils.Execute(ctx, stringBuilder.ToString());
                                DBUtils.Execute(ctx, empty, (IEnumerable<SqlParam>)list2);
                                transactionScope.Complete();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged with both scripts, the scope is left without
                            // Complete so neither statement commits, and the loop goes on to the
                            // next entity.
                            LoggerWithContext.Error(ctx, "BOS", string.Format("附件数升级，脚本“{0}”, “{1}”执行失败。", (object)stringBuilder, (object)empty), ex);
                        }
                    }
                }
            }
        }
    }
}
