/*
 * Reads and writes attachment records and storage settings for the file server and pluggable cloud
 * storage services. File metadata comes from T_BAS_FileServerFileInfo, left-joined to
 * T_BAS_FileserverDirInfo, and each row becomes a KDFile through GetFileInfo. The storage-plugin
 * rows (BOS_CloudStoragePluginBill) and the file server address rows (BOS_FileServerAdr) are kept
 * consistent inside transaction scopes. The plugin row with the fixed ID "-111111" is the switch
 * that turns the file server on or off. Every method that changes configuration ends by calling
 * UpdateFileServerConfigVersion so the management site records a new "StorageService" config
 * version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ProductModel;
using Kingdee.BOS.ProductModel.ProductModelOperate;
using Kingdee.BOS.Util;
using ThreadPool = System.Threading.ThreadPool;

namespace Kingdee.BOS.FileServer.App.Core
{
    public partial class FileServerService : IFileServerService
    {
        private const int TransferSelectCount = 1000;

        /// <summary>
        /// 通过文件ID得到文件对象
        /// </summary>
        public KDFile FindById(Context ctx, string fid)
        {
            // The inner select narrows the file table to the single ID first; the left join keeps
            // the file even when it has no matching directory row, leaving FDirPath and FTenantDir
            // null.
            string sql = @"SELECT F.*, D.FDirPath, D.FTenantDir FROM (SELECT * FROM T_BAS_FileServerFileInfo WHERE FFileID=@FFileID) F 
                                LEFT JOIN T_BAS_FileserverDirInfo D
                                ON F.FFileServerDirID = D.FFileServerDirID";
            KDFile f = null;
            SqlParam param = new SqlParam("@FFileID", KDDbType.AnsiString, fid);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, param, CommandType.Text))
            {
                if (dataReader.Read())
                {
                    // Only the first row is read; an ID with no row leaves f null, and the method
                    // returns null.
                    f = GetFileInfo(dataReader);
                }
            }

            if (f != null)
            {
                // The database ID comes from the calling context, not from the row, so the
                // returned file is tied to the database it was read from.
                f.dbid = ctx.DBId;
            }

            return f;
        }

        /// <summary>
        /// 批量取附件信息
        /// </summary>
        public List<KDFile> FindByIds(Context ctx, List<string> fids)
        {
            List<KDFile> ret = new List<KDFile>();

            // A null context, a null list or an empty list yields an empty list, not null, without
            // touching the database.
            if (ctx == null || fids == null || fids.Count < 1)
            {
                return ret;
            }

            //去重
            string[] lstFids = fids.Distinct().ToArray();
            // The distinct IDs are passed as one table-typed parameter and joined as TEMP with
            // column FID, so one query serves any number of IDs. For example, input {"a","b","a"}
            // sends two values.
            string unionSelect = StringUtils.GetSqlWithCardinality(lstFids.Length, "@FFILEID", 2, true);
            SqlParam param = new SqlParam("@FFILEID", KDDbType.udt_varchartable, lstFids);
            string sql = $@"SELECT F.*, D.FDirPath, D.FTenantDir 
                        FROM T_BAS_FileServerFileInfo F INNER JOIN {unionSelect} TEMP ON F.FFILEID = TEMP.FID 
                        LEFT JOIN T_BAS_FileserverDirInfo D
                        ON F.FFileServerDirID = D.FFileServerDirID";
            // Results follow database order, not input order, and IDs with no file row are
            // silently absent, so the result can be shorter than the distinct input.
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, param, CommandType.Text))
            {
                while (reader.Read())
                {
                    KDFile kDFile = GetFileInfo(reader);
                    if (kDFile != null)
                    {
                        kDFile.dbid = ctx.DBId;
                    }

                    ret.Add(kDFile);
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取一个文件信息
        /// </summary>
        public KDFile GetKDFileById(Context ctx, string fid)
        {
            // Same lookup as FindById, including the null result for an unknown ID.
            return FindById(ctx, fid);
        }


        #region 辅助方法

        /// <summary>
        /// Maps the current reader row to a KDFile; null columns fall back to the defaults given,
        /// "0" for numbers and empty for text. A null FCreateDate reaches DateTime.Parse as an
        /// empty string and throws FormatException, so rows are expected to carry a creation date.
        /// </summary>
        private KDFile GetFileInfo(IDataReader reader)
        {
            string fDirPath = GetDataReaderValue(reader, "FDirPath", string.Empty);
            string fileName = GetDataReaderValue(reader, "FFileName", string.Empty);
            // IsCompleted is true for any stored value other than "0", and false when the column
            // is null. The suffix comes from the file name, so "report.pdf" gives ".pdf". Both
            // swfDirPath and ThumbNailPath join the directory path with the trimmed tenant folder,
            // so "D:\files" and " t1 " give "D:\files\t1".
            return new KDFile
            {
                ID = GetDataReaderValue(reader, "FFileID", string.Empty),
                FileServerDirId = GetDataReaderValue(reader, "FFileServerDirID", string.Empty),
                Name = fileName,
                Location = GetDataReaderValue(reader, "FLocationPath", string.Empty),
                RelativePath = GetDataReaderValue(reader, "FRelativePath", string.Empty),
                CreateTime = DateTime.Parse(GetDataReaderValue(reader, "FCreateDate", string.Empty)),
                UserId = int.Parse(GetDataReaderValue(reader, "FCreatorId", "0")),
                FileSize = long.Parse(GetDataReaderValue(reader, "FFileSize", "0")),
                IsCompleted = GetDataReaderValue(reader, "FIsCompleted", "0") != "0",
                swflocation = GetDataReaderValue(reader, "FSWFLOCATIONPATH", string.Empty),
                SwfCount = int.Parse(GetDataReaderValue(reader, "FSwfCount", "0")),
                PreviewFilePath = GetDataReaderValue(reader, "FPreviewFilePath", string.Empty),
                PictureFilePath = GetDataReaderValue(reader, "FPictureFilePath", string.Empty),
                FileStorage = int.Parse(GetDataReaderValue(reader, "FFILESTORAGE", "0")),
                FileServerId = int.Parse(GetDataReaderValue(reader, "FFileServerId", "0")),
                ThumbnailId = GetDataReaderValue(reader, "FThumbnailId", string.Empty),
                suffix = Path.GetExtension(fileName),
                swfDirPath = Path.Combine(fDirPath, GetDataReaderValue(reader, "FTenantDir", string.Empty).Trim()),
                ThumbNailPath = Path.Combine(fDirPath, GetDataReaderValue(reader, "FTenantDir", string.Empty).Trim())
            };
        }

        /// <summary>
        /// Reads a column by name and returns its string form. Both null and DBNull give the
        /// caller's default, so callers never see DBNull.
        /// </summary>
        private string GetDataReaderValue(IDataReader dataReader, string key, string defaultValue)
        {
            object value = dataReader[key];
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns the column as a byte array, or the default when it is null or DBNull; a
        /// non-binary column value makes the cast throw.
        /// </summary>
        private byte[] GetBytes(IDataReader dataReader, string key, byte[] defaultValue)
        {
            object value = dataReader[key];
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            return (byte[])value;
        }

        #endregion

        /// <returns> 文件保存是否成功 </returns>
        public bool SaveCloudFile(Context ctx, KDFile file)
        {
            // 入库时FFileServerDirId统一处理为0
            string sql = @"INSERT INTO T_BAS_FileServerFileInfo(FFileID, FFileServerDirId, FFileName, FLocationPath, FRelativePath, FFileSize, FCreatorId,FCreateDate,FIsCompleted,FFileStorage,FSwfLocationPath,FSwfCount,FPreviewFilePath) 
            values(@FFileID, @FFileServerDirId, @FFileName, @FLocationPath, @FRelativePath, @FFileSize, @FCreatorId,NOW(),@FIsCompleted,@FFileStorage,@FSwfLocationPath,@FSwfCount,@FPreviewFilePath) ";
            // The creator comes from ctx.UserId, not from file.UserId, and the creation date is
            // set by the database through NOW().
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FFileID", KDDbType.AnsiString, file.ID));
            ps.Add(new SqlParam("@FFileServerDirId", KDDbType.Int64, 0));
            ps.Add(new SqlParam("@FFileName", KDDbType.String, file.Name));
            ps.Add(new SqlParam("@FLocationPath", KDDbType.String, file.Location));
            ps.Add(new SqlParam("@FRelativePath", KDDbType.String, file.RelativePath));
            ps.Add(new SqlParam("@FFileSize", KDDbType.Int64, file.FileSize));
            ps.Add(new SqlParam("@FCreatorId", KDDbType.Int64, ctx.UserId));
            ps.Add(new SqlParam("@FIsCompleted", KDDbType.AnsiString, file.IsCompleted ? "1" : "0"));
            ps.Add(new SqlParam("@FFileStorage", KDDbType.Int64, file.FileStorage));
            ps.Add(new SqlParam("@FSwfLocationPath", KDDbType.String, file.swflocation));
            ps.Add(new SqlParam("@FSwfCount", KDDbType.Int64, file.SwfCount));
            ps.Add(new SqlParam("@FPreviewFilePath", KDDbType.String, file.PreviewFilePath));

            DBUtils.Execute(ctx, sql, ps);
            // True is returned whenever Execute does not throw; the row count is not checked.
            return true;
        }

        /// <summary>
        /// Reports whether file storage is active. The first select returns FUsed for any enabled
        /// plugin row other than the fixed file server row. The second returns the count of server
        /// rows with FENABLE=0, as one character.
        /// </summary>
        public bool UsedFileServer(Context ctx)
        {
            bool flag = false;

            string sql = @"SELECT FUsed FROM T_Meta_StorageService WHERE FUSED=1 AND FID<>'-111111'
                            UNION 
                            SELECT CONVERT(CHAR(1), Count(1)) AS FUsed FROM T_BAS_FILESERVERINFO WHERE FENABLE=0";
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, CommandType.Text))
            {
                while (dataReader.Read())
                {
                    // Any row that is not "0" sets the flag. For example, no enabled plugins and
                    // two server rows give a single "2" row, so the result is true.
                    if (dataReader["FUsed"].ToString() != "0")
                    {
                        flag = true;
                        break;
                    }
                }
            }

            return flag;
        }

        /// <summary>
        /// 保存文件访问地址
        /// </summary>
        public bool SaveFileAddress(Context ctx, DynamicObject obj)
        {
            // 在修改启用状态时转换配置类型
            using (KDTransactionScope transactionScope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                SaveService saveService = new SaveService();
                ViewService viewService = new ViewService();

                // The switch to the file server happens only when obj is present, its ENABLE is
                // false, and its USED is true; every other input keeps this false.
                bool isToFileServer = false;
                // 修改了启用状态，且启用的状态为false
                if (obj != null && obj["ENABLE"].ToString().ToUpper().Equals("FALSE"))
                {
                    // 判断修改后的使用状态值，作为付能类型的切换条件
                    isToFileServer = obj["USED"].ToString().ToUpper().Equals("TRUE");
                }

                // 优先处理云存储配置信息
                DynamicObject[] objs = viewService.Load(ctx, "BOS_CloudStoragePluginBill", null, null);
                // Plugin rows are handled before the address rows, and all of it sits in one
                // transaction scope so the storage switch and the address changes are saved
                // together.
                if (objs != null && objs.Any())
                {
                    // 因为只能保存一个为启用状态的云存储配置，故启用文件服务器的情况下，将可能已启用的云存储配置的启用状态修改为false
                    if (isToFileServer)
                    {
                        // Every plugin row is turned off first, the fixed file server row
                        // included; the fixed row is switched back on just below, leaving it as
                        // the only enabled plugin.
                        for (int i = 0; i < objs.Count(); i++)
                        {
                            objs[i]["USED"] = false;
                        }
                        saveService.Save(ctx, objs);
                    }

                    // id是-111111，表示是文件服务器的配置固定id
                    DynamicObject fileServerSert = objs.FirstOrDefault(p => p["ID"].ToString().Equals("-111111"));
                    if (fileServerSert != null)
                    {
                        // This object is the same instance held in objs. It is set to
                        // isToFileServer even when that is false, so saving an address that is not
                        // a switch turns file server storage off.
                        fileServerSert["Used"] = isToFileServer;
                        saveService.Save(ctx, new DynamicObject[] {fileServerSert});
                    }
                    else
                    {
                        // Rows exist but none carries the fixed ID, so the fixed row is created
                        // with the computed state.
                        SaveNewFileServerStorageConfig(ctx, isToFileServer);
                    }
                }
                else
                {
                    SaveNewFileServerStorageConfig(ctx, isToFileServer);
                }

                // 如果付能类型的选项值是文件服务器，修改其他文件服务器配置的启用（used）为false
                if (isToFileServer)
                {
                    // Loads the other enabled address rows and marks them unused, leaving the row
                    // with obj's ID unchanged. The helper only edits them in memory, so they are
                    // saved here.
                    DynamicObject[] setFileServerAdrs = SetFileServerAddressUsed(ctx, false, obj);
                    if (setFileServerAdrs.Any())
                    {
                        saveService.Save(ctx, setFileServerAdrs);
                    }
                }

                // The edited address is saved last, after the other addresses were turned off.
                saveService.Save(ctx, new DynamicObject[] {obj});

                // Runs before Complete, so the version bump is part of the same scope.
                UpdateFileServerConfigVersion(ctx);
                transactionScope.Complete();
                return true;
            }
        }

        /// <summary>
        /// 获取当前使用的存储服务类名
        /// </summary>
        public string GetUsedStorageServiceClassName(Context ctx)
        {
            // Returns the class name of the first enabled plugin row, trimmed, or an empty string
            // when none is enabled. If several rows are enabled, the database's first row wins.
            string result = string.Empty;

            string sql = @"SELECT FClassName FROM T_Meta_StorageService WHERE FUSED=1";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, CommandType.Text))
            {
                if (reader.Read())
                {
                    result = ObjectUtils.Object2String(reader["FClassName"]).Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// 删除文件服务器地址
        /// </summary>
        public bool DeleteFileServerAddress(Context ctx, string[] pkIds)
        {
            // 删除文件服务器地址
            using (KDTransactionScope transactionScope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                DeleteService deleteService = new DeleteService();
                // The empty string is passed as the last argument of Delete; it runs inside the
                // scope so the follow-up state change commits with the delete.
                deleteService.Delete(ctx, "BOS_FileServerAdr", pkIds, null, "");

                // 删除后查询仍在使用的文件服务器地址
                ViewService viewService = new ViewService();
                // Addresses still marked in use decide whether the file server stays enabled after
                // the delete.
                string usedFilter = string.Format("FUSED={0}", 1);
                OQLFilter filter = OQLFilter.CreateHeadEntityFilter(usedFilter);
                DynamicObject[] objs = viewService.Load(ctx, "BOS_FileServerAdr", null, filter);

                // 如果已没有使用中的文件服务器配置，将文件服务器的存储配置设为未启用
                if (objs == null || objs.Count() == 0)
                {
                    // The fixed ID is passed unquoted into the filter, which becomes FID=-111111.
                    SetStorageServiceConfigUsed(ctx, false, "-111111");
                }

                UpdateFileServerConfigVersion(ctx);

                transactionScope.Complete();
                return true;
            }
        }

        /// <summary>
        /// 读取文件服务器地址配置
        /// </summary>
        public DynamicObject[] LoadFileServerAddress(Context ctx)
        {
            // Returns only addresses stored with FUSED=1, or what Load returns when there are
            // none.
            ViewService viewService = new ViewService();
            string usedFilter = string.Format("FUSED={0}", 1);
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(usedFilter);
            DynamicObject[] adrObjs = viewService.Load(ctx, "BOS_FileServerAdr", null, filter);

            if (adrObjs != null && adrObjs.Count() > 0)
            {
                // adrObjs中每项配置的已启用状态，取决于是否已开启文件服务器
                bool isUsedFileServer = false;
                // Reads just the FUSED field of the fixed file server plugin row to learn whether
                // file server storage is enabled.
                usedFilter = string.Format("FID={0}", "-111111");
                filter = OQLFilter.CreateHeadEntityFilter(usedFilter);

                // 数据库中记录启用状态的属性，固定为USED，不会在各个插件升级后被修改
                var sl = new List<SelectorItemInfo>();
                sl.Add(new SelectorItemInfo("FUSED"));
                DynamicObject objSer = viewService.Load(ctx, "BOS_CloudStoragePluginBill", sl, filter).FirstOrDefault();
                // 若文件服务器的存储配置为启用状态，则文件服务器已开启
                if (objSer != null && objSer["USED"].ToString().ToUpper() == "TRUE")
                {
                    isUsedFileServer = true;
                }

                for (int i = 0; i < adrObjs.Count(); i++)
                {
                    // Each address reports in use only if it is marked used and the file server
                    // plugin is enabled. These edits stay in memory and are not saved.
                    adrObjs[i]["USED"] = adrObjs[i]["USED"].ToString().ToUpper().Equals("TRUE") && isUsedFileServer;
                }
            }

            return adrObjs;
        }

        /// <summary>
        /// 保存存储服务
        /// </summary>
        public bool SaveStorageService(Context ctx, string fid, string className, string configXml, bool used)
        {
            using (KDTransactionScope transactionScope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                SaveService saveService = new SaveService();

                // Enabling a plugin first turns off every enabled plugin row and every enabled
                // address, so afterwards at most the saved plugin is active.
                if (used)
                {
                    // 将原来使用的配置更改为未使用
                    DynamicObject[] objs = this.GetUsedStorageService(ctx, true);
                    if (objs != null && objs.Count() > 0)
                    {
                        this.SetStorageServiceConfigUsed(ctx, objs, false);
                        saveService.Save(ctx, objs);
                    }

                    // 如果存在文件服务器配置的访问地址，将其改为未使用
                    DynamicObject[] setFileServerAdrs = this.SetFileServerAddressUsed(ctx, false, null);

                    // The helper is given no edited object, so every enabled address has been
                    // marked unused here.
                    if (setFileServerAdrs.Count() > 0)
                    {
                        saveService.Save(ctx, setFileServerAdrs);
                    }
                }

                // An empty or null fid creates a new plugin row; otherwise the existing row is
                // updated. A fid that matches no row saves nothing and returns false.
                if (string.IsNullOrEmpty(fid)) // 新增
                {
                    MetaDataService metaService = new MetaDataService();
                    FormMetadata form = (FormMetadata) metaService.Load(ctx, "BOS_CloudStoragePluginBill", true);
                    var boty = form.BusinessInfo.GetDynamicObjectType();
                    var obj = new DynamicObject(boty)
                    {
                        ["CLASSNAME"] = className,
                        ["KERNELXML"] = configXml,
                        ["USED"] = used
                    };
                    saveService.Save(ctx, new DynamicObject[] {obj});
                }
                else
                {
                    ViewService viewService = new ViewService();
                    OQLFilter filter = new OQLFilter();
                    OQLFilterHeadEntityItem headEntityItem = new OQLFilterHeadEntityItem();
                    // Single quotes are doubled before the ID goes into the filter text, so an ID
                    // of a'b becomes FID='a''b'.
                    headEntityItem.FilterString = string.Format(" FID='{0}'", fid.Replace("'", "''"));
                    filter.Add(headEntityItem);
                    DynamicObject obj = viewService.Load(ctx, "BOS_CloudStoragePluginBill", null, filter).FirstOrDefault();
                    if (obj == null)
                    {
                        // Returns before Complete, so the scope is disposed without completing.
                        return false;
                    }

                    // Only the config XML and the used flag change on an existing row; the
                    // className argument is not applied.
                    obj["KERNELXML"] = configXml;
                    obj["USED"] = used;

                    saveService.Save(ctx, new DynamicObject[] {obj});
                }

                // Runs on both the create path and the update path before the scope completes.
                UpdateFileServerConfigVersion(ctx);

                transactionScope.Complete();
                return true;
            }
        }

        /// <summary>
        /// 获取当前的附件存储方式
        /// </summary>
        public int GetFileStorgaeType(Context ctx)
        {
            int storgaeType = 0;
            // Maps the enabled plugin's class name to a storage type number. The default is 0, and
            // 1 is used when only the file server is active.
            string className = GetUsedStorageServiceClassName(ctx);
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(className))
            {
                Dictionary<int, string> pluginDic = GetFileServicePluginDic(ctx);
                foreach (var serviceItem in pluginDic)
                {
                    // Names are compared ignoring case. When several entries match, the last one
                    // in the loop wins.
                    if (StringUtils.EqualsIgnoreCase(serviceItem.Value, className))
                    {
                        // For example, if the enabled class name matches the entry with key 3, the
                        // result is 3, and the file server fallback below is skipped.
                        storgaeType = serviceItem.Key;
                    }
                }
            }

            // 如果获取的值为0，且存在文件服务访问配置的时候
            if (storgaeType == 0 && UsedFileServer(ctx))
            {
                storgaeType = 1;
            }

            return storgaeType;
        }

        public int UpdateFileServerConfigVersion(Context ctx)
        {
            // The proxy is aimed at the management site URL from the current configuration; it
            // returns the proxy's integer result for the "StorageService" key.
            var client = new FileServerCacheServiceProxy();
            client.HostURL = KDConfiguration.Current.ManagementSiteUrl;
            return client.UpdateFileServerConfigVersion(ctx, "StorageService");
        }

        #region 删除文件信息

        public void Delete(Context ctx, string fid)
        {
            // Removes only the metadata row for this ID; nothing in this method touches stored
            // file content, and an unknown ID deletes nothing.
            string sql = string.Format("delete {0} where FFILEID = @FFILEID", "T_BAS_FILESERVERFILEINFO");
            List<SqlParam> sqlParams = new List<SqlParam>();
            SqlParam sqlParam = new SqlParam(@"@FFILEID", KDDbType.AnsiString, fid);
            sqlParams.Add(sqlParam);
            DBUtils.Execute(ctx, sql, sqlParams);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// 没有云存储配置的情况下，新增云存储的录入记录，方便使用
        /// </summary>
        /// <param name="isUsedFileServer">文件服务器配置信息是否被使用</param>
        private void SaveNewFileServerStorageConfig(Context ctx, bool isUsedFileServer)
        {
            SaveService saveService = new SaveService();
            MetaDataService metaService = new MetaDataService();
            FormMetadata form = (FormMetadata) metaService.Load(ctx, "BOS_CloudStoragePluginBill", true);
            var boty = form.BusinessInfo.GetDynamicObjectType();
            // Creates the plugin row with the fixed file server ID and the class name
            // "FileServerClassName", so the row exists for later lookups by that ID.
            DynamicObject cloudStorage = new DynamicObject(boty)
            {
                ["ID"] = "-111111",
                ["USED"] = isUsedFileServer,
                ["CLASSNAME"] = "FileServerClassName"
            };

            saveService.Save(ctx, new DynamicObject[] {cloudStorage});
        }

        /// <summary>
        /// 设置文件服务器配置信息
        /// </summary>
        /// <param name="used">Used字段是否勾选</param>
        /// <param name="obj">已修改的文件服务器配置</param>
        /// <returns>使用中的文件服务器配置，除obj对应的记录外均已设置Used</returns>
        private DynamicObject[] SetFileServerAddressUsed(Context ctx, bool used, DynamicObject obj)
        {
            // Loads every address with FUSED=1 and returns them edited but unsaved; the caller is
            // responsible for saving.
            ViewService viewService = new ViewService();
            string usedFilter = string.Format("FUSED={0}", 1);
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(usedFilter);
            DynamicObject[] objs = viewService.Load(ctx, "BOS_FileServerAdr", null, filter);

            if (objs != null && objs.Count() > 0)
            {
                for (int i = 0; i < objs.Count(); i++)
                {
                    // 刚刚配置过的访问地址服务器的使用状态保留，其余配置的使用状态被设为used
                    if (obj == null || !obj["ID"].Equals(objs[i]["ID"])) // 不为刚刚设置访问地址的服务器属性，可能为null
                    {
                        // Rows are matched by ID equality. A null obj matches nothing, so every
                        // loaded row gets the given state.
                        objs[i]["USED"] = used;
                    }
                }
            }

            return objs;
        }

        /// <summary>
        /// 设置文件服务器信息是否有效
        /// </summary>
        private void SetStorageServiceConfigUsed(Context ctx, bool used, string id)
        {
            ViewService viewService = new ViewService();
            // The id is formatted into the filter without quotes, so it must be a literal that the
            // filter parses as written.
            string usedFilter = string.Format("FID={0}", id);
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(usedFilter);
            DynamicObject[] objs = viewService.Load(ctx, "BOS_CloudStoragePluginBill", null, filter);
            if (objs != null && objs.Count() > 0)
            {
                SaveService saveService = new SaveService();
                for (int i = 0; i < objs.Count(); i++)
                {
                    objs[i]["USED"] = used;
                }

                saveService.Save(ctx, objs);
            }
        }

        /// <summary>
        /// 获取已启用或未使用的存储配置信息
        /// </summary>
        /// <param name="used">是否返回使用中的存储配置</param>
        private DynamicObject[] GetUsedStorageService(Context ctx, bool used)
        {
            ViewService viewService = new ViewService();
            // true selects rows with FUSED=1 and false selects rows with FUSED=0; the rows are
            // returned unsaved as loaded.
            string usedFilter = string.Format("FUSED={0}", used ? 1 : 0);
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(usedFilter);
            DynamicObject[] objs = viewService.Load(ctx, "BOS_CloudStoragePluginBill", null, filter);

            return objs;
        }

        /// <summary>
        /// 设置是否使用某存储
        /// </summary>
        private void SetStorageServiceConfigUsed(Context ctx, DynamicObject[] objs, bool used)
        {
            // A null or empty array does nothing. Otherwise every row gets the flag and all of
            // them are saved in one call.
            if (objs != null && objs.Count() > 0)
            {
                SaveService saveService = new SaveService();
                for (int i = 0; i < objs.Count(); i++)
                {
                    objs[i]["USED"] = used;
                }

                saveService.Save(ctx, objs);
            }
        }

        #endregion
    }
}
