/*
 * Manages a bill's attachments: it clears attachment records, reads a download flag, issues cached
 * download tokens, decides whether an extension counts as an image, and routes a file preview
 * either to a client-side local resource opener or to the online preview form. PreviewFile works
 * out a name, extension and download URL for the selected file according to its preview type. Each
 * of those cases goes through GetDownloadUrl, which stores the request arguments with the file
 * cache service on the management site and returns a relative handler URL keyed by the returned
 * token. IsPicAttachment, together with the SupportPicture parameter, decides whether a picture
 * goes to the local service or to the preview form. TryClearBillAttachments deletes the rows in
 * its own transaction and returns the ids of files kept outside the database, so the caller can
 * remove them from storage. Local previews also queue a background user behavior log entry.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Contracts.OSS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using OSSEnum = Kingdee.BOS.BusinessEntity.OSS.Enums;

namespace Kingdee.BOS.FileServer.App.Core
{
    /// <summary>
    /// 附件（GPS）查看导入导出预览打印服务
    /// </summary>
    public partial class FileServerService : IFileServerService
    {
        /// <summary>
        /// 尝试清空单据附件（删除数据库中的附件数据）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billView"></param>
        /// <param name="serverFileIds">返回当前删除的文件ID</param>
        /// <returns></returns>
        public DeleteResult TryClearBillAttachments(Context ctx, IBillView billView, out List<string> serverFileIds)
        {
            // Any exception, including one thrown inside the transaction before Complete, lands in
            // the catch below, so the caller gets Success = false and an empty id list rather than
            // an exception.
            try
            {
                // The bill is matched by form id plus this inter id, and the same pair is reused
                // as parameters for both the read and the thumbnail delete.
                string billInterId = AttachmentKey.LoadTempBillInterId(billView);
                string formId = billView.GetFormId();

                // LEFT JOIN keeps attachments that have no file server info row, so FileId can be
                // null for them while their FID is still collected for deletion.
                string querySql = @"SELECT A.FID,A.FFILESTORAGE,B.FFILEID FROM T_BAS_ATTACHMENT A 
LEFT JOIN T_BAS_FILESERVERFILEINFO B ON A.FFILEID=B.FFILEID 
WHERE A.FBILLTYPE=@FBILLTYPE AND A.FINTERID=@FINTERID";
                List<SqlParam> pars = new List<SqlParam>
                            {
                                new SqlParam("@FBILLTYPE", KDDbType.String, formId),
                                new SqlParam("@FINTERID", KDDbType.String, billInterId)
                            };
                // The rows are read before the transaction opens, so the attachment ids and
                // storage flags are captured before anything is deleted.
                List<dynamic> datas = new List<dynamic>();

                using (var reader = DBUtils.ExecuteReader(ctx, querySql, pars))
                {
                    while (reader.Read())
                    {
                        datas.Add(new
                        {
                            Id = reader.GetValue<int>("FID"),
                            Storage = reader.GetValue<string>("FFILESTORAGE"),
                            FileId = reader.GetValue<string>("FFILEID")
                        });
                    }
                }

                // DeleteService with the BOS_Attachment metadata deletes the records as business
                // objects by primary key, rather than by raw SQL like the thumbnail step.
                var ds = new DeleteService();
                var mds = new MetaDataService();
                var attMeta = (FormMetadata)mds.Load(ctx, "BOS_Attachment");

                // RequiresNew gives the deletes a transaction of their own, independent of any
                // ambient one. Without Complete the thumbnail and attachment deletes are rolled
                // back together.
                using (var tran = new KDTransactionScope(System.Transactions.TransactionScopeOption.RequiresNew))
                {
                    // Thumbnails must go first, because this subquery finds them through the
                    // T_BAS_Attachment rows that the next step deletes. If the order were
                    // reversed, no thumbnail would match.
                    var delSql = "DELETE T_BAS_Thumbnail WHERE FThumbnailId in (SELECT FThumbnailId FROM T_BAS_Attachment WHERE FBILLTYPE=@FBILLTYPE AND FINTERID=@FINTERID)";
                    DBUtils.Execute(ctx, delSql, pars);

                    // 删除T_BAS_Attachment表中单据附件
                    ds.Delete(ctx, datas.Select(a => a.Id).ToArray(), attMeta.BusinessInfo.GetDynamicObjectType());

                    // 不在DB中服务的附件，去删除对应附件
                    serverFileIds = datas.Where(a => a.Storage != "0").Select(a => (string)a.FileId).ToList();
                    // serverFileIds is set before Complete. Example: rows (1,"0",null) and
                    // (2,"1","abc") give the list ["abc"], since only storage values other than
                    // "0" are kept.
                    tran.Complete();
                }

                return new DeleteResult { Success = true };
            }
            catch (Exception e)
            {
                LoggerWithContext.Error(ctx, "BOS", "清空单据附件列表时发生错误", e);
                serverFileIds = new List<string>();
                return new DeleteResult { Success = false, Message = e.Message };
            }
        }

        /// <summary>
        /// 检测附件是否可下载: True可以 False不允许
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public bool CheckAttachmentIsCanDownload(Context ctx, string fileId)
        {
            // The inner join means only attachments that also have a file server info row are
            // considered.
            string strSql = "SELECT FISALLOWDOWNLOAD FROM T_BAS_ATTACHMENT A INNER JOIN T_BAS_FILESERVERFILEINFO B ON A.FFILEID = B.FFILEID WHERE A.FFILEID = @FileId";
            // When no row matches, ExecuteScalar returns the default "0", so the method returns
            // true both for a stored "0" and for an id that is not found.
            string result = DBUtils.ExecuteScalar<string>(ctx, strSql, "0", new SqlParam("@FileId", KDDbType.String, fileId));
            return result == "0";
        }

        /// <summary>
        /// 获取下载URL
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="type"></param>
        /// <param name="downloadId">由type决定, 如type=FilePath, 则downloadId是带路径的文件名, 如type=FileId则downloadId为服务器返回的唯一文件ID</param>
        /// <param name="otherInfo"></param>
        /// <returns></returns>
        public string GetDownloadUrl(Context ctx, DownloadIdType type, string downloadId, Dictionary<string, object> otherInfo = null)
        {
            //文件访问时存Cache，有固定的过期时间，和固定最大的访问次数（防止盗链被反复访问）
            ISystemParameterService sService = ServiceFactory.GetService<ISystemParameterService>(ctx);
            // The finally block closes the parameter service on every path, including when the
            // cache proxy call throws.
            try
            {
                // These defaults for expiry and maximum request count apply unless the platform
                // config switches on OnlyOnceFileURL and supplies its own values.
                int ExpTime = 180;
                int MaxTimes = 5;
                var paraobj = sService.Load(ctx, 0, 0, "BOS_PlatformConfig") as DynamicObject;
                if (paraobj != null)
                {
                    var isOpen = paraobj["OnlyOnceFileURL"];
                    // FileUrlExpiration and FileUrlMaxRequestTimes are read only when this switch
                    // is true. Each null value leaves its default in place.
                    if (Convert.ToBoolean(isOpen))
                    {
                        var ExpTimeo = paraobj["FileUrlExpiration"];
                        var MaxTimeso = paraobj["FileUrlMaxRequestTimes"];
                        if (ExpTimeo != null)
                        {
                            ExpTime = Convert.ToInt32(ExpTimeo);
                        }

                        if (MaxTimeso != null)
                        {
                            MaxTimes = Convert.ToInt32(MaxTimeso);
                        }
                    }
                }

                // A caller-supplied dictionary is used as is, not copied, so the type, id, token
                // and sid keys are written into the caller's instance. PreviewFile passes a fresh
                // copy for this reason.
                var downloadArgs = otherInfo ?? new Dictionary<string, object>();
                downloadArgs["type"] = type;
                downloadArgs["id"] = downloadId;
                downloadArgs["token"] = ctx.UserToken;
                // The session id is bound into the token data only when URL verification is
                // configured and the client is not the Windows client.
                if (KDConfiguration.Current.IsVerifyDownloadUrl && ctx.ClientType != ClientType.Windows)
                {
                    downloadArgs["sid"] = ctx.SessionId;
                }

                var ignoreSameSession = true;

                // A caller's ExpTime can only lengthen the expiry. With a configured 180, a caller
                // value of 60 still gives 180 and 600 gives 600. The key is removed so it is not
                // stored in the token data.
                if (downloadArgs.ContainsKey("ExpTime"))
                {
                    ExpTime = Math.Max(ExpTime, (int)downloadArgs["ExpTime"]);
                    downloadArgs.Remove("ExpTime");
                }
                if (downloadArgs.ContainsKey("MaxTimesUsed"))
                {
                    var maxTime = (int)downloadArgs["MaxTimesUsed"];
                    // -1 is passed through unchanged. Any other value is raised to at least the
                    // configured count, so with a default of 5, a value of 2 gives 5.
                    MaxTimes = maxTime == -1 ? -1 : Math.Max(MaxTimes, maxTime);
                    downloadArgs.Remove("MaxTimesUsed");
                }
                if (downloadArgs.ContainsKey("IgnoreSameSession"))
                {
                    // The cast assumes a bool value. The key is then removed like the other
                    // control keys, leaving only token data in the dictionary.
                    ignoreSameSession = (bool)downloadArgs["IgnoreSameSession"];
                    downloadArgs.Remove("IgnoreSameSession");
                }

                var proxy = new Kingdee.BOS.MC.ServiceFacade.KDServiceClient.FileServerCacheServiceProxy();
                proxy.HostURL = KDConfiguration.Current.ManagementSiteUrl;
                // The management site stores the arguments with their expiry and request limit and
                // returns a key. The URL built below is relative, so callers that need an absolute
                // address prepend a site URL, as PreviewFile does.
                var key = proxy.SetFileTokenData(downloadArgs, ExpTime, MaxTimes, ignoreSameSession);
                string url = "FileUpLoadServices/DownloadHandler?id=" + key;
                return url;
            }
            finally
            {
                ServiceFactory.CloseService(sService);
            }
        }

        /// <summary>
        /// 附件是否图片类型
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="extName"></param>
        /// <returns></returns>
        public bool IsPicAttachment(Context ctx, string extName)
        {
            string[] ids;
            // The Silverlight and Windows clients share one configured list, and every other
            // client type uses the H5 list.
            if (ctx.ClientType == ClientType.Silverlight || ctx.ClientType == ClientType.Windows)
            {
                ids = KDConfiguration.Current.AllowOnLineViewImgTypeListForSL.Split('|');
            }
            else
            {
                ids = KDConfiguration.Current.AllowOnLineViewImgTypeListForH5.Split('|');
            }

            // Matching ignores case but is otherwise exact, so the form of the extension must
            // match the list entries. For example, ".PNG" matches ".png" but not "png".
            return ids.Contains(extName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 预览附件(图片、文档)
        /// </summary>
        /// <param name="args"></param>
        /// <param name="fileInfo"></param>
        public void PreviewFile(FilePreviewArgs args, List<FilePreviewInfo> fileInfo)
        {
            try
            {
                // The platform parameters are loaded once and cached on args, so later
                // GetBosPlatformParameter calls and the preview form both read the same object.
                if (args.BosPlatformParameter == null)
                {
                    var sService = ServiceFactory.GetSystemParameterService(args.View.Context);
                    try
                    {
                        args.BosPlatformParameter = sService.Load(args.View.Context, 0, 0, "BOS_PlatformConfig") as DynamicObject;
                    }
                    finally
                    {
                        ServiceFactory.CloseService(sService);
                    }
                }

                // 检查是否启用本地文件预览服务
                if (args.ForceLocalService || args.GetBosPlatformParameter("IsEnableLocalResOpen", false))
                {
                    var supportPic = false;
                    if (args.ForceLocalService || args.GetBosPlatformParameter("SupportPicture", false))
                    {
                        supportPic = true;
                    }

                    // CurrentFileIndex is not range-checked here. A bad index throws and is
                    // reported by the catch block.
                    var currentFileInfo = fileInfo[args.CurrentFileIndex];
                    if (currentFileInfo.Id.IsNullOrEmptyOrWhiteSpace())
                    {
                        args.View.ShowMessage(ResManager.LoadKDString("附件预览失败，所选数据包为空。", "00215181000005665", SubSystemType.BOS), MessageBoxType.Advise);
                        LoggerWithContext.Error(args.View.Context, "BOS", $"附件预览失败。【args】{JsonUtil.Serialize(args, true)}【currentFileInfo】{JsonUtil.Serialize(currentFileInfo, true)}");
                        // 直接返回
                        return;
                    }

                    var canDownload = false;
                    // 特殊参数传递
                    var otherInfo = currentFileInfo.OtherInfo == null ? new Dictionary<string, object>() : new Dictionary<string, object>((Dictionary<string, object>)currentFileInfo.OtherInfo);
                    otherInfo["pv"] = 1;
                    otherInfo["pvl"] = 1;
                    // The form, bill number, status and field key travel in the token data as a
                    // JSON string, with null values left out.
                    otherInfo["detailedInfo"] = JsonUtil.SerializeWithOutNull(new Dictionary<string, string>()
                    {
                        { "formName", args.FormId},
                        { "billNo", args.BillNo},
                        { "status", args.OperationStatus.ToString()},
                        { "fieldKey", args.FieldKey}
                    }, false);
                    var downloadUrl = string.Empty;
                    var fileName = string.Empty;
                    var fileExt = string.Empty;
                    var fileId = string.Empty;
                    switch (currentFileInfo.Type)
                    {
                        case FilePreviewType.FilePath:
                            // The path is checked on the application server, where the download
                            // handler will read it. A missing file ends the preview with a
                            // message.
                            if (!File.Exists(currentFileInfo.Id))
                            {
                                args.View.ShowMessage(ResManager.LoadKDString("附件预览失败，文件不存在。", "0025466000008746", SubSystemType.BOS), MessageBoxType.Advise);
                                LoggerWithContext.Error(args.View.Context, "BOS", $"附件预览失败。【args】{JsonUtil.Serialize(args, true)}【currentFileInfo】{JsonUtil.Serialize(currentFileInfo, true)}");
                                // 直接返回
                                return;
                            }

                            fileName = string.IsNullOrEmpty(currentFileInfo.FileName) ? Path.GetFileName(currentFileInfo.Id) : currentFileInfo.FileName;
                            fileExt = Path.GetExtension(fileName);
                            // Physical files have no stored id, so a unique id is generated. The N
                            // format gives 32 hex digits with no hyphens.
                            fileId = $"PhysicalPath_{Guid.NewGuid():N}";
                            downloadUrl = GetDownloadUrl(args.View.Context, DownloadIdType.FilePath, currentFileInfo.Id, otherInfo);
                            break;
                        case FilePreviewType.FileId:
                            if (string.IsNullOrEmpty(currentFileInfo.FileName))
                            {
                                long attachmentId;
                                // A non-numeric id leaves attachmentId at 0, so the filter looks
                                // for FID = 0, and that normally leads to the empty data message
                                // below.
                                long.TryParse(currentFileInfo.Id, out attachmentId);
                                var filter = OQLFilter.CreateHeadEntityFilter($"FID = {attachmentId}");
                                var selectItems = new List<SelectorItemInfo>()
                                        {
                                            new SelectorItemInfo("FATTACHMENTNAME"),
                                            new SelectorItemInfo("FEXTNAME"),
                                            new SelectorItemInfo("FISALLOWDOWNLOAD")
                                        };
                                var viewService = ServiceFactory.GetViewService(args.View.Context);
                                try
                                {
                                    var attDrow = viewService.Load(args.View.Context, "BOS_Attachment", selectItems, filter).FirstOrDefault();
                                    if (attDrow == null)
                                    {
                                        args.View.ShowMessage(ResManager.LoadKDString("附件预览失败，所选数据包为空。", "00215181000005665", SubSystemType.BOS), MessageBoxType.Advise);
                                        LoggerWithContext.Error(args.View.Context, "BOS", $"附件预览失败。【args】{JsonUtil.Serialize(args, true)}【currentFileInfo】{JsonUtil.Serialize(currentFileInfo, true)}");
                                        // 直接返回
                                        return;
                                    }
                                    // The name, extension and download flag come from the
                                    // attachment record. The extension is taken from FEXTNAME
                                    // here, not from the file name.
                                    fileName = ObjectUtils.GetString(attDrow["AttachmentName"]);
                                    fileExt = ObjectUtils.GetString(attDrow["ExtName"]);
                                    canDownload = Convert.ToBoolean(attDrow["IsAllowDownLoad"]);
                                }
                                finally
                                {
                                    ServiceFactory.CloseService(viewService);
                                }
                            }
                            else
                            {
                                fileName = currentFileInfo.FileName;
                                // 从文件名获取附件扩展名，规避扩展名错误情况（文件名后缀与附件扩展名不一致）
                                fileExt = Path.GetExtension(fileName);
                            }
                            fileId = currentFileInfo.Id;
                            downloadUrl = GetDownloadUrl(args.View.Context, DownloadIdType.FileId, currentFileInfo.Id, otherInfo);
                            break;
                        case FilePreviewType.Sql:
                            if (string.IsNullOrEmpty(currentFileInfo.FileName))
                            {
                                // Only the file server info table is consulted for the name. A
                                // blank result is treated like a missing record.
                                var strSql = $"SELECT FFILENAME FROM T_BAS_FileServerFileInfo WHERE FFILEID = @FileId";
                                fileName = DBUtils.ExecuteScalar<string>(args.View.Context, strSql, string.Empty, new SqlParam("@FileId", KDDbType.String, (string)currentFileInfo.Id));
                                if (string.IsNullOrWhiteSpace(fileName))
                                {
                                    args.View.ShowMessage(ResManager.LoadKDString("附件预览失败，所选数据包为空。", "00215181000005665", SubSystemType.BOS), MessageBoxType.Advise);
                                    LoggerWithContext.Error(args.View.Context, "BOS", $"附件预览失败。【args】{JsonUtil.Serialize(args, true)}【currentFileInfo】{JsonUtil.Serialize(currentFileInfo, true)}");
                                    // 直接返回
                                    return;
                                }
                            }
                            else
                            {
                                fileName = currentFileInfo.FileName;
                            }
                            fileExt = Path.GetExtension(fileName);
                            fileId = currentFileInfo.Id;
                            downloadUrl = GetDownloadUrl(args.View.Context, DownloadIdType.Sql, currentFileInfo.Id, otherInfo);
                            break;
                        case FilePreviewType.Base64:
                            // For Base64 the Id holds the file content itself, not a reference, so
                            // a generated id names it.
                            fileId = $"ImageBytes_{Guid.NewGuid():N}";
                            if (!string.IsNullOrEmpty(currentFileInfo.FileName))
                            {
                                fileName = currentFileInfo.FileName;
                                fileExt = Path.GetExtension(fileName);
                            }
                            else
                            {
                                // With no caller name the content is assumed to be a PNG, giving a
                                // name such as ImageBytes_<32 hex>.png.
                                fileExt = ".png";
                                fileName = fileId + fileExt;
                            }

                            // Path.GetFileName strips any directory parts from the supplied name,
                            // so the bytes are always written inside the temp file folder.
                            var filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, Path.GetFileName(fileName));
                            File.WriteAllBytes(filePath, currentFileInfo.Id.Base64ToBytes());

                            downloadUrl = GetDownloadUrl(args.View.Context, DownloadIdType.FilePath, filePath, otherInfo);

                            break;
                        default:
                            // An unknown preview type throws, and the catch block shows and logs
                            // it.
                            throw new KDException("BOS", $"PreviewFile: {currentFileInfo.Type} error.");
                    }
                    // The local service handles everything when SupportPicture is on. Otherwise
                    // only non-image files go to it, and images fall through to the online preview
                    // form.
                    if (supportPic || !IsPicAttachment(args.View.Context, fileExt))
                    {
                        // An empty BrowserType passes. A non-empty one that lacks "win" anywhere
                        // in it stops the preview with a message.
                        if (!args.View.Context.ClientInfo.BrowserType.IsNullOrEmptyOrWhiteSpace() &&
                            args.View.Context.ClientInfo.BrowserType.IndexOf("win", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            args.View.ShowMessage(ResManager.LoadKDString("此操作系统不支持本地文件服务预览。", "002011030036656", SubSystemType.BOS), MessageBoxType.Advise);
                            return;
                        }


                        // The download permission check runs only when the configuration enables
                        // it and the DontVerifyDownload platform parameter is not set.
                        if (KDConfiguration.Current.IsVerifyDownloadPermissions && !args.GetBosPlatformParameter("DontVerifyDownload", false))
                        {
                            //使用前端传进来的参数
                            if ((args.CanDownload != null && !args.CanDownload.Value)
                                        || canDownload)
                            {
                                args.View.ShowMessage(ResManager.LoadKDString("当前附件禁止下载，无法进行本地服务预览。", "002011000005638", SubSystemType.BOS), MessageBoxType.Advise);
                                return;
                            }
                        }


                        var jobj = new JSONObject();
                        jobj["action"] = "OpenRes";
                        // The client needs an absolute address, so the relative handler URL is
                        // prefixed with the outer-net site URL taken from the current HTTP
                        // request, which therefore must exist on this thread.
                        jobj["filepath"] = GetAppSiteOuterNetUrl(args.View.Context, HttpContext.Current.Request) + downloadUrl;
                        jobj["fileid"] = fileId;
                        // The file name is URL-encoded for the client, while the id and page id
                        // are sent as they are.
                        jobj["targetfilename"] = HttpUtility.UrlEncode(fileName);
                        jobj["pageid"] = args.View.PageId;
                        args.View.AddAction("OpenClientLocalResource", jobj);
                        args.View.SendDynamicFormAction(args.View);
                        // The service instance is cached under this page id in the area cache, so
                        // the client's OpenClientLocalResourceCall callback can find it again.
                        args.View.ShowMessage(ResManager.LoadKDString("附件正在加载中..", "002011000004903", SubSystemType.BOS), MessageBoxType.Advise);
                        // 提供回调
                        CacheUtil.SetCache(args.View.Context.GetAreaCacheKey(), "OpenClientLocalResourceCall",
                                            args.View.PageId, this);
                        // 在线查看用户行为日志
                        WriteOnlineViewUserBehaviorLog(args.View.Context, args.View, "LocalViewService");

                        return;
                    }
                }

                // 默认预览参数
                var showParam = new DynamicFormShowParameter()
                {
                    FormId = "BOS_FilePreview",
                    ParentPageId = args.View.PageId
                };
                // The 10000 by 10000 size is used for the full-screen option. Otherwise the form
                // keeps its default size.
                if (args.GetBosPlatformParameter("IsFullScreenOnlinePreview", false))
                {
                    showParam.Width = 10000;
                    showParam.Height = 10000;
                }
                // The preview form gets the same args, with its loaded platform parameters, and
                // the full file list, so it can move between files itself.
                showParam.CustomComplexParams.Add("args", args);
                showParam.CustomComplexParams.Add("fileInfo", fileInfo);
                args.View.ShowForm(showParam);
            }
            catch (Exception e)
            {
                // A StackTraceLevel of 100 shows the stack trace to the user. Any other level
                // shows only the message.
                args.View.ShowErrMessage(KDConfiguration.Current.StackTraceLevel == 100 ? e.StackTrace : e.Message, e.Message);

                List<FilePreviewInfo> simpleFileInfo = null;
                if (fileInfo != null)
                {
                    // Each Id is cut to TransferSelectCount characters plus "..." before logging,
                    // which keeps entries bounded when an Id holds Base64 content.
                    simpleFileInfo = fileInfo.Select(f => new FilePreviewInfo(f.Type, StringUtils.SubStr(f.Id, 0, TransferSelectCount, "..."))).ToList();
                }

                LoggerWithContext.Error(args.View.Context, "BOS", $"附件预览失败。【args】{JsonUtil.Serialize(args, true)}【fileInfo】{JsonUtil.Serialize(simpleFileInfo, true)}", e);
            }
        }

        // 记录文件预览用户行为日志
        private void WriteOnlineViewUserBehaviorLog(Context ctx, IDynamicFormView view, string operateType)
        {
            // The work is queued on MainWorker so the preview response does not wait for the
            // version lookup or the log write. Failures surface only through the callback below.
            MainWorker.QuequeTask(ctx, () =>
            {
                var productVersion = string.Empty;
                var dataCenterService = ServiceFactory.GetDataCenterService(ctx);
                try
                {
                    productVersion = dataCenterService.GetProductVersion(ctx);
                }
                finally
                {
                    ServiceFactory.CloseService(dataCenterService);
                }

                var logService = ServiceFactory.GetService<IOSLogService>(ctx);
                try
                {
                    // Nothing is written unless the inner log type is switched on for behavior id
                    // 139. The product version is still fetched before this check.
                    if (logService.IsOpen(ctx, OSSEnum.LogType.InnerLog, 139))
                    {
                        // TimeSpan.ToString prints a leading "-" only for negative offsets, so
                        // positive ones get a "+" added. For example, 08:00:00 becomes
                        // "+08:00:00", and -05:00:00 is kept as is.
                        var utcOffset = ctx.CurrentUserTimeZone.UtcOffset.ToString();
                        var inloadLog = new BusinessEntity.OSS.LogModel.UserBehaviorLog(139, ctx.KDPassportId, string.Empty,
                           string.Empty, string.Empty, 0L, view.PageId)
                        {
                            ErpUserName = ctx.UserName,
                            GSessionId = ctx.Gsid,
                            GDCID = ctx.GDCID,
                            DBID = ctx.DBId,
                            DBName = ctx.DataCenterName,
                            TimeZone = utcOffset.StartsWith("-") ? utcOffset : "+" + utcOffset,
                            ProductVersion = productVersion,
                            OperateType = operateType,
                            PrePageId = view.PageId,
                        };
                        // 写日志
                        logService.Put(ctx, inloadLog);
                    }
                }
                finally
                {
                    ServiceFactory.CloseService(logService);
                }
            }, ar =>
            {
                // Only failures that carry an exception are logged. A successful task, or a
                // failure with no exception, is ignored.
                if (!ar.Success && ar.Exception != null)
                    LoggerWithContext.Error(ctx, "BAS", "Error Message for Online View Queque Task", ar.Exception);
            });
        }
    }
}
