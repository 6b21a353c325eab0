/*
 * Maintains attachment data for business forms: it recomputes the stored attachment counts from
 * T_BAS_ATTACHMENT, fills file names and sizes into attachment data packages, lists top-level
 * storage folders, loads file records, moves attachments from a temporary bill id to a real one,
 * and checks file name length. The count upgrade walks each form's metadata entity by entity. For
 * each entity it resets the count fields and then writes fresh counts with a dialect MERGE in a
 * transaction of its own. For base data forms under type control, it then adds the counts of each
 * master row onto the rows that point at it. File info filling reads file ids from the rows and
 * takes KDFile objects first from the area cache, then from FindByIds, caching what it loaded.
 * Folder listing repeats a single-row query, each time excluding the folders already found.
 */
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.FileServer.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.FileServer.App.Core
{
    public partial class FileServerService : IFileServerService
    {
        /// <summary>
        /// 附件数升级
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formIds">业务对象标识集合</param>
        /// <returns></returns>
        public FileServiceResult UpgradeAttachmentCount(Context ctx, IEnumerable<string> formIds)
        {
            // Holds the table names whose counts were already reset in this call. A later entity
            // or form on the same table keeps its reset statement but gets a false filter, so
            // counts written earlier in the call are not wiped.
            var hashTable = new HashSet<string>();  // 已经执行过的附件数升级脚本表名集合
            // Collects the form ids that failed at any step, whatever the name says. An empty set
            // means success, and the ids are joined with commas into the result message.
            var executedFormIds = new HashSet<string>(); // 升级附件数失败的业务对象标识集合
            foreach (var formId in formIds)
            {
                FormMetadata meta = null;
                try
                {
                    // 加载业务对象元数据
                    meta = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true) as FormMetadata;
                    // A form without metadata counts as a failure but does not stop the remaining
                    // forms.
                    if (meta == null)
                    {
                        LoggerWithContext.Debug(ctx, "BOS", string.Format("标识为“{0}”的业务对象不存在表单元数据。", formId));
                        executedFormIds.Add(formId);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, "BOS", string.Format("标识为“{0}”的业务对象加载元数据失败。", formId), ex);
                    executedFormIds.Add(formId);
                    continue;
                }
                foreach (Entity entity in meta.BusinessInfo.Entrys)
                {
                    // Each entity is handled on its own, and the table of its first count field is
                    // taken as the table for all of its count fields.
                    var attaCountFields = entity.Fields.Where(a => a is AttachmentCountField).ToList();   // 本对象的所有附件数字段
                    if (!attaCountFields.Any())
                    {
                        continue;
                    }
                    var sqlTemplate = string.Empty; // 主sql
                    List<SqlParam> sqlParams = null; // 主sql参数
                    var items = new StringBuilder();    // 附件数字段合计
                    // Without a filter the reset sets every count field to 0 on every row of the
                    // table before the MERGE writes new counts. Rows with no attachments therefore
                    // end at 0.
                    var cleanBak = new StringBuilder($"UPDATE {attaCountFields[0].TableName} SET "); // 清空备份的附件数sql
                    attaCountFields.ForEach(field =>
                    {
                        // Fields with a blank field name are left out of both statements. For
                        // fields FA and FB the loop builds "FA = b.AttaCount,FB = b.AttaCount,"
                        // and "UPDATE T SET FA = 0,FB = 0,", and the trailing commas are trimmed
                        // below.
                        if (!field.FieldName.IsNullOrEmptyOrWhiteSpace())
                        {
                            items.Append(field.FieldName + " = b.AttaCount,");
                            cleanBak.Append(field.FieldName + " = 0,");
                        }
                    });

                    // No trailing comma means no field supplied a name, so there is nothing to set
                    // and the entity is skipped.
                    if (!items.ToString().EndsWith(",", StringComparison.OrdinalIgnoreCase))
                    {
                        Kingdee.BOS.Log.Logger.Debug("BOS", string.Format(
                            "“{0}”业务对象在“{1}”实体下的附件数字段名为空。", formId, entity.Name));
                        continue;
                    }
                    items = items.Remove(items.Length - 1, 1);
                    cleanBak = cleanBak.Remove(cleanBak.Length - 1, 1);
                    // Appending WHERE 1=0 turns the reset into a statement that touches no rows,
                    // while the MERGE still runs for this entity.
                    if (hashTable.Contains(attaCountFields[0].TableName))
                    {
                        cleanBak.Append(" WHERE 1=0");
                    }
                    else
                    {
                        hashTable.Add(attaCountFields[0].TableName);
                    }
                    switch (entity.ElementType)
                    {
                        // Header rows: attachments whose FEntryKey is a single space belong to the
                        // bill header and are counted per FINTERID. The key column is converted to
                        // text because FINTERID is stored as a string. For example, three header
                        // attachments with FINTERID '1001' give every count field of row 1001 the
                        // value 3.
                        case ElementType.EntityTypeMain:
                            // 数据库
                            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                            {
                                sqlTemplate =
$@"/*dialect*/MERGE INTO {attaCountFields[0].TableName} a 
  using(SELECT FINTERID, SUM(CASE WHEN FEntryKey = ' ' THEN 1 ELSE 0 END) AttaCount 
    FROM T_BAS_ATTACHMENT WHERE FBillType = @BillType GROUP BY FINTERID) b 
  ON (CONVERT(nvarchar(100), a.{meta.BusinessInfo.GetForm().PkFieldName}) = b.FINTERID) WHEN MATCHED THEN UPDATE SET {items};";
                                sqlParams = new List<SqlParam> { new SqlParam("@BillType", KDDbType.String, formId) };
                            }
                            // Oracle, KingbaseES and DM get the same statement with TO_CHAR and
                            // colon-prefixed parameters. Any other database type leaves
                            // sqlTemplate empty and sqlParams null.
                            if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.KingbaseES || ctx.DatabaseType == DatabaseType.DM)
                            {
                                sqlTemplate =
// TO_CHAR因为pkvalue是int32类型而FINTERID是nvarchar类型
$@"/*dialect*/ MERGE INTO {attaCountFields[0].TableName} A 
  USING(SELECT FINTERID, SUM(CASE WHEN FENTRYKEY = ' ' THEN 1 ELSE 0 END) ATTACOUNT 
    FROM T_BAS_ATTACHMENT WHERE FBILLTYPE = :BILLTYPE GROUP BY FINTERID) B 
  ON (TO_CHAR(A.{meta.BusinessInfo.GetForm().PkFieldName}) = B.FINTERID) WHEN MATCHED THEN UPDATE SET {items}";
                                sqlParams = new List<SqlParam> { new SqlParam(":BILLTYPE", KDDbType.String, formId) };
                            }
                            break;
                        // Entry rows: attachments whose FENTRYKEY equals this entity's key are
                        // counted per FENTRYINTERID and matched against the entry primary key
                        // converted to text.
                        case ElementType.EntityTypeDetail:
                        case ElementType.ExtEntryDetail:
                            // 数据库
                            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
                            {
                                sqlTemplate =
$@"/*dialect*/MERGE INTO {attaCountFields[0].TableName} a 
  using(SELECT  FENTRYINTERID, count(1) AS AttaCount 
    FROM T_BAS_ATTACHMENT WHERE FBillType = @BillType AND FENTRYKEY = @EntryKey GROUP BY FENTRYINTERID) b
  ON (b.FENTRYINTERID = CONVERT(nvarchar(100), a.{entity.EntryPkFieldName})) WHEN MATCHED THEN UPDATE SET {items};";
                                sqlParams = new List<SqlParam> {
                                        new SqlParam("@BillType", KDDbType.String, formId),
                                        new SqlParam("@EntryKey", KDDbType.String, entity.Key)
                                    };
                            }
                            if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.KingbaseES || ctx.DatabaseType == DatabaseType.DM)
                            {
                                sqlTemplate =
$@"/*dialect*/MERGE INTO {attaCountFields[0].TableName} A 
  USING(SELECT  FENTRYINTERID, COUNT(1) AS ATTACOUNT 
    FROM T_BAS_ATTACHMENT WHERE FBILLTYPE = :BILLTYPE AND FENTRYKEY = :ENTRYKEY GROUP BY FENTRYINTERID) B
  ON (B.FENTRYINTERID = TO_CHAR(A.{entity.EntryPkFieldName})) WHEN MATCHED THEN UPDATE SET {items}";
                                sqlParams = new List<SqlParam> {
                                        new SqlParam(":BillType", KDDbType.String, formId),
                                        new SqlParam(":EntryKey", KDDbType.String, entity.Key),
                                    };
                            }
                            break;
                        default:
                            break;
                    }
                    // The reset and the MERGE share one new transaction scope, which is completed
                    // only after both statements return. An exception skips Complete, marks the
                    // form failed and moves on to the next entity. Entities already processed stay
                    // as they were written.
                    try
                    {
                        // 执行sql
                        using (var ts = new KDTransactionScope(TransactionScopeOption.RequiresNew))
                        {
                            // 清空备份的附件数字段
                            DBUtils.Execute(ctx, cleanBak.ToString());
                            // 新升级算法
                            DBUtils.Execute(ctx, sqlTemplate, sqlParams);
                            ts.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(ctx, "BOS", string.Format("附件数升级，脚本“{0}”, “{1}”执行失败。", cleanBak, sqlTemplate), ex);
                        executedFormIds.Add(formId);
                        continue;
                    }
                }
                // 新升级算法结束
                if (!AddCreateOrgAttachmentCount(ctx, meta))
                {
                    executedFormIds.Add(formId);
                }
            }
            // The result fails when any form failed, and its message lists those form ids.
            return new FileServiceResult()
            {
                Success = executedFormIds.Count == 0,
                Message = string.Join(",", executedFormIds)
            };
        }

        /// <summary>
        /// Only forms whose form element has IsBaseDataTypeControl set are touched. Other forms, or
        /// a missing form, count as success without any SQL.
        /// </summary>
        private bool AddCreateOrgAttachmentCount(Context ctx, FormMetadata meta)
        {
            var form = meta.BusinessInfo.GetForm();
            if (form == null || !form.IsBaseDataTypeControl)
            {
                return true;
            }
            var sqlList = new List<SqlObject>();
            foreach (var entity in meta.BusinessInfo.Entrys)
            {
                var attaCountFields = entity.Fields.Where(a => a is AttachmentCountField).ToList();   // 本对象的所有附件数字段
                if (!attaCountFields.Any())
                {
                    continue;
                }
                // 附件数表
                var tableName = attaCountFields[0].TableName;
                // 附件数表用于关联的字段名与数据类型
                var pkFieldName = entity.EntryPkFieldName;
                var pkFieldDBType = entity.PkFieldType;

                // 基础资料当前内码字段名
                var userFieldName = form.MasterPKFieldName;

                var tailSql = new StringBuilder();
                // Self-MERGE on the count table: row A matches row B when A's master id equals B's
                // own key, A is not its own master, and every count field of B is above zero. A
                // then gets B's counts added. For example, master row 100 with 2 attachments and
                // row 200 whose master is 100 with 1 attachment leave row 200 at 3, while row 100
                // keeps 2.
                tailSql.AppendFormat("MERGE INTO {0} A USING {0} B ", tableName);
                tailSql.AppendFormat($"ON (A.{userFieldName} = B.{pkFieldName} AND A.{pkFieldName} <> A.{userFieldName} AND ");
                tailSql.Append(string.Join(" AND ", attaCountFields.Select(f => $"B.{f.FieldName} > 0").AsEnumerable()));
                tailSql.Append(")");
                tailSql.Append("WHEN MATCHED THEN UPDATE SET");
                // The counts are added to A's values rather than replacing them, so the result
                // depends on the reset and MERGE above running first in the same upgrade. Running
                // this statement again would add B's counts a second time.
                foreach (var f in attaCountFields)
                {
                    tailSql.AppendFormat(" A.{0} = A.{0} + B.{0},", f.FieldName);
                }
                // Removes the comma after the last SET item.
                tailSql.Remove(tailSql.Length - 1, 1);
                // Unlike the statements above, this one carries no dialect marker and no
                // parameters.
                sqlList.Add(new SqlObject(tailSql.ToString(), null));
            }
            try
            {
                // The statements of all entities go in one batch. Any exception logs every
                // statement and reports failure to the caller.
                DBUtils.ExecuteBatch(ctx, sqlList);
                return true;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS", string.Format("附件数升级，分配型基础资料脚本“{0}”执行失败。", string.Join("”，“", sqlList.Select(s => s.Sql))), ex);
                return false;
            }
        }
        /// <summary>
        /// 尝试将使用中的附件服务器置为不可用
        /// </summary>
        public void DisableFileService(Context ctx)
        {
            // Every file server row is marked unused but enabled, and every storage service row is
            // marked unused. The config version is updated next, and Complete is called only after
            // that update returns.
            using (var ts = new KDTransactionScope(TransactionScopeOption.RequiresNew))
            {
                var sqls = new List<string>();
                sqls.Add("UPDATE T_BAS_FileServerInfo SET FUsed = 0, FEnable = 1 WHERE 1 = 1");
                sqls.Add("UPDATE T_Meta_StorageService SET FUsed = 0 WHERE 1 = 1");
                DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);

                UpdateFileServerConfigVersion(ctx);
                ts.Complete();
            }
        }
        /// <summary>
        /// 为附件数据包添加文件信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="businessInfo">单据模型</param>
        /// <param name="dynObjs">附件对象数组</param>
        public void SetDynamicObjectFileInfos(Context ctx, BusinessInfo businessInfo, DynamicObjectCollection dynObjs)
        {
            // 当前并没有文件字段，直接退出
            if (businessInfo == null || dynObjs == null || dynObjs.Count <= 0)
            {
                return;
            }
            // Only attachment fields bound to an entity and having a file info property can
            // receive file details. Without any such field, nothing is loaded.
            var attachFields = businessInfo.GetFieldList().OfType<AttachmentField>().Where(attachField => attachField.Entity != null && attachField.FileInfosRefProperty != null).ToList();
            if (attachFields.Count <= 0)
            {
                return;
            }

            // The parsed set is read by entity key in both passes below.
            Kingdee.BOS.Core.ExtendedDataEntitySet dataSet = CreateExtendedDataEntitySet(businessInfo, dynObjs);
            List<string> fileIds = new List<string>();
            //提取文件ID
            foreach (var attachField in attachFields)
            {
                //从数据对象中提取当前需要处理的数据包
                var rows = dataSet.FindByEntityKey(attachField.EntityKey);
                if (rows != null && rows.Length > 0)
                {
                    foreach (var varRow in rows)
                    {
                        var activeRow = varRow.DataEntity;
                        // The field's value is the file id, and blank values are skipped.
                        var fieldId = attachField.DynamicProperty.GetValueFast(activeRow);
                        if (!fieldId.IsNullOrEmptyOrWhiteSpace())
                        {
                            fileIds.Add(fieldId.ToString());
                        }
                    }
                }
            }
            // Duplicate ids are removed so each file is looked up once, even when several rows
            // share it.
            fileIds = fileIds.Distinct().ToList();
            if (fileIds.Count == 0)
            {
                return;
            }

            List<KDFile> kdFileInfos = GetKdFilesFromCache(ctx, fileIds);
            // 缓存中未找到的文件，从数据库加载并写入缓存
            var notCacheIds = fileIds.Where(a => kdFileInfos.Count(b => b.ID == a) == 0).ToList();
            if (notCacheIds.Count > 0)
            {
                var dbFiles = FindByIds(ctx, notCacheIds);
                kdFileInfos.AddRange(dbFiles);
                SetKdFilesCache(ctx, dbFiles);
            }

            #region 最后从数据库加载附件信息 
            if (attachFields.Count > 0)
            {
                // Second pass: with all KDFile objects gathered, each row of each field gets its
                // file details.
                foreach (var x in attachFields)
                {
                    //从数据对象中提取当前需要处理的数据包
                    var rows = dataSet.FindByEntityKey(x.EntityKey);
                    if (rows != null && rows.Length > 0)
                    {
                        foreach (var y in rows)
                        {
                            var activeRow = y.DataEntity;
                            LoadAttachmentFileInfo(x, activeRow, kdFileInfos);
                        }
                    }
                }
            }
            #endregion
        }

        private Kingdee.BOS.Core.ExtendedDataEntitySet CreateExtendedDataEntitySet(BusinessInfo businessInfo, DynamicObjectCollection dynObjs)
        {
            Kingdee.BOS.Core.ExtendedDataEntitySet dataEntitySet = new Kingdee.BOS.Core.ExtendedDataEntitySet();
            // Parses the packages against the model, so rows can then be found by entity key.
            dataEntitySet.Parse(dynObjs, businessInfo);
            return dataEntitySet;
        }

        /// <summary>
        /// 尝试从缓存中加载文件对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fileIds"></param>
        /// <returns></returns>
        private List<KDFile> GetKdFilesFromCache(Context ctx, List<string> fileIds)
        {
            var result = new List<KDFile>();
            fileIds.ForEach(fileId =>
            {
                // Entries are stored under the context's area key, region GetKdFilesFromCache,
                // with the key "kdFile" plus the id. SetKdFilesCache writes the same key shape, so
                // the two must change together. Entries that are absent or not a KDFile are
                // skipped, so the result can be shorter than fileIds.
                var cacheObj = CacheUtil.GetCache(ctx.GetAreaCacheKey(), "GetKdFilesFromCache", "kdFile" + fileId);
                if (cacheObj is KDFile)
                {
                    result.Add(cacheObj as KDFile);
                }
            });
            return result;
        }
        /// <summary>
        /// 缓存文件对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdFiles"></param>
        private void SetKdFilesCache(Context ctx, List<KDFile> kdFiles)
        {
            kdFiles.ForEach(kdFile =>
            {
                CacheUtil.SetCache(ctx.GetAreaCacheKey(), "GetKdFilesFromCache", "kdFile" + kdFile.ID, kdFile);
            });
        }

        /// <summary>
        /// 从数据库加载附件信息
        /// </summary>
        /// <param name="attachField"></param>
        /// <param name="activeRow"></param>
        /// <param name="kdFileInfos"></param>
        private void LoadAttachmentFileInfo(AttachmentField attachField, DynamicObject activeRow, List<KDFile> kdFileInfos)
        {
            // The id is read again from the row. The row is left unchanged when the id is blank,
            // when it is absent from kdFileInfos, or when the file info property does not hold a
            // collection.
            var fieldId = attachField.DynamicProperty.GetValueFast(activeRow);
            if (fieldId.IsNullOrEmptyOrWhiteSpace()) return;
            var kdFile = kdFileInfos.FirstOrDefault(a => a.ID == fieldId.ToString());
            if (kdFile == null)
            {
                return;
            }
            if (attachField.FileInfosRefProperty.GetValue(activeRow) is DynamicObjectCollection attachInfoCol)
            {
                DynamicObject attachFileInfo = new DynamicObject(attachField.FileInfoObjectType);
                attachFileInfo["FileID"] = fieldId;
                attachFileInfo["FileName"] = kdFile.Name;
                attachFileInfo["FileSize"] = kdFile.FileSize;
                // Each call appends a new entry rather than replacing existing ones.
                attachInfoCol.Add(attachFileInfo);
            }
        }

        /// <summary>
        /// Collects the distinct first path segments of the files stored under connConfig. Each
        /// call to GetAwsStorageDir excludes the folders found so far, so the loop ends on an empty
        /// answer or after 20 folders. For example, the paths "a/1.pdf" and "b/2.pdf" give "a",
        /// then "b", then empty, so the list is a and b. A connConfig of zero or less returns an
        /// empty list without querying.
        /// </summary>
        public List<string> GetAwsStorageDirs(Context ctx, int connConfig)
        {
            var result = new List<string>();
            if (connConfig <= 0)
            {
                return result;
            }
            var dir = GetAwsStorageDir(ctx, connConfig, result);
            while (!dir.IsNullOrEmptyOrWhiteSpace())
            {
                result.Add(dir);
                if (result.Count >= 20) break;
                dir = GetAwsStorageDir(ctx, connConfig, result);
            }
            return result.Distinct().ToList();
        }
        private string GetAwsStorageDir(Context ctx, int connConfig, List<string> dirs)
        {
            // Paths that are null, a single space or without a folder are excluded.
            var sql = @"/*dialect*/SELECT TOP 1 FLOCATIONPATH FROM T_BAS_FILESERVERFILEINFO 
WHERE FFILESTORAGE = @FFILESTORAGE AND FLOCATIONPATH <> ' ' AND FLOCATIONPATH IS NOT NULL AND FLOCATIONPATH LIKE '%/%' ";
            if (dirs.Count > 0)
            {
                var builder = new StringBuilder();
                foreach (string str in dirs)
                {
                    // Each known folder adds a case-sensitive NOT LIKE 'folder/%' condition with
                    // its single quotes doubled, and the last " AND " (five characters) is
                    // trimmed. With "a" and "b" already found, the filter becomes (... NOT LIKE
                    // 'a/%' AND ... NOT LIKE 'b/%').
                    builder.AppendFormat("FLOCATIONPATH COLLATE Chinese_PRC_CS_AS NOT LIKE '{0}/%' AND ", str.Replace("'", "''"));
                }
                builder.Remove(builder.Length - 5, 5);
                sql = string.Format("{0} AND ({1})", sql, builder);
            }
            var tmpPath = string.Empty;
            SqlParam sqlParam = new SqlParam("@FFILESTORAGE", KDDbType.Int32, connConfig);
            // Other databases accept neither this collation name nor TOP, so for them the clause is
            // removed and the statement is left to the usual translation.
            if (!DbQueryUtils.IsSqlServerDb(ctx))
            {
                sql = sql.Replace(" COLLATE Chinese_PRC_CS_AS", string.Empty).Replace("/*dialect*/", string.Empty);
            }
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, sqlParam))
            {
                // Only the first returned row is read. No ORDER BY is given, so which row comes
                // back is not fixed.
                if (dataReader.Read())
                {
                    tmpPath = ObjectUtils.GetString(dataReader[0]);
                }
            }
            if (tmpPath.IsNullOrEmptyOrWhiteSpace()) return string.Empty;
            var splitPath = tmpPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            // A path with fewer than two segments has no folder part, and an empty return ends the
            // caller's loop. For example, "docs/a/x.pdf" gives "docs", while "/x.pdf" gives empty.
            if (splitPath.Length < 2) return string.Empty;
            return splitPath[0];
        }

        /// <summary>
        /// 从系统表T_BAS_FILESERVERFILEINFO加载文件信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fileIds">附件文件Id集合</param>
        /// <returns>The attachment file infos.</returns>
        public DynamicObject[] LoadFileInfos(Context ctx, string[] fileIds)
        {
            // 该方法是给系统使用的不需要支持有权限控制的对象
            if (fileIds == null || fileIds.Length <= 0)
            {
                // Null or empty input returns null, not an empty array.
                return null;
            }
            IDBService service = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            // Up to 20 ids are inlined as quoted literals with single quotes doubled. For example,
            // a and b'c give IN ('a','b''c').
            if (fileIds.Length <= 20)
            {
                string fileIdsString = string.Join("','", fileIds.Select(id => id?.Replace("'", "''")));
                string sqlSelect = $@"SELECT FFILEID,FFILESERVERDIRID,FFILENAME,FLOCATIONPATH,FRELATIVEPATH,FCREATEDATE,FCREATORID,FFILESIZE,
  FISCOMPLETED,FSWFLOCATIONPATH,FSWFCOUNT,FFILESTORAGE,FFILESERVERID,FPREVIEWFILEPATH,FTHUMBNAILID 
  FROM T_BAS_FILESERVERFILEINFO WHERE FFILEID IN ('{fileIdsString}')";
                var dynamicObjectV2 = service.ExecuteDynamicObject(ctx, sqlSelect);
                return dynamicObjectV2.ToArray();
            }
            else // 分批查
            {
                // Larger lists are deduplicated and passed as one table-valued parameter.
                // GetSqlWithCardinality builds the fragment that follows IN and reads that
                // parameter.
                fileIds = fileIds.Distinct().ToArray();
                var fileStringFormat = StringUtils.GetSqlWithCardinality(fileIds.Length, "@FFILEID", 2, true);
                SqlParam sqlParam = new SqlParam("@FFILEID", KDDbType.udt_varchartable, fileIds);
                var sqlSelect = $@"SELECT FFILEID,FFILESERVERDIRID,FFILENAME,FLOCATIONPATH,FRELATIVEPATH,FCREATEDATE,FCREATORID,FFILESIZE,
  FISCOMPLETED,FSWFLOCATIONPATH,FSWFCOUNT,FFILESTORAGE,FFILESERVERID,FPREVIEWFILEPATH,FTHUMBNAILID 
  FROM T_BAS_FILESERVERFILEINFO WHERE FFILEID IN {fileStringFormat}";
                var dynamicObjectV2 = service.ExecuteDynamicObject(ctx, sqlSelect, null, null, CommandType.Text, sqlParam);
                return dynamicObjectV2.ToArray();
            }
        }

        /// <summary>
        /// Moves the attachments of form formId from tempBillInterId to pkValue. For example, rows
        /// with FBillType formId and FInterId 'tmp1' get FInterId '1001'. Rows of other forms with
        /// the same temporary id are not changed.
        /// </summary>
        public void UpdateBillInterId(Context ctx, string pkValue, string tempBillInterId, string formId)
        {
            try
            {
                // The argument checks throw inside the try, so they are logged with all three
                // values and then rethrown, like database errors.
                if (pkValue.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new KDException("BOS", "Update BillInterId error, pkValue is empty.");
                }
                if (tempBillInterId.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new KDException("BOS", "Update BillInterId error, tempBillInterId is empty.");
                }
                if (formId.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new KDException("BOS", "Update BillInterId error, formId is empty.");
                }
                string sql = "UPDATE T_BAS_Attachment SET FInterId = @FInterId1 WHERE FBillType = @FBillType AND FInterId = @FInterId2";
                List<SqlParam> lstParams = new List<SqlParam>();
                lstParams.Add(new SqlParam("@FInterId1", KDDbType.String, pkValue));
                lstParams.Add(new SqlParam("@FBillType", KDDbType.String, formId));
                lstParams.Add(new SqlParam("@FInterId2", KDDbType.String, tempBillInterId));
                DBUtils.Execute(ctx, sql, lstParams);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Update BillInterId error, pkValue={0}, tempBillInterId={1}, formId={2}",
                    pkValue, tempBillInterId, formId);
                LoggerWithContext.Error(ctx, "BOS", msg, ex);
                throw;
            }
        }

        public FileServiceResult ValidateFileName(Context ctx, string fileName)
        {
            FileServiceResult result = new CheckFileServiceResult();
            // Names over 120 characters fail with a localized message that contains the name.
            // Null, empty and names of exactly 120 characters pass.
            if (!string.IsNullOrEmpty(fileName) && fileName.Length > 120)
            {
                result.Message = string.Format($"{ResManager.LoadKDString("{0}的文件名过长.", "014006030027501")}", fileName);
            }
            else
                result.Success = true;
            return result;
        }
    }
}
