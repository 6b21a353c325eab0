/*
 * Static data access for file server records, keyed by database id. Each call builds a Context
 * from the id through ContextFactory. It then either runs SQL directly against the file info,
 * directory, attachment and storage service tables, or hands the work to one shared
 * FileServerService instance. A per-database cache of the active upload directory is filled lazily
 * by UpdateFileServerInfoCache and read by GetFileServerDirId and GetFileServerDirInfo, so Save
 * needs a configured directory. The storage helpers fit together: GetAwsConfigIdList yields ids
 * that GetAwsFileInfoList takes as input, and UpdateMappingInfo writes KDFile records of the same
 * shape back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using System.Transactions;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.FileServer.Core.Object;

namespace Kingdee.BOS.FileServer.App.Core
{
    public class KDFileService
    {
        private static object _lockobject = new object();

        /// <summary>
        /// Per-database upload directory cache: Item1 is FDIRPATH, Item2 is FFILESERVERDIRID and
        /// Item3 is the trimmed FTENANTDIR. Only UpdateFileServerInfoCache writes entries, and it
        /// also removes the entry when no directory row qualifies.
        /// </summary>
        private static ConcurrentDictionary<string, Tuple<string, int, string>> _dctUploadDirectory = new ConcurrentDictionary<string, Tuple<string, int, string>>();

        /// <summary>
        /// Shared by every static method below that passes work on, across all databases and
        /// callers.
        /// </summary>
        private static readonly FileServerService FileService = new FileServerService();

        /// <summary>
        /// Reads the directory id from the cache and fills the cache first on a miss. If no
        /// directory is configured, the fill throws KDExceptionUploadDirNotSet, so a caller never
        /// gets a fallback id.
        /// </summary>
        public static int GetFileServerDirId(string dbId)
        {
            if (!_dctUploadDirectory.ContainsKey(dbId))
            {
                UpdateFileServerInfoCache(dbId);
            }
            Tuple<string, int, string> tuple = _dctUploadDirectory[dbId];
            return tuple.Item2;
        }

        /// <summary>
        /// Builds a context for dbId and has FileServerService update the record for the given
        /// file.
        /// </summary>
        public static bool UpdateSwfLocation(KDFile file, string dbId, string swfFileLocation, int swfCount)
        {
            Context context = ContextFactory.GetContext(dbId);
            return FileService.UpdateSwfLocation(context, file);
        }

        public static bool SaveNailInfo(Context context, NailFileInfo nFile)
        {
            return FileService.SaveNailInfo(context, nFile);
        }

        public static void DeleteNailInfo(Context ctx, string thumbnailId)
        {
            FileService.DeleteNailInfo(ctx, thumbnailId);
        }

        public static NailFileInfo GetNailFileInfoById(Context ctx, string thumbnailId)
        {
            return FileService.GetNailFileInfoById(ctx, thumbnailId);
        }

        public static bool UpdateFileNailNumber(Context context, string fileId, string thumbnailId)
        {
            return FileService.UpdateFileNailNumber(context, fileId, thumbnailId);
        }

        /// <summary>
        /// Overload that always takes the insert path.
        /// </summary>
        public static bool Save(KDFile file, string dbId)
        {
            return Save(file, dbId, false);
        }

        /// <summary>
        /// Writes the KDFile to T_BAS_FILESERVERFILEINFO: idExists true updates the row whose
        /// FFILEID equals file.ID, and false inserts a new row. Both paths take the directory id
        /// from GetFileServerDirId, so an unconfigured directory throws before the write. The
        /// creator id is written as 0, the create date comes from the database's NOW(), and
        /// IsCompleted is stored as the string "1" or "0". Returns true once the statement has
        /// executed.
        /// </summary>
        public static bool Save(KDFile file, string dbId, bool idExists)
        {
            #region 保存FileInfo对象
            if (idExists)
            {
                // 更新
                Context context = ContextFactory.GetContext(dbId);
                // Every column is overwritten on update, including FCREATEDATE, which is reset to
                // the database's current time each time.
                String sqlStr = @"UPDATE T_BAS_FILESERVERFILEINFO SET FFILESERVERDIRID=@FFileServerDirId, FFILENAME=@FFileName, 
FLOCATIONPATH=@FLocationPath, FRELATIVEPATH=@FRelativePath, FCREATEDATE=NOW(), FCREATORID=@FCreatorId, FFILESIZE=@FFileSize, 
FISCOMPLETED=@FIsCompleted, FSWFLOCATIONPATH=@FSwfLocationPath, FSWFCOUNT=@FSwfCount, FFILESTORAGE=@FFileStorage, 
FFILESERVERID=@FFileServerId, FPREVIEWFILEPATH=@FPreviewFilePath WHERE FFILEID=@FFileID";

                List<SqlParam> paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@FFileServerDirId", KDDbType.Int64, GetFileServerDirId(dbId)));
                paramList.Add(new SqlParam("@FFileName", KDDbType.String, file.Name));
                paramList.Add(new SqlParam("@FLocationPath", KDDbType.String, file.Location));
                paramList.Add(new SqlParam("@FRelativePath", KDDbType.String, file.RelativePath));
                paramList.Add(new SqlParam("@FCreatorId", KDDbType.Int64, 0));
                paramList.Add(new SqlParam("@FFileSize", KDDbType.Int64, file.FileSize));
                paramList.Add(new SqlParam("@FIsCompleted", KDDbType.AnsiString, file.IsCompleted ? "1" : "0"));
                paramList.Add(new SqlParam("@FSwfLocationPath", KDDbType.String, file.swflocation));
                paramList.Add(new SqlParam("@FSwfCount", KDDbType.Int64, file.SwfCount));
                paramList.Add(new SqlParam("@FFileStorage", KDDbType.Int64, file.FileStorage));
                paramList.Add(new SqlParam("@FFileServerId", KDDbType.Int64, file.FileServerId));
                paramList.Add(new SqlParam("@FPreviewFilePath", KDDbType.String, file.PreviewFilePath));
                paramList.Add(new SqlParam("@FFileID", KDDbType.AnsiString, file.ID));
                DBUtils.Execute(context, sqlStr, paramList);
            }
            else
            {
                #region 插入
                Context context = ContextFactory.GetContext(dbId);
                String sqlStr = @"INSERT INTO T_BAS_FileServerFileInfo(FFileID, FFileServerDirId, FFileName, FLocationPath, FRelativePath, FFileSize, FCreatorId,FCreateDate,FIsCompleted,FFileStorage,FFileServerId,FSwfLocationPath,FSwfCount,FPreviewFilePath) 
            values(@FFileID, @FFileServerDirId, @FFileName, @FLocationPath, @FRelativePath, @FFileSize, @FCreatorId,NOW(),@FIsCompleted,@FFileStorage,@FFileServerId,@FSwfLocationPath,@FSwfCount,@FPreviewFilePath) ";
                List<SqlParam> paramList = new List<SqlParam>();
                paramList.Add(new SqlParam("@FFileID", KDDbType.AnsiString, file.ID));
                paramList.Add(new SqlParam("@FFileServerDirId", KDDbType.Int64, GetFileServerDirId(dbId)));
                paramList.Add(new SqlParam("@FFileName", KDDbType.String, file.Name));
                paramList.Add(new SqlParam("@FLocationPath", KDDbType.String, file.Location));
                paramList.Add(new SqlParam("@FRelativePath", KDDbType.String, file.RelativePath));
                paramList.Add(new SqlParam("@FFileSize", KDDbType.Int64, file.FileSize));
                paramList.Add(new SqlParam("@FCreatorId", KDDbType.Int64, 0));
                paramList.Add(new SqlParam("@FIsCompleted", KDDbType.AnsiString, file.IsCompleted ? "1" : "0"));
                paramList.Add(new SqlParam("@FFileStorage", KDDbType.Int64, file.FileStorage));
                paramList.Add(new SqlParam("@FFileServerId", KDDbType.Int64, file.FileServerId));
                paramList.Add(new SqlParam("@FSwfLocationPath", KDDbType.String, file.swflocation));
                paramList.Add(new SqlParam("@FSwfCount", KDDbType.Int64, file.SwfCount));
                paramList.Add(new SqlParam("@FPreviewFilePath", KDDbType.String, file.PreviewFilePath));
                DBUtils.Execute(context, sqlStr, paramList);
                #endregion
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Changes only the size and completion flag of the row matching file.ID; all other columns
        /// keep their stored values.
        /// </summary>
        public static void Update(KDFile file, string dbId)
        {
            Context context = ContextFactory.GetContext(dbId);
            String sqlStr = @"UPDATE T_BAS_FileServerFileInfo SET FFILESIZE=@FFILESIZE,
                         FISCOMPLETED=@FISCOMPLETED
                          WHERE FFileID=@FFileID";

            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FFileSize", KDDbType.Int64, file.FileSize));
            paramList.Add(new SqlParam("@FIsCompleted", KDDbType.AnsiString, file.IsCompleted ? "1" : "0"));
            paramList.Add(new SqlParam("@FFileID", KDDbType.AnsiString, file.ID));
            DBUtils.Execute(context, sqlStr, paramList);
        }

        /// <summary>
        /// Removes the file info row whose FFILEID matches file.ID. The table name is formatted
        /// into the SQL, while the id is bound as a parameter.
        /// </summary>
        public static void Delete(KDFile file, string dbId)
        {
            Context context = ContextFactory.GetContext(dbId);
            String sqlStr = string.Format("delete {0} where FFILEID = @FFILEID",
                "T_BAS_FILESERVERFILEINFO");

            List<SqlParam> sqlParams = new List<SqlParam>();
            var param = new SqlParam("@FFILEID", KDDbType.AnsiString, file.ID);
            sqlParams.Add(param);

            DBUtils.Execute(context, sqlStr, sqlParams);
        }

        public static void DeleteTransferRecord(Context ctx, string fId)
        {
            FileService.DeleteTransferRecord(ctx, fId);
        }

        /// <summary>
        /// Same lookup as GetKDFileById.
        /// </summary>
        public static KDFile FindById(string fid, string dbId)
        {
            return GetKDFileById(fid, dbId);
        }

        public static KDFile GetKDFileById(string fid, string dbId)
        {
            Context ctx = ContextFactory.GetContext(dbId);
            return FileService.FindById(ctx, fid);
        }

        public static KDFile GetTransferRecord(Context ctx, string fId)
        {
            return FileService.GetTransferRecord(ctx, fId);
        }

        /// <summary>
        /// Returns the upload folder as the directory path joined with the tenant folder, filling
        /// the cache on a miss. Example: Item1 "D:\FileStore" and Item3 "t01" give
        /// "D:\FileStore\t01", and an empty tenant folder gives just "D:\FileStore".
        /// </summary>
        public static string GetFileServerDirInfo(string dbId)
        {
            if (!_dctUploadDirectory.ContainsKey(dbId))
            {
                UpdateFileServerInfoCache(dbId);
            }
            Tuple<string, int, string> tuple = _dctUploadDirectory[dbId];
            return Path.Combine(tuple.Item1, tuple.Item3);
        }

        /// <summary>
        /// Same result as GetFileServerDirInfo, but it always re-queries the directory table first,
        /// so configuration saved since the last fill is picked up. It throws when no directory
        /// qualifies.
        /// </summary>
        public static string GetFileServerDirInfoWithoutCatch(string dbId)
        {
            UpdateFileServerInfoCache(dbId);
            Tuple<string, int, string> tuple = _dctUploadDirectory[dbId];
            return Path.Combine(tuple.Item1, tuple.Item3);
        }

        /// <summary>
        /// Loads the active upload directory for dbId into the cache, replacing any entry already
        /// there. When no row qualifies, it removes the entry and throws
        /// KDExceptionUploadDirNotSet.
        /// </summary>
        public static void UpdateFileServerInfoCache(string dbId)
        {
            // A row qualifies when its FFILESERVERDIRID is positive and it is either flagged
            // default ('1') or the only positive-id row. Example: two rows with ids 3 and 5,
            // neither default, yield nothing and the method throws; a lone row with id 3 is used
            // even without the flag. Only the first returned row is read.
            string sqlStr = @"SELECT FDIRPATH,FFILESERVERDIRID,FTENANTDIR FROM T_BAS_FILESERVERDIRINFO 
WHERE FFILESERVERDIRID > 0 AND (FISDEFAULT='1' OR (SELECT COUNT(1) FROM T_BAS_FILESERVERDIRINFO WHERE FFILESERVERDIRID > 0)=1)";
            KDFileLogService.LogInfo(dbId, "UpdateFileServerInfoCache");
            Context context = ContextFactory.GetContext(dbId);
            KDFileLogService.LogInfo(dbId, $@"UpdateFileServerInfoCache:{context == null}");
            using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr))
            {
                if (reader.Read())
                {
                    // FDIRPATH is taken as-is; the tenant folder is trimmed so padding in that
                    // column does not end up in the combined path.
                    string path = reader[0].ToString();
                    Tuple<string, int, string> tuple = new Tuple<string, int, string>(path, Convert.ToInt32(reader[1]),
                        ObjectUtils.Object2String(reader[2]).Trim());

                    // The update delegate ignores the old value, so a refresh always replaces
                    // whatever was cached before.
                    _dctUploadDirectory.AddOrUpdate(dbId, tuple, (k, v) =>
                    {
                        return tuple;
                    });

                    return;
                }
            }

            // Dropping the entry before throwing means cache readers do not keep using a directory
            // that no longer qualifies; their next miss re-queries and throws again.
            Tuple<string, int, string> removeOne;
            _dctUploadDirectory.TryRemove(dbId, out removeOne);
            throw new KDExceptionUploadDirNotSet("UpdateFileServerInfoCache", ResManager.LoadKDString("文件服务目录未配置，配置文件上传目录须先保存文件服务地址设置。", "0022865030033376", SubSystemType.BOS));
        }

        /// <summary>
        /// 通过附件表ID查询附件存储位置
        /// </summary>
        /// <param name="fid"></param>
        /// <param name="dbId"></param>
        /// <returns></returns>
        public static String GetFileStorgaeByFileId(String fid, String dbId)
        {
            String result = String.Empty;
            // Any failure, including a query error, is logged and swallowed. An empty result
            // therefore means no attachment row, a NULL column or an error.
            try
            {
                string sqlStr = @"SELECT FFILESTORAGE FROM T_BAS_ATTACHMENT WHERE FFILEID=@FFILEID";
                Context context = ContextFactory.GetContext(dbId);
                var param = new SqlParam("@FFILEID", KDDbType.AnsiString, fid);

                using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr, param, CommandType.Text))
                {
                    if (reader.Read())
                    {
                        result = reader["FFILESTORAGE"].ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                KDFileLogService.Log(dbId, "GetFileStorgaeByFileId error.", exc);
            }

            return result;
        }

        /// <summary>
        /// 获得目前已开启的文件服务ID,未开启返回空值。适应多文件情况
        /// </summary>
        /// <param name="dbId"></param>
        /// <returns></returns>
        public static String GetUsedFileServerID(string dbId)
        {
            string result = string.Empty;
            // FUSED=1 together with FENABLE=0 picks the server in use. Only the first row is read
            // and its FID is trimmed; no match returns an empty string.
            string sqlStr = @"SELECT FID FROM t_bas_fileserverinfo WHERE FUSED=1 AND FENABLE=0";
            Context context = ContextFactory.GetContext(dbId);
            using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr, CommandType.Text))
            {
                if (reader.Read())
                {
                    result = ObjectUtils.Object2String(reader["FID"]).Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// Collects ids of storage service configurations with FUSED = 0 and no FKERNELXML; a null
        /// context returns an empty list without querying. A NULL FID falls back to "0" and is
        /// skipped along with zero ids, while a non-numeric FID makes int.Parse throw.
        /// </summary>
        public static List<int> GetAwsConfigIdList(Context ctx)
        {
            List<int> awsConfigIdList = new List<int>();
            if (ctx == null)
            {
                return awsConfigIdList;
            }
            //获取AWS配置ID
            string sqlAws = "SELECT FID FROM T_META_STORAGESERVICE WHERE FUSED = 0 AND FKERNELXML IS NULL";
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlAws))
            {
                while (dataReader.Read())
                {
                    int awsConfigId = int.Parse(GetDataReaderValue(dataReader, "FID", "0"));
                    if (awsConfigId != 0)
                    {
                        awsConfigIdList.Add(awsConfigId);
                    }
                }
            }
            return awsConfigIdList;
        }

        /// <summary>
        /// Loads every file record whose FFILESTORAGE is one of the given ids and stamps each with
        /// the context's database id. A null context, null list or empty list returns an empty list
        /// without querying.
        /// </summary>
        public static List<KDFile> GetAwsFileInfoList(Context ctx, List<int> awsConfigIdList)
        {
            List<KDFile> kFiles = new List<KDFile>();
            if (ctx == null || awsConfigIdList == null || awsConfigIdList.Count <= 0)
            {
                return kFiles;
            }
            //获取相应的数据
            string fileListSql = string.Format(@"SELECT FFileID, FFileServerDirID, FLocationPath, FRelativePath, FCreateDate, FSWFLOCATIONPATH, 
  FPreviewFilePath, FFILESTORAGE, FFileServerId, FThumbnailId, FFileName FROM T_BAS_FILESERVERFILEINFO 
WHERE FFILESTORAGE IN ({0})", string.Join(",", awsConfigIdList));
            // The integer ids are joined straight into the IN list, so [3, 7] becomes IN (3,7).
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, fileListSql))
            {
                while (reader.Read())
                {
                    var kfile = GetFileInfo(reader);
                    if (kfile != null)
                    {
                        kfile.dbid = ctx.DBId; // 当前库ID
                    }
                    kFiles.Add(kfile);
                }
            }
            return kFiles;
        }

        /// <summary>
        /// Maps the current row to a KDFile; through GetDataReaderValue, NULL columns become empty
        /// strings or "0". FCreateDate must be non-NULL, because DateTime.Parse rejects the empty
        /// fallback. The suffix keeps its dot: "plan.docx" gives ".docx".
        /// </summary>
        private static KDFile GetFileInfo(IDataReader reader)
        {
            var kfile = new KDFile
            {
                ID = GetDataReaderValue(reader, "FFileID", string.Empty),
                FileServerDirId = GetDataReaderValue(reader, "FFileServerDirID", string.Empty),
                Location = GetDataReaderValue(reader, "FLocationPath", string.Empty),
                RelativePath = GetDataReaderValue(reader, "FRelativePath", string.Empty),
                CreateTime = DateTime.Parse(GetDataReaderValue(reader, "FCreateDate", string.Empty)),
                swflocation = GetDataReaderValue(reader, "FSWFLOCATIONPATH", string.Empty),
                PreviewFilePath = GetDataReaderValue(reader, "FPreviewFilePath", string.Empty),
                FileStorage = int.Parse(GetDataReaderValue(reader, "FFILESTORAGE", "0")),
                FileServerId = int.Parse(GetDataReaderValue(reader, "FFileServerId", "0")),
                ThumbnailId = GetDataReaderValue(reader, "FThumbnailId", string.Empty),
                Name = GetDataReaderValue(reader, "FFileName", string.Empty),
                suffix = Path.GetExtension(GetDataReaderValue(reader, "FFileName", string.Empty))
            };
            return kfile;
        }

        /// <summary>
        /// Returns the column's string form, or defaultValue when the column holds null or DBNull.
        /// The key must name a column of the result set.
        /// </summary>
        private static string GetDataReaderValue(IDataReader dataReader, string key, string defaultValue)
        {
            var value = dataReader[key];
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            return value.ToString();
        }

        /// <summary>
        /// Sets FFILESTORAGE = 1 on the files' attachment rows. On their file server rows it writes
        /// the directory id, location, paths and server id taken from each KDFile, sets
        /// FFILESTORAGE = 0 and clears the preview path. A null context or an empty list does
        /// nothing.
        /// </summary>
        public static void UpdateMappingInfo(Context ctx, List<KDFile> kFiles)
        {
            if (ctx == null || kFiles == null || kFiles.Count <= 0)
            {
                return;
            }
            //更新附件表数据
            string updateAttachSql;
            List<SqlParam> paramList = new List<SqlParam>();
            // The attachment update depends on the count. One id uses a single equality parameter,
            // 2 to 20 ids get one numbered parameter each, and more ids travel in one table-valued
            // parameter. Example: three files produce IN (@FFileId0,@FFileId1,@FFileId2).
            if (kFiles.Count == 1)
            {
                updateAttachSql = "UPDATE T_BAS_ATTACHMENT SET FFILESTORAGE = 1 WHERE FFILEID = @FFileId";
                paramList.Add(new SqlParam("@FFileId", KDDbType.AnsiString, kFiles[0].ID));
            }
            else if (kFiles.Count <= 20)
            {
                List<string> paramNames = new List<string>();
                for (int i = 0; i < kFiles.Count; i++)
                {
                    paramNames.Add("@FFileId" + i);
                    paramList.Add(new SqlParam("@FFileId" + i, KDDbType.AnsiString, kFiles[i].ID));
                }
                updateAttachSql = string.Format("UPDATE T_BAS_ATTACHMENT SET FFILESTORAGE = 1 WHERE FFILEID IN ({0})", string.Join(",", paramNames));
            }
            else
            {
                // GetSqlWithCardinality builds the IN operand over the single udt_varchartable
                // parameter @FFileId, which carries all ids as one array.
                updateAttachSql = string.Format("UPDATE T_BAS_ATTACHMENT SET FFILESTORAGE = 1 WHERE FFILEID IN {0}", StringUtils.GetSqlWithCardinality(kFiles.Count, "@FFileId"));
                paramList.Add(new SqlParam("@FFileId", KDDbType.udt_varchartable, kFiles.Select(a => a.ID).ToArray()));
            }

            //更新FileServer文件表数据
            List<SqlObject> sqlObjList = new List<SqlObject>();
            // One parameterized UPDATE per file, keyed by FFILEID, gathered for a single batch
            // call.
            foreach (KDFile kFile in kFiles)
            {
                string updateFileSql = @"UPDATE T_BAS_FILESERVERFILEINFO 
SET FFILESERVERDIRID = @FFILESERVERDIRID, FLOCATIONPATH = @FLOCATIONPATH, FRELATIVEPATH = @FRELATIVEPATH, 
  FSWFLOCATIONPATH = @FSWFLOCATIONPATH, FFILESTORAGE = 0, FFILESERVERID = @FFILESERVERID, FPREVIEWFILEPATH = '' 
WHERE FFILEID = @FFILEID";

                List<SqlParam> updateFileSqlParam = new List<SqlParam>
                {
                    new SqlParam("@FFILESERVERDIRID", KDDbType.Int32, kFile.FileServerDirId),
                    new SqlParam("@FLOCATIONPATH", KDDbType.String, kFile.Location),
                    new SqlParam("@FRELATIVEPATH", KDDbType.String, kFile.RelativePath),
                    new SqlParam("@FSWFLOCATIONPATH", KDDbType.String, kFile.swflocation),
                    new SqlParam("@FFILESERVERID", KDDbType.Int32, kFile.FileServerId),
                    new SqlParam("@FFILEID", KDDbType.AnsiString, kFile.ID)
                };
                sqlObjList.Add(new SqlObject(updateFileSql, updateFileSqlParam));
            }

            // Both updates share one transaction scope. If either throws, Complete is skipped and
            // neither table keeps the change.
            using (var dbTranScope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                DBUtils.Execute(ctx, updateAttachSql, paramList);
                DBUtils.ExecuteBatch(ctx, sqlObjList);
                dbTranScope.Complete();
            }
        }
    }
}
