/*
 * Deletes attachments while keeping bill attachment counters in step, and reads and writes the
 * file-server tables behind attachments: file info, thumbnails, preview paths and transfer
 * history. Most methods build one parameterized SQL statement and run it through DBUtils with the
 * caller's Context. They return affected rows or reader rows as a bool, a KDFile, a NailFileInfo
 * or an id list. The transfer-list queries share one set of filter builders: GetAllWhereFilterSql,
 * GetExcludeAttaIdsSql and GetExcludeFileIdsSql each return a WHERE fragment and append matching
 * SqlParams to one shared list, so each fragment must be used with the list that was filled
 * alongside it. Small IN lists get numbered parameter names from BuildInParamNames, lists of more
 * than 20 ids switch to one table-valued parameter, and every list query is capped at
 * TransferSelectCount rows.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core.Attachment;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.SQL;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.BOS.FileServer.App.Core
{
    public partial class FileServerService : IFileServerService
    {
        /// <summary>
        /// 删除附件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="pk"></param>
        /// <param name="attachmentKey"></param>
        /// <param name="billInfo"></param>
        /// <returns></returns>
        public bool DeleteAttachment(Context ctx, object pk, AttachmentKey attachmentKey, BusinessInfo billInfo)
        {
            // Any exception inside, including one from the transaction scope, is logged and turned
            // into false; true is returned only after Complete has run.
            try
            {
                // A null or empty key deletes nothing and reports false without opening a
                // transaction.
                if (ObjectUtils.IsNullOrEmpty(pk))
                {
                    return false;
                }
                // RequiresNew gives the thumbnail delete, the attachment delete and the counter
                // updates their own transaction, apart from any ambient one; if any step throws
                // before Complete, all of them roll back together.
                using (KDTransactionScope ktScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
                {
                    // Thumbnail rows are removed first because they are found through the
                    // attachment row's FThumbnailId, and that row is gone once the delete below
                    // has run.
                    DeleteNailInfoByAttachmentId(ctx, ObjectUtils.GetString(pk));//当删除附件时，删除附件缩略图
                    var deleteSrv = new DeleteService();
                    var srv = new MetaDataService();
                    // The attachment's dynamic object type comes from the BOS_Attachment form
                    // metadata, so the delete goes through the form delete service rather than raw
                    // SQL.
                    FormMetadata formMetadata = (FormMetadata)srv.Load(ctx, "BOS_Attachment", true);
                    deleteSrv.Delete(ctx, new object[] { pk }, formMetadata.BusinessInfo.GetDynamicObjectType());
                    // 删除附件时，如果这单据头确实存在这个附件字段,那么附件的统一个数字段要-1,防止单据每次删除附件会报脏数据错误
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(attachmentKey.BillInterID) && !StringUtils.EqualsIgnoreCase(attachmentKey.BillInterID, "0"))
                    {
                        // Each listed count field is handled on its own, in its own table and with
                        // its own key.
                        foreach (var attachmentFieldKey in attachmentKey.AttachmentCountFieldKeys)
                        {

                            Kingdee.BOS.Core.Metadata.FieldElement.Field attFiled = billInfo.GetField(attachmentFieldKey);
                            Kingdee.BOS.Core.Metadata.EntityElement.Entity entity = billInfo.GetEntity(attFiled.EntityKey);
                            string tablename = attFiled.TableName;
                            // pkid picks the row that holds the counter: the bill id for a header
                            // entity, otherwise the entry id. Example: a count field on an entry
                            // with EntryInterID 5 updates the row of that entry table whose entry
                            // key is 5.
                            string pkid = entity is HeadEntity ? attachmentKey.BillInterID : attachmentKey.EntryInterID;
                            List<string> forms = new List<string>() { ObjectUtils.GetString(pkid) };

                            // Errors while collecting extra rows are only logged; forms still
                            // holds pkid, so the single-row update below still runs.
                            try
                            {
                                var form = billInfo.GetForm();

                                // For base data under type control, several rows can share one
                                // master id, so every row whose master key equals pkid is gathered
                                // and each of their counters is decremented.
                                if (form.IsBaseDataTypeControl)
                                {
                                    string pkName = entity.EntryPkFieldName;
                                    string pkTable = entity.TableName;
                                    // The parameter type follows the entity's key type: string
                                    // maps to String, long to Int64, and any other type stays
                                    // Int32.
                                    KDDbType pkType = KDDbType.Int32;
                                    if (entity.PkFieldType == typeof(string))
                                    {
                                        pkType = KDDbType.String;
                                    }
                                    else if (entity.PkFieldType == typeof(long))
                                    {
                                        pkType = KDDbType.Int64;
                                    }
                                    // Selects the entry key of every row whose master key column
                                    // equals pkid.
                                    string sql = string.Format("select {0} from {1} where {2}=@Id", pkName, pkTable, form.MasterPKFieldName);
                                    SqlParam param = new SqlParam("@Id", pkType, pkid);
                                    using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, param))
                                    {
                                        while (dr.Read())
                                        {
                                            forms.Add(ObjectUtils.GetString(dr.GetValue(0)));
                                        }
                                    }
                                    // Blank ids are dropped and duplicates removed, since pkid
                                    // itself may come back from the query; e.g. pkid 100 plus
                                    // returned rows 100 and 101 gives [100, 101].
                                    forms = forms.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggerWithContext.Error(ctx, "BOS-DeleteAttachment", ex.Message, ex);
                            }

                            // With one id the counter drops by one through an equality match; with
                            // several, one UPDATE covers all of them through an IN list. An empty
                            // list, possible only after the filter above, updates nothing.
                            if (forms.Count == 1)
                            {
                                string sql = string.Format("update {0} set {1} = {1} - 1 where {2} = @pkId", tablename, attFiled.FieldName, entity.EntryPkFieldName);
                                List<SqlParam> paramList = new List<SqlParam>() { new SqlParam("@pkId", KDDbType.String, pkid) };
                                DBUtils.Execute(ctx, sql, paramList);
                            }
                            else if (forms.Count > 1)
                            {
                                // Builds @pkId0,@pkId1,... with one String parameter per id; for
                                // three ids the clause reads IN (@pkId0,@pkId1,@pkId2).
                                StringBuilder sb = new StringBuilder();
                                List<SqlParam> paramList = new List<SqlParam>();
                                for (int i = 0; i < forms.Count; i++)
                                {
                                    sb.Append("@pkId").Append(i).Append(",");
                                    paramList.Add(new SqlParam("@pkId" + i, KDDbType.String, forms.Skip(i).First()));
                                }
                                // Drops the trailing comma left by the loop.
                                sb.Remove(sb.Length - 1, 1);
                                string sql = string.Format("update {0} set {1} = {1} - 1 where {2} in ({3})", tablename, attFiled.FieldName, entity.EntryPkFieldName, sb);
                                DBUtils.Execute(ctx, sql, paramList);
                            }
                        }
                    }
                    // Complete must come last: without it the scope rolls back the deletes and
                    // counter updates when it is disposed.
                    ktScope.Complete();
                }
            }
            catch (Exception ex)
            {
                // The attachment key goes into the log message so the failed record can be found;
                // the caller only sees false.
                LoggerWithContext.Error(ctx, "BOS", string.Format("内码为“{0}”的附件数据删除失败。", pk), ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether any file info row points at one of the given file server ids; reading a
        /// single row is enough to answer. An empty array returns false without touching the
        /// database.
        /// </summary>
        public bool IsFileServerServiceUsed(Context ctx, string[] ids)
        {
            if (ids.Length <= 0) { return false; }
            List<SqlParam> paramList = new List<SqlParam>();
            // Each id becomes its own Int64 parameter, @FileServerId0, @FileServerId1 and so on,
            // appended to paramList.
            string sql = string.Format(@"SELECT 1 FROM T_BAS_FileServerFileInfo WHERE FFileServerId IN ({0})", BuildInParamNames("@FileServerId", ids, paramList, KDDbType.Int64));
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Same check as IsFileServerServiceUsed, but against the cloud storage column
        /// FFileStorage.
        /// </summary>
        public bool IsCloudStorageServiceUsed(Context ctx, string[] ids)
        {
            if (ids.Length <= 0) { return false; }
            List<SqlParam> paramList = new List<SqlParam>();
            string sql = string.Format(@"SELECT 1 FROM T_BAS_FileServerFileInfo WHERE FFileStorage IN ({0})", BuildInParamNames("@FileStorageId", ids, paramList, KDDbType.Int64));
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// 文件服务器地址同步附件接口
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsFileServerAddressSynchronous(Context ctx, string id)
        {
            bool isSyn = false;

            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FID", KDDbType.Int64, id));
            // The server counts as needing address sync only when its row exists and its create
            // date is empty or null; a missing row also leaves the result false.
            string sqlBill = "SELECT FID FROM t_bas_fileserverinfo WHERE FID=@FID AND (FCreateDate='' OR FCreateDate IS NULL)";

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlBill, parameters))
            {
                if (reader.Read())
                {
                    isSyn = true;
                }
            }

            return isSyn;
        }

        /// <summary>
        /// 老文件同步附件通过这里完成
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id"></param>
        public void SynchronousFileServerAddressToFileInfo(Context ctx, string id)
        {
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FFILESERVERID", KDDbType.Int64, id));

            // Assigns the given server to every file info row whose file server and storage
            // columns are both still 0; rows that already have either set are left alone.
            string sqlBill = "UPDATE T_BAS_FILESERVERFILEINFO SET FFILESERVERID=@FFILESERVERID WHERE FFILESERVERID=0 AND FFILESTORAGE=0";
            DBUtils.Execute(ctx, sqlBill, parameters);
        }

        /// <summary>
        /// 把存在DB中的文件更改到FileServer
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fId"></param>
        /// <returns></returns>
        public bool ChangeDB2FileServer(Context ctx, string fId, string fFileId)
        {
            List<SqlParam> parameters = new List<SqlParam> {
                new SqlParam("@FID", KDDbType.Int64, fId),
                new SqlParam("@FFileId", KDDbType.AnsiString, fFileId)
            };
            string sqlBill = "UPDATE T_Bas_Attachment SET FFileId = @FFileId WHERE FID = @FID";
            // True when at least one attachment row was updated; an unknown FID gives false.
            return DBUtils.Execute(ctx, sqlBill, parameters) > 0;
        }

        /// <summary>
        /// 按照文件ID更新FileServer,ECMServer的DFS对应的swf路径
        /// </summary>
        /// <param name="context"></param>
        /// <param name="kFile"></param>
        /// <returns></returns>
        public bool UpdateSwfLocation(Context context, KDFile kFile)
        {
            // All five preview columns are overwritten at once, each taking whatever the matching
            // KDFile property holds, so callers must fill every one of them, not only the one that
            // changed.
            string sqlBill = @"UPDATE T_BAS_FileServerFileInfo SET FSWFLOCATIONPATH = @FSWFLOCATIONPATH, 
FPREVIEWFILEPATH = @FPREVIEWFILEPATH, FPICTUREFILEPATH = @PICTUREFILEPATH, FSWFCOUNT = @FSWFCOUNT, FThumbnailId = @FThumbnailId 
WHERE FFileID = @FFileID";
            List<SqlParam> paramList = new List<SqlParam>() {
                new SqlParam("@FSWFLOCATIONPATH", KDDbType.String, kFile.swflocation),
                new SqlParam("@FPREVIEWFILEPATH", KDDbType.String, kFile.PreviewFilePath),
                new SqlParam("@PICTUREFILEPATH", KDDbType.String, kFile.PictureFilePath),
                new SqlParam("@FSWFCOUNT", KDDbType.Int64, kFile.SwfCount),
                new SqlParam("@FThumbnailId", KDDbType.AnsiString, kFile.ThumbnailId),
                new SqlParam("@FFileID", KDDbType.AnsiString, kFile.ID)
            };
            return DBUtils.Execute(context, sqlBill, paramList) > 0;
        }

        /// <summary>
        /// 按照文件ID更新FileServer,ECMServer的DFS对应的预览相关路径
        /// 包括PreviewFilePath、SwfLocation、SwfCount、ThumbnailId
        /// </summary>
        /// <param name="context"></param>
        /// <param name="kFile"></param>
        /// <returns></returns>
        public bool UpdatePreviewInfo(Context context, KDFile kFile)
        {
            // Runs the same statement as UpdateSwfLocation, so the picture path and the rest of
            // the preview columns are written as well.
            return UpdateSwfLocation(context, kFile);
        }

        /// <summary>
        /// 保存缩略图基本信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="nFile"></param>
        /// <returns></returns>
        public bool SaveNailInfo(Context context, NailFileInfo nFile)
        {
            // Inserts a new row rather than updating an existing one; true means the insert
            // affected a row.
            string insertSql = @"INSERT INTO T_BAS_Thumbnail(
  FThumbnailId, FThumbnailContent, FThumbnailLocation, FMasterWidth, FMasterHeight, FThumbnailSizeArg)
VALUES(@FThumbnailId, @FThumbnailContent, @FThumbnailLocation, @FMasterWidth, @FMasterHeight, @FThumbnailSizeArg)";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FThumbnailId", KDDbType.AnsiString, nFile.ThumbnailId));
            // 支持存储缩略图内容
            paramList.Add(new SqlParam("@FThumbnailContent", KDDbType.Binary, nFile.ThumbnailContent));
            paramList.Add(new SqlParam("@FThumbnailLocation", KDDbType.String, nFile.ThumbnailLocation));
            paramList.Add(new SqlParam("@FMasterWidth", KDDbType.Int32, nFile.MasterWidth));
            paramList.Add(new SqlParam("@FMasterHeight", KDDbType.Int32, nFile.MasterHeight));
            paramList.Add(new SqlParam("@FThumbnailSizeArg", KDDbType.AnsiString, nFile.ThumbnailSizeArg));

            return DBUtils.Execute(context, insertSql, paramList) > 0;
        }

        /// <summary>
        /// 删除缩略图信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="thumbnailId"></param>
        public void DeleteNailInfo(Context ctx, string thumbnailId)
        {
            // A blank id returns early, so no DELETE with an empty key is ever sent.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(thumbnailId))
            {
                return;
            }
            string deleteSql = "DELETE T_BAS_Thumbnail WHERE FThumbnailId = @FThumbnailId";
            SqlParam param = new SqlParam("@FThumbnailId", KDDbType.AnsiString, thumbnailId);
            DBUtils.Execute(ctx, deleteSql, param);
        }

        /// <summary>
        /// 通过附件ID删除缩略图信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="attachmentId"></param>
        private void DeleteNailInfoByAttachmentId(Context ctx, string attachmentId)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(attachmentId))
            {
                return;
            }
            // The subquery finds the thumbnail through the attachment row, so this must run while
            // that row still exists, as DeleteAttachment does.
            string deleteSql = "DELETE T_BAS_Thumbnail WHERE FThumbnailId in (SELECT FThumbnailId FROM T_BAS_Attachment WHERE FID = @FID)";
            SqlParam param = new SqlParam("@FID", KDDbType.Int32, attachmentId);
            DBUtils.Execute(ctx, deleteSql, param);
        }

        /// <summary>
        /// 通过缩略图编号获取缩略图信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="thumbnailId"></param>
        /// <returns></returns>
        public NailFileInfo GetNailFileInfoById(Context ctx, string thumbnailId)
        {
            string strsql =
@"SELECT 
  FThumbnailId, FThumbnailContent, FThumbnailLocation, FMasterWidth, FMasterHeight, FThumbnailSizeArg, FCreateTime 
FROM T_BAS_Thumbnail WHERE FThumbnailId = @FThumbnailId";
            // Stays null when no row matches; only the first row is read.
            NailFileInfo nFile = null;
            SqlParam param = new SqlParam("@FThumbnailId", KDDbType.AnsiString, thumbnailId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, strsql, param, CommandType.Text))
            {
                if (reader.Read())
                {
                    nFile = new NailFileInfo();
                    nFile.ThumbnailId = thumbnailId;
                    // Content falls back to null and the text columns to empty strings; width and
                    // height default to "0" before they are parsed.
                    nFile.ThumbnailContent = GetBytes(reader, "FThumbnailContent", null);
                    nFile.ThumbnailLocation = GetDataReaderValue(reader, "FThumbnailLocation", string.Empty);
                    nFile.MasterWidth = int.Parse(GetDataReaderValue(reader, "FMasterWidth", "0"));
                    nFile.MasterHeight = int.Parse(GetDataReaderValue(reader, "FMasterHeight", "0"));
                    nFile.ThumbnailSizeArg = GetDataReaderValue(reader, "FThumbnailSizeArg", string.Empty);
                    nFile.CreateTime = DateTime.Parse(GetDataReaderValue(reader, "FCreateTime", string.Empty));
                }
            }
            return nFile;
        }

        /// <summary>
        /// 修改FileServer中File表单的缩略图编号字段
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileId"></param>
        /// <param name="thumbnailId"></param>
        /// <returns></returns>
        public bool UpdateFileNailNumber(Context context, string fileId, string thumbnailId)
        {
            string updateSql = "UPDATE T_BAS_FileServerFileInfo SET FThumbnailId = @FThumbnailId WHERE FFileID = @FFileID";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FThumbnailId", KDDbType.AnsiString, thumbnailId));
            paramList.Add(new SqlParam("@FFileID", KDDbType.AnsiString, fileId));
            return DBUtils.Execute(context, updateSql, paramList) > 0;
        }

        /// <summary>
        /// 修改附件ECM表单的缩略图编号字段
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attachmentId"></param>
        /// <param name="thumbnailId"></param>
        /// <returns></returns>
        public bool UpdateAttachmentNailNumber(Context context, int attachmentId, string thumbnailId)
        {
            string updateSql = "UPDATE T_BAS_Attachment SET FThumbnailId = @FThumbnailId WHERE FID = @FID";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FThumbnailId", KDDbType.AnsiString, thumbnailId));
            paramList.Add(new SqlParam("@FID", KDDbType.Int32, attachmentId));
            return DBUtils.Execute(context, updateSql, paramList) > 0;
        }

        public KDFile GetTransferRecord(Context ctx, string fId)
        {
            KDFile kdFile = null;
            // The left join keeps the transfer record even when its directory row is missing;
            // swfDirPath then gets the empty default.
            string sql = @"SELECT F.*, D.FDIRPATH FROM (SELECT FID, FFILESTORAGETYPE, FFILESTORAGE, FFILESERVERID, 
FLOCATIONPATH, FSWFLOCATIONPATH, FPREVIEWFILEPATH, FThumbnailId, FFILESERVERDIRID FROM T_BAS_FILESERVICETRANHIS WHERE FID = @FID) F 
LEFT JOIN T_BAS_FileserverDirInfo D ON F.FFILESERVERDIRID = D.FFILESERVERDIRID";
            SqlParam param = new SqlParam("@FID", KDDbType.AnsiString, fId);

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, param))
            {
                // If several rows came back, the last one read wins; with none, the result stays
                // null.
                while (reader.Read())
                {
                    kdFile = new KDFile
                    {
                        ID = GetDataReaderValue(reader, "FID", string.Empty),
                        FileStorageType = int.Parse(GetDataReaderValue(reader, "FFILESTORAGETYPE", "0")),
                        FileStorage = int.Parse(GetDataReaderValue(reader, "FFILESTORAGE", "0")),
                        FileServerId = int.Parse(GetDataReaderValue(reader, "FFILESERVERID", "0")),
                        Location = GetDataReaderValue(reader, "FLOCATIONPATH", string.Empty),

                        swflocation = GetDataReaderValue(reader, "FSWFLOCATIONPATH", string.Empty),
                        PreviewFilePath = GetDataReaderValue(reader, "FPREVIEWFILEPATH", string.Empty),
                        ThumbnailId = GetDataReaderValue(reader, "FThumbnailId", string.Empty),
                        swfDirPath = GetDataReaderValue(reader, "FDIRPATH", string.Empty),
                    };
                }
            }

            return kdFile;
        }

        public void DeleteTransferRecord(Context ctx, string fId)
        {
            string delSql = "DELETE T_BAS_FILESERVICETRANHIS WHERE FID = @FID";
            SqlParam param = new SqlParam("@FID", KDDbType.AnsiString, fId);
            DBUtils.Execute(ctx, delSql, param);
        }

        /// <summary>
        /// 获取转储数据库附件列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="filterParams"></param>
        /// <param name="excludeAttaIds"></param>
        /// <param name="attaIdList"></param>
        /// <returns></returns>
        public bool TryGetDatabaseTranList(Context ctx, Tuple<string[], DateTime, DateTime, DynamicObjectCollection> filterParams, List<string> excludeAttaIds, out List<string> attaIdList)
        {
            // The out list is created before anything else, so callers get an empty list rather
            // than null when nothing matches.
            attaIdList = new List<string>();
            List<SqlParam> paramList;
            string filterWhereSql = GetAllWhereFilterSql(filterParams, out paramList);
            string excludeAttaIdsSql = GetExcludeAttaIdsSql(excludeAttaIds, ref paramList);
            // Only attachments whose content is still held in the table qualify: content and name
            // present and FFileStorage equal to '0'.
            string sql = string.Format(@"SELECT TOP {0} FId FROM T_BAS_Attachment 
WHERE {1} AND FAttachment IS NOT NULL AND FAttachmentName IS NOT NULL AND FFileStorage = '0' AND {2}", TransferSelectCount, filterWhereSql, excludeAttaIdsSql);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (dr.Read())
                {
                    attaIdList.Add(dr["FId"].ToString());
                }
            }
            // True means at least one id was found; calling again with these ids in the exclusion
            // list reaches further rows.
            return attaIdList.Count > 0;
        }

        /// <summary>
        /// /获取转储文件服务器附件列表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="filterParams"></param>
        /// <param name="excludeAttaIds"></param>
        /// <param name="fileIdList"></param>
        /// <returns></returns>
        public bool TryGetFileServiceTranList(Context ctx, string selectedStore, string selectedConn, Tuple<string[], DateTime, DateTime, DynamicObjectCollection> filterParams,
            List<string> excludeAttaIds, out List<Tuple<string, string, string>> fileIdList)
        {
            fileIdList = new List<Tuple<string, string, string>>();
            List<SqlParam> paramList;
            string filterWhereSql = GetAllWhereFilterSql(filterParams, out paramList);
            // selectedConn must parse as an integer; Convert.ToInt32 throws on other text, and a
            // null string gives 0.
            paramList.Add(new SqlParam("@SelectedConn", KDDbType.Int32, Convert.ToInt32(selectedConn)));
            string excludeAttaIdsSql = GetExcludeAttaIdsSql(excludeAttaIds, ref paramList);

            // Picks attachments kept outside the database that have no file info row on the chosen
            // target yet. When selectedStore equals "1" the target is matched on FFileServerId,
            // otherwise on FFileStorage; e.g. store "1" with conn 3 skips attachments already
            // recorded on file server 3.
            string sql = string.Format(
@"SELECT TOP {0} FId, FFileId, FAttachmentName FROM T_BAS_Attachment A 
WHERE {1} AND NOT EXISTS ( SELECT FFileId FROM T_BAS_FileServerFileInfo B 
  WHERE A.FFileId = B.FFileId AND B.{2} = @SelectedConn) AND FFileStorage <> '0' AND FFileStorage IS NOT NULL AND {3}", TransferSelectCount, filterWhereSql, StringUtils.EqualsIgnoreCase(selectedStore, "1") ? "FFileServerId" : "FFileStorage", excludeAttaIdsSql);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (dr.Read())
                {
                    // Each tuple holds attachment id, file id and attachment name, in that order.
                    fileIdList.Add(new Tuple<string, string, string>(dr["FId"].ToString(), dr["FFileId"].ToString(), dr["FAttachmentName"].ToString()));
                }
            }
            return fileIdList.Count > 0;
        }

        /// <summary>
        /// 获取文件信息列表
        /// </summary>
        public Dictionary<string, string> GetFileFieldTranList(Context ctx, string selectedStore, string selectedConn, FileTransferFilterParams filterParams, List<string> excludeFileIds)
        {
            Dictionary<string, string> retDic = new Dictionary<string, string>();
            List<SqlParam> paramList = new List<SqlParam>() { new SqlParam("@ConnId", KDDbType.Int32, Convert.ToInt32(selectedConn)) };
            string storeTypeSql = GetFileConnIdsSql(ctx, selectedStore, selectedConn, filterParams.StoreTypes);
            string excludeFileIdsSql = GetExcludeFileIdsSql(ctx, excludeFileIds, ref paramList); // 排除已同步的文件

            // Selects file info rows created in the date range that no attachment row refers to
            // yet. The end date moves one day forward so the whole last day is included: a DateEnd
            // on the 10th gives FCREATEDATE earlier than the 11th.
            string sql = string.Format(@"SELECT TOP {4} F.FFILEID, F.FFILENAME FROM T_BAS_FileServerFileInfo F 
  WHERE FCREATEDATE >= CONVERT(DATETIME, '{0}') AND FCREATEDATE < CONVERT(DATETIME, '{1}') AND ({2}) 
    AND NOT EXISTS (SELECT FFileId FROM T_BAS_Attachment A WHERE A.FFILEID = F.FFILEID) AND {3}",
filterParams.DateStart.ToShortDateString(), filterParams.DateEnd.AddDays(1).ToShortDateString(), storeTypeSql, excludeFileIdsSql, TransferSelectCount);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (dr.Read())
                {
                    // Assigning by index instead of Add means a repeated file id keeps the last
                    // name read rather than throwing.
                    retDic[ObjectUtils.GetString(dr["FFILEID"])] = ObjectUtils.GetString(dr["FFILENAME"]);
                }
            }

            return retDic;
        }

        /// <summary>
        /// 在AWS目录中查询满足移动条件的附件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connConfig"></param>
        /// <param name="filterParams"></param>
        /// <param name="excludeFileIds"></param>
        /// <returns></returns>
        public List<string> GetAwsDirMoveTranList(Context ctx, int connConfig, FileTransferFilterParams filterParams, List<string> excludeFileIds)
        {
            List<string> ret = new List<string>();
            // With no source directory there is nothing to move. Source directories that all equal
            // the target are also a no-op.
            if (filterParams.SourceAwsDirs == null || filterParams.SourceAwsDirs.Length <= 0)
            {// 来源目录
                return ret;
            }
            if (filterParams.SourceAwsDirs.All(d => d.Equals(filterParams.TargetAwsDir)))
            {// 如果目标目录和来源目录相同
                return ret;
            }

            // Only files on the given storage configuration whose location path is not blank are
            // candidates.
            List<SqlParam> paramList = new List<SqlParam>() { new SqlParam("@FFILESTORAGE", KDDbType.Int32, connConfig) };
            string sql = string.Format(
@"/*dialect*/SELECT TOP {0} FFILEID, FFILENAME FROM T_BAS_FILESERVERFILEINFO 
WHERE FFILESTORAGE = @FFILESTORAGE AND FLOCATIONPATH <> ' ' AND FLOCATIONPATH IS NOT NULL ", TransferSelectCount);
            StringBuilder locationSb = new StringBuilder();
            // 构造存储桶的查询条件
            int dirIndex = 0;
            // Each source directory that differs from the target becomes a numbered prefix match.
            // For example, dirs A/ and B/ with target B/ give only FLOCATIONPATH LIKE @AwsDir0
            // with the value 'A/%'. The check above guarantees that at least one clause is added.
            foreach (string awsDir in filterParams.SourceAwsDirs)
            {
                if (!awsDir.Equals(filterParams.TargetAwsDir))
                {
                    string dirParamName = "@AwsDir" + dirIndex++;
                    locationSb.AppendFormat("FLOCATIONPATH COLLATE Chinese_PRC_CS_AS LIKE {0} OR ", dirParamName);
                    paramList.Add(new SqlParam(dirParamName, KDDbType.AnsiString, awsDir + "%"));
                }
            }
            // Removes the trailing " OR " (four characters) left after the last clause.
            locationSb.Remove(locationSb.Length - 4, 4);
            // The case-sensitive collation clause and TOP are SQL Server syntax, so for other
            // databases the clause is removed and the statement is left to the usual translation.
            // There the prefix match follows the database's default case rules.
            if (!DbQueryUtils.IsSqlServerDb(ctx))
            {
                locationSb = locationSb.Replace(" COLLATE Chinese_PRC_CS_AS", string.Empty);
                sql = sql.Replace("/*dialect*/", string.Empty);
            }
            // 排除已同步的文件
            string excludeFileIdsSql = GetExcludeFileIdsSql(ctx, excludeFileIds, ref paramList, DbQueryUtils.IsSqlServerDb(ctx));
            sql = string.Format("{0} AND ({1}) AND {2}", sql, locationSb, excludeFileIdsSql);
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (dr.Read())
                {
                    ret.Add(ObjectUtils.GetString(dr["FFILEID"]));
                }
            }

            // Distinct ensures each file id appears once in the result.
            return ret.Distinct().ToList();
        }

        private string GetExcludeAttaIdsSql(List<string> excludeAttaIds, ref List<SqlParam> paramList)
        {
            string retSql = "1 = 1 ";
            // Duplicates are removed first, so the branch is chosen on the distinct count; the
            // result is assigned to the local parameter, so the caller's list is left unchanged.
            excludeAttaIds = excludeAttaIds.Distinct().ToList();
            if (excludeAttaIds.Count <= 0) { return retSql; }
            if (excludeAttaIds.Count <= 20)
            {
                retSql = "FID NOT IN (" + BuildInParamNames("@ExcludeAttaId", excludeAttaIds, paramList, KDDbType.Int64) + ")";
            }
            else
            {
                int[] excludeAttaIdInts = excludeAttaIds.Select(attaId => StringUtils.IsEmpty(attaId) ? 0 : Convert.ToInt32(attaId)).ToArray();
                retSql = "FID NOT IN " + StringUtils.GetSqlWithCardinality(excludeAttaIdInts.Length, "@FID", 1, true);
                paramList.Add(new SqlParam("@FID", KDDbType.udt_inttable, excludeAttaIdInts));
            }
            return retSql;
        }

        private string GetExcludeFileIdsSql(Context ctx, List<string> excludeFileIds, ref List<SqlParam> paramList, bool dialect = false)
        {
            string retSql = " 1 = 1 ";
            excludeFileIds = excludeFileIds.Distinct().ToList();
            if (excludeFileIds.Count <= 0) { return retSql; }
            if (excludeFileIds.Count <= 20)
            {
                retSql = " FFileId NOT IN (" + BuildInParamNames("@ExcludeFileId", excludeFileIds, paramList, KDDbType.AnsiString) + ")";
            }
            else
            {
                string cardin = StringUtils.GetSqlWithCardinality(excludeFileIds.Count, "@FFileId", 2, false);
                if (dialect) { cardin = TransUtil.Translate(cardin, (int)ctx.DatabaseType); }
                retSql = " FFileId NOT IN ( " + cardin + " ) ";
                paramList.Add(new SqlParam("@FFileId", KDDbType.udt_varchartable, excludeFileIds.ToArray()));
            }
            return retSql;
        }

        /// <summary>
        /// Builds the shared attachment filter from storage selection, creation date range and bill
        /// types, in that order, with each part adding its parameters to the new paramList.
        /// </summary>
        public string GetAllWhereFilterSql(Tuple<string[], DateTime, DateTime, DynamicObjectCollection> filterParams, out List<SqlParam> paramList)
        {
            paramList = new List<SqlParam>();
            string[] selectedStores = filterParams.Item1;
            DateTime dateFrom = filterParams.Item2;
            DateTime dateTo = filterParams.Item3;
            DynamicObjectCollection billTypes = filterParams.Item4;

            StringBuilder WhereFilterSql = new StringBuilder("1 = 1 ");
            // With no storage selected the whole fragment is "1 = 2 ", so the query returns
            // nothing; paramList stays empty and the date and bill-type parts are skipped.
            if (selectedStores.Length <= 0)
            {// 未选择存储空间条件，则固定为False
                return "1 = 2 ";
            }
            else if (selectedStores.Length == 1)
            {
                WhereFilterSql.Append("AND FFileStorage = @FileStorage ");
                paramList.Add(new SqlParam("@FileStorage", KDDbType.AnsiString, selectedStores[0]));
            }
            else if (selectedStores.Length >= 2)
            {
                WhereFilterSql.AppendFormat("AND FFileStorage IN ({0}) ", BuildInParamNames("@FileStorage", selectedStores, paramList, KDDbType.AnsiString));
            }

            // Both dates are inlined as short date strings. The range runs up to the midnight after
            // dateTo, so the whole of that day is included.
            WhereFilterSql.AppendFormat("AND FCreateTime >= CONVERT(DATETIME, '{0}') AND FCreateTime < CONVERT(DATETIME, '{1}') ", dateFrom.ToShortDateString(), dateTo.AddDays(1).ToShortDateString());
            // No bill types means no bill-type restriction beyond storage and dates.
            if (billTypes == null || !billTypes.Any())// 业务类型为空
            {
                return WhereFilterSql.ToString();
            }
            else if (billTypes.Count == 1)
            {
                WhereFilterSql.Append("AND FBillType = @FBillType ");
                // The single bill type id is read from the MulObjType_Id property of the first
                // element.
                paramList.Add(new SqlParam("@FBillType", KDDbType.String, billTypes[0]["MulObjType_Id"]));
            }
            else
            {
                // Up to 20 bill types get numbered parameters @FBillType0, @FBillType1 and so on,
                // and the trailing comma is swapped for a closing parenthesis; more go into one
                // varchar table parameter.
                if (billTypes.Count <= 20)
                {
                    WhereFilterSql.Append("AND FBillType IN (");
                    int billTypeIndex = 0;
                    foreach (DynamicObject billType in billTypes)
                    {
                        string billTypeParamName = "@FBillType" + billTypeIndex++;
                        WhereFilterSql.Append(billTypeParamName + ",");
                        paramList.Add(new SqlParam(billTypeParamName, KDDbType.String, ObjectUtils.GetString(billType["MulObjType_Id"])));
                    }
                    WhereFilterSql.Remove(WhereFilterSql.Length - 1, 1).Append(") ");
                }
                else
                {
                    WhereFilterSql.Append("AND FBillType IN ");
                    var billTypeList = billTypes.Select(a => a["MulObjType_Id"]);
                    string cardin = StringUtils.GetSqlWithCardinality(billTypeList.Distinct().Count(), "@FBillType", 2, true);
                    WhereFilterSql.Append(cardin);
                    paramList.Add(new SqlParam("@FBillType", KDDbType.udt_varchartable, billTypeList));
                }

            }
            return WhereFilterSql.ToString();
        }

        private static string BuildInParamNames(string prefix, IEnumerable<string> values, List<SqlParam> paramList, KDDbType dbType)
        {
            List<string> names = new List<string>();
            foreach (string value in values)
            {
                string name = prefix + names.Count;
                names.Add(name);
                paramList.Add(new SqlParam(name, dbType, value));
            }
            return string.Join(",", names);
        }
    }


}
