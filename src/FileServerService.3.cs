/*
 * Gathers the data behind moving stored files between storage back ends. It reads the store-type
 * and connection choices, counts the files a move would touch, and records the outcome of a move.
 * The Load methods read metadata rows into EnumObject lists for selection controls and return a
 * lookup keyed by value or id. The Get…TransInfo methods count candidate files per group with
 * parameterized queries; GetFileConnIdsSql supplies a predicate over connection ids. After the
 * files are uploaded, the Update methods write the new locations, each inside one
 * KDTransactionScope so every statement of a call commits or none does.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Runtime.Remoting.Messaging;
using System.Transactions;

namespace Kingdee.BOS.FileServer.App.Core
{
    public partial class FileServerService : IFileServerService
    {
        /// <summary>
        /// Returns a map from each store value to its localized caption. It also fills two enum
        /// lists from the form enum items of one fixed form id, ordered by FSeq.
        /// </summary>
        public Dictionary<string, string> LoadTargetStore(Context ctx, out EnumObject storeTypeEnumObjs, out EnumObject targetStoreEnumObjs)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            storeTypeEnumObjs = new EnumObject();
            targetStoreEnumObjs = new EnumObject();
            // The target list starts with a blank item, so the control can show "no target" before
            // any real store.
            targetStoreEnumObjs.Items.Add(new EnumItem
            {
                EnumId = string.Empty,
                Value = string.Empty,
                Seq = 0,
                Caption = new LocaleValue(string.Empty, ctx.UserLocale.LCID)
            });
            // Only valid items (FInvalid = 0) whose caption row matches the user's LCID are read,
            // so a store with no caption in that locale is missing from all three outputs.
            string text = "select A.FEnumId, A.FValue, A.FSeq, B.FCaption \r\nfrom T_META_FormEnumItem A join T_META_FormEnumItem_L B \r\non A.FEnumId = B.FEnumId and A.FInvalid = 0 and A.Fid = '5f910924-50c4-4c1b-8fd6-d006ef9d2aac' and B.FLocaleId = @FlocaleId \r\norder by A.FSeq";
            SqlParam sqlParam = new SqlParam("@FlocaleId", KDDbType.Int32, ctx.UserLocale.LCID);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, text, sqlParam))
            {
                while (dataReader.Read())
                {
                    string text2 = dataReader["FEnumId"].ToString();
                    string text3 = dataReader["FValue"].ToString();
                    int @int = DBReaderUtils.GetInt(dataReader, "FSeq");
                    string text4 = dataReader["FCaption"].ToString();
                    // The caption map takes every row, including the items the lists below leave
                    // out; a repeated FValue keeps the caption of the last row.
                    dictionary[text3] = text4;
                    // This enum id goes into neither list but stays in the caption map.
                    if (!(text2 == "81aff423-970d-435f-af31-c72a17549c46"))
                    {
                        EnumItem item = new EnumItem
                        {
                            EnumId = text2,
                            Value = text3,
                            Seq = @int,
                            Caption = new LocaleValue(text4, ctx.UserLocale.LCID)
                        };
                        // This enum id may be a source store type but not a target, so it goes
                        // into storeTypeEnumObjs only.
                        if (!string.Equals(text2, "017785c6-1ac9-49cd-81ad-673b6860547d", StringComparison.OrdinalIgnoreCase))
                        {
                            targetStoreEnumObjs.Items.Add(item);
                        }
                        storeTypeEnumObjs.Items.Add(item);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Lists the storage-service connections of one service class, adds them to connConfEnumObj
        /// in FId order and returns each connection's decoded kernel XML keyed by FId.
        /// </summary>
        public Dictionary<string, string> LoadCloudStorageConnConfigObj(Context ctx, string fileServiceClassName, ref EnumObject connConfEnumObj)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Seq numbers the added items 0, 1, 2… in read order. It does not carry on from items
            // already in connConfEnumObj.
            int num = 0;
            string text = "select FId, FClassName, FUsed, FKernelXml from T_Meta_StorageService \r\nwhere FId <> '-111111' and FClassName = @FClassName order by FId";
            SqlParam sqlParam = new SqlParam("@FClassName", KDDbType.String, fileServiceClassName);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, text, sqlParam))
            {
                while (dataReader.Read())
                {
                    string text2 = dataReader["FId"].ToString();
                    string text3 = dataReader["FClassName"].ToString();
                    string text4 = dataReader["FUsed"].ToString();
                    // The caption reads "id：class （label）". The label is the localized disabled
                    // text when FUsed is "0" and the enabled text for any other value.
                    string value = string.Format("{0}：{1} （{2}）", text2, text3, (text4 == "0") ? ResManager.LoadKDString("禁用", "002014030037693", SubSystemType.BOS) : ResManager.LoadKDString("启用", "002014030004624", SubSystemType.BOS));
                    string text5 = dataReader["FKernelXML"].ToString();
                    EnumItem item = new EnumItem
                    {
                        EnumId = text2,
                        Value = text2,
                        Seq = num++,
                        Caption = new LocaleValue(value, ctx.UserLocale.LCID)
                    };
                    connConfEnumObj.Items.Add(item);
                    // The stored value is wrapped in <xml> tags. Those are removed before
                    // EncryptDecryptUtil.Decode, and the decoded object is turned back into a
                    // string.
                    text5 = text5.Replace("<xml>", "").Replace("</xml>", "");
                    object encodeString = EncryptDecryptUtil.Decode(text5);
                    text5 = ObjectUtils.Object2String(encodeString);
                    // Dictionary.Add throws if the query returns the same FId twice.
                    dictionary.Add(text2, text5);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Lists every file-server connection. Each one becomes an enum item with a readable URL
        /// caption and a FileServerConArg keyed by FId.
        /// </summary>
        public Dictionary<string, FileServerConArg> LoadFileServerConnConfigObj(Context ctx, ref EnumObject connConfEnumObj)
        {
            Dictionary<string, FileServerConArg> dictionary = new Dictionary<string, FileServerConArg>();
            int num = 0;
            string text = "select FId, FScheme, FFileServerHost, FPort, FVirdir, FUsed, FEnable \r\nfrom T_BAS_FileServerInfo order by FId";
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, text))
            {
                while (dataReader.Read())
                {
                    string text2 = dataReader["FId"].ToString();
                    string text3 = dataReader["FScheme"].ToString();
                    string text4 = dataReader["FFileServerHost"].ToString();
                    // The port is trimmed so that a blank port counts as empty, and the caption
                    // then leaves out the ":port" part.
                    string text5 = dataReader["FPort"].ToString().Trim();
                    string text6 = dataReader["FVirdir"].ToString();
                    string text7 = dataReader["FUsed"].ToString();
                    string text8 = dataReader["FEnable"].ToString();
                    string value = string.Format("{0}：{1}://{2}{3}/{4}/ （{5}，{6}）", new object[]
                    {
                        text2,
                        text3,
                        text4,
                        (text5 == string.Empty) ? text5 : (":" + text5),
                        text6,
                        (text7 == "0") ? ResManager.LoadKDString("非默认", "002014030037698", SubSystemType.BOS) : ResManager.LoadKDString("默认", "002014030023073", SubSystemType.BOS),
                        (text8 == "0") ? ResManager.LoadKDString("不禁用", "002014030037699", SubSystemType.BOS) : ResManager.LoadKDString("禁用", "002014030037693", SubSystemType.BOS)
                    });
                    connConfEnumObj.Items.Add(new EnumItem
                    {
                        EnumId = text2,
                        Value = text2,
                        Seq = num++,
                        Caption = new LocaleValue(value, ctx.UserLocale.LCID)
                    });
                    dictionary.Add(text2, new FileServerConArg(ctx)
                    {
                        Scheme = text3,
                        FileServerHost = text4,
                        Port = text5,
                        VirDir = text6
                    });
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Counts the attachments still to be moved to the selected connection, as (bill type,
        /// current storage, count) tuples.
        /// </summary>
        public List<Tuple<string, string, int>> GetCalculateTransInfo(Context ctx, string selectedStore, string selectedConn, Tuple<string[], DateTime, DateTime, DynamicObjectCollection> filterParams)
        {
            List<Tuple<string, string, int>> list = new List<Tuple<string, string, int>>();
            List<SqlParam> list2;
            // GetAllWhereFilterSql turns the filter tuple into a WHERE fragment and fills list2
            // with the parameters it needs.
            string whereFilterSql = GetAllWhereFilterSql(filterParams, out list2);
            // An attachment is skipped if its file-info row already points at the selected
            // connection, except when FFileStorage is '0'. Store "1" compares FFileServerId, any
            // other store compares FFileStorage. Rows with a null attachment name or storage are
            // not counted.
            string sql = string.Format("SELECT FBillType, FFileStorage, COUNT(1) AS FileCount FROM T_BAS_Attachment A \r\nWHERE {0} AND NOT EXISTS (\r\n  SELECT FFileId FROM T_BAS_FileServerFileInfo B \r\n  WHERE A.FFileId = B.FFileId AND A.FFileStorage <> '0' AND B.{1} = @SelectedConn) AND FAttachmentName IS NOT NULL \r\nAND FFileStorage IS NOT NULL GROUP BY FBillType, FFileStorage", whereFilterSql, StringUtils.EqualsIgnoreCase(selectedStore, "1") ? "FFileServerId" : "FFileStorage");
            // selectedConn must be numeric; Convert.ToInt32 throws on any other text.
            list2.Add(new SqlParam("@SelectedConn", KDDbType.Int32, Convert.ToInt32(selectedConn)));
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, list2))
            {
                while (dataReader.Read())
                {
                    string text = dataReader["FBillType"].ToString();
                    string text2 = dataReader["FFileStorage"].ToString();
                    int @int = DBReaderUtils.GetInt(dataReader, "FileCount");
                    list.Add(new Tuple<string, string, int>(text, text2, @int));
                }
            }
            return list;
        }

        /// <summary>
        /// Counts file-info rows that have no attachment row, limited to the creation-date range
        /// and to the connections of the requested store types. The counts are grouped by the
        /// storage plugin's FVALUE.
        /// </summary>
        public Dictionary<string, int> GetFielFieldTransInfo(Context ctx, string selectedStore, string selectedConn, FileTransferFilterParams filterParams)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            string fileConnIdsSql = GetFileConnIdsSql(ctx, selectedStore, selectedConn, filterParams.StoreTypes);
            // The upper bound is DateEnd plus one day, exclusive. With DateEnd on the 10th, rows
            // up to just before the 11th count, so the whole last day is included.
            string text = string.Format("SELECT StoSer.FVALUE, COUNT(1) AS FileCount\r\n  FROM (SELECT * FROM T_BAS_FileServerFileInfo F \r\n    WHERE FCREATEDATE >= CONVERT(DATETIME, '{0}') AND FCREATEDATE < CONVERT(DATETIME, '{1}') \r\n      AND ({2}) AND NOT EXISTS (SELECT FFileId FROM T_BAS_Attachment A WHERE A.FFILEID = F.FFILEID)) F \r\n  LEFT JOIN (SELECT S.FID AS FID, P.FVALUE AS FVALUE FROM T_Meta_StorageService S \r\n    INNER JOIN T_BAS_StorageServicePlugIn P ON S.FCLASSNAME = P.FSTORAGESERVICECLASS AND S.FID <> '-111111') StoSer\r\n  ON F.FFILESTORAGE = StoSer.FID \r\n  GROUP BY FVALUE", filterParams.DateStart.ToShortDateString(), filterParams.DateEnd.AddDays(1).ToShortDateString(), fileConnIdsSql);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, text))
            {
                while (dataReader.Read())
                {
                    string @string = ObjectUtils.GetString(dataReader["FVALUE"]);
                    // Rows that join no storage service come back with a null FVALUE and are
                    // counted under "1", the value GetFileConnIdsSql gives file-server
                    // connections.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(@string))
                    {
                        @string = "1";
                    }
                    dictionary[@string] = DBReaderUtils.GetInt(dataReader, "FileCount");
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Counts, for each source directory, the files of connection connConfig whose location
        /// path starts with that directory. The result is keyed by directory.
        /// </summary>
        public Dictionary<string, int> GetAwsDirMoveTransInfo(Context ctx, int connConfig, FileTransferFilterParams filterParams)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            // With no source directories the result is an empty dictionary.
            if (filterParams.SourceAwsDirs != null && filterParams.SourceAwsDirs.Length > 0)
            {
                string[] sourceAwsDirs = filterParams.SourceAwsDirs;
                for (int i = 0; i < sourceAwsDirs.Length; i++)
                {
                    // A source equal to the target, ignoring case, is skipped, since there would
                    // be nothing to move.
                    if (!StringUtils.EqualsIgnoreCase(sourceAwsDirs[i], filterParams.TargetAwsDir))
                    {
                        // The prefix match uses a case-sensitive collation on SQL Server. On other
                        // databases that clause is removed, so the database's own collation
                        // decides case.
                        string sql = "/*dialect*/SELECT COUNT(1) FileCount FROM T_BAS_FILESERVERFILEINFO \r\nWHERE FFILESTORAGE = @FFILESTORAGE AND FLOCATIONPATH COLLATE Chinese_PRC_CS_AS LIKE @FLOCATIONPATH";
                        if (!DbQueryUtils.IsSqlServerDb(ctx))
                        {
                            sql = sql.Replace(" COLLATE Chinese_PRC_CS_AS", string.Empty);
                        }
                        List<SqlParam> param = new List<SqlParam>
                        {
                            new SqlParam("@FFILESTORAGE", KDDbType.Int32, connConfig),
                            new SqlParam("@FLOCATIONPATH", KDDbType.String, sourceAwsDirs[i] + "%")
                        };
                        using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, param))
                        {
                            if (dataReader.Read())
                            {
                                dictionary[sourceAwsDirs[i]] = DBReaderUtils.GetInt(dataReader, "FileCount");
                            }
                        }
                    }
                }
            }
            return dictionary;
        }

        private static string BuildInParamNames(string prefix, IEnumerable<string> values, KDDbType dbType, List<SqlParam> sqlParams)
        {
            List<string> names = new List<string>();
            foreach (string value in values)
            {
                string name = prefix + names.Count;
                names.Add(name);
                sqlParams.Add(new SqlParam(name, dbType, value));
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// Builds a WHERE predicate over FFileServerId and FFileStorage. It matches every
        /// connection of the given store types except the selected one.
        /// </summary>
        private string GetFileConnIdsSql(Context ctx, string selectedStore, string selectedConn, string[] storeTypes)
        {
            List<SqlParam> storeTypeParams = new List<SqlParam>();
            // Storage-service connections take their plugin FVALUE as store type. File-server
            // connections are given the constant 1, so both kinds can be filtered by one IN list.
            string sql = string.Format("SELECT * FROM\r\n  (SELECT S.FID, P.FVALUE FROM T_Meta_StorageService S \r\n    INNER JOIN T_BAS_StorageServicePlugIn P ON S.FCLASSNAME = P.FSTORAGESERVICECLASS AND S.FID <> '-111111'\r\n  UNION ALL\r\n  SELECT FID, 1 FVALUE FROM T_BAS_FileServerInfo) T\r\nWHERE FVALUE IN ({0})", BuildInParamNames("@StoreType", storeTypes, KDDbType.String, storeTypeParams));
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, storeTypeParams))
            {
                while (dataReader.Read())
                {
                    string @string = ObjectUtils.GetString(dataReader["FVALUE"]);
                    string string2 = ObjectUtils.GetString(dataReader["FID"]);
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(@string) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(string2))
                    {
                        list.Add(new Tuple<string, string>(string2, @string));
                    }
                }
            }
            // Only the first row matching both the selected connection and the store is removed.
            // If none matches, FirstOrDefault gives null and Remove changes nothing.
            list.Remove(list.FirstOrDefault(delegate (Tuple<string, string> a)
            {
                return StringUtils.EqualsIgnoreCase(a.Item1, selectedConn) && StringUtils.EqualsIgnoreCase(a.Item2, selectedStore);
            }));
            List<string> fsConnList = new List<string>();
            List<string> cloudConnList = new List<string>();
            // Store type "1" means a file-server id, matched on FFileServerId. Every other type is
            // a storage-service id, matched on FFileStorage.
            list.ForEach(delegate (Tuple<string, string> a)
            {
                if (StringUtils.EqualsIgnoreCase(a.Item2, "1"))
                {
                    fsConnList.Add(a.Item1);
                    return;
                }
                cloudConnList.Add(a.Item1);
            });
            StringBuilder stringBuilder = new StringBuilder();
            if (fsConnList.Count == 1)
            {
                // The ids are read from the database and written straight into the SQL text, not
                // passed as parameters.
                stringBuilder.AppendFormat(" FFileServerId = {0} ", fsConnList[0]);
            }
            else if (fsConnList.Count >= 2)
            {
                stringBuilder.AppendFormat(" FFileServerId IN ({0}) ", string.Join(",", fsConnList));
            }
            // Both parts are joined with OR. For example, file server 3 and cloud 5 and 7 give "
            // FFileServerId = 3 OR  FFileStorage IN (5,7) ".
            if (cloudConnList.Count > 0 && stringBuilder.Length > 0)
            {
                stringBuilder.Append("OR ");
            }
            if (cloudConnList.Count == 1)
            {
                stringBuilder.AppendFormat(" FFileStorage = {0} ", cloudConnList[0]);
            }
            else if (cloudConnList.Count >= 2)
            {
                stringBuilder.AppendFormat(" FFileStorage IN ({0}) ", string.Join(",", cloudConnList));
            }
            if (stringBuilder.Length <= 0)
            {
                // With no connection left, the predicate is "1 = 0", so the outer query matches no
                // rows.
                stringBuilder.Append(" 1 = 0 ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For each successful upload of a database-stored attachment, points the T_BAS_Attachment
        /// row (keyed by the result's FID) at the new file id and storage. All updates run in one
        /// transaction.
        /// </summary>
        public void UpdateDatabaseStorageTransfer(Context ctx, int storageType, Dictionary<string, FileServiceResult> operateResults)
        {
            List<SqlObject> list = new List<SqlObject>();
            foreach (KeyValuePair<string, FileServiceResult> keyValuePair in operateResults)
            {
                if (keyValuePair.Value.Success)
                {
                    FileUploadResult fileUploadResult = keyValuePair.Value as FileUploadResult;
                    string sql = "UPDATE T_BAS_Attachment SET FFileId = @FFileId, FFileStorage = @FFileStorage WHERE FID = @FID";
                    List<SqlParam> list2 = new List<SqlParam>
                    {
                        new SqlParam("@FFileId", KDDbType.AnsiString, fileUploadResult.FileId),
                        new SqlParam("@FFileStorage", KDDbType.String, storageType),
                        new SqlParam("@FID", KDDbType.Int32, keyValuePair.Key)
                    };
                    list.Add(new SqlObject(sql, list2));
                }
            }
            // If no upload succeeded, no transaction is opened.
            if (!list.Any<SqlObject>())
            {
                return;
            }

            using (KDTransactionScope kdtransactionScope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                DBUtils.ExecuteBatch(ctx, list);
                kdtransactionScope.Complete();
            }
        }

        /// <summary>
        /// The same as the full overload, without preview-file results.
        /// </summary>
        public void UpdateFileServiceStorageTransfer(Context ctx, int storageType, int fileServiceId, Dictionary<string, FileServiceResult> operateResults, Dictionary<string, FileServiceResult> swfOperateResults)
        {
            UpdateFileServiceStorageTransfer(ctx, storageType, fileServiceId, operateResults, swfOperateResults, null);
        }

        /// <summary>
        /// Records a finished move to a file service: it snapshots the old file-info rows into the
        /// transfer history, sets the new storage type on the attachments, then writes the new
        /// locations. Failed entries are ignored.
        /// </summary>
        public void UpdateFileServiceStorageTransfer(Context ctx, int storageType, int fileServiceId, Dictionary<string, FileServiceResult> operateResults, Dictionary<string, FileServiceResult> swfOperateResults, Dictionary<string, FileServiceResult> previewFileOperateResults)
        {
            List<KeyValuePair<string, FileServiceResult>> successRecord = operateResults.Where(delegate (KeyValuePair<string, FileServiceResult> a)
            {
                return a.Value.Success;
            }).ToList<KeyValuePair<string, FileServiceResult>>();
            if (successRecord.Count <= 0)
            {
                return;
            }
            List<SqlParam> list = new List<SqlParam>();
            string arg;
            // Up to 20 ids use one named parameter each. More than that go as a single
            // table-valued parameter with the IN fragment built by GetSqlWithCardinality.
            if (successRecord.Count <= 20)
            {
                arg = string.Format("({0})", BuildInParamNames("@FFileId", successRecord.Select(delegate (KeyValuePair<string, FileServiceResult> a)
                {
                    return a.Key;
                }), KDDbType.AnsiString, list));
            }
            else
            {
                arg = StringUtils.GetSqlWithCardinality(successRecord.Count, "@FFileId", 2, true);
                list.Add(new SqlParam("@FFileId", KDDbType.udt_varchartable, successRecord.Select(delegate (KeyValuePair<string, FileServiceResult> a)
                {
                    return a.Key;
                }).ToArray<string>()));
            }
            DateTime dateTime = new DateTime(1900, 1, 2);
            // The batch start time comes from the logical call context slot "TransFileBatch". When
            // that slot holds no DateTime, the fixed 1900-01-02 value is used. The time is logged
            // and stored with every history row.
            DateTime? dateTime2 = CallContext.GetData("TransFileBatch") as DateTime?;
            dateTime = ((dateTime2 != null) ? dateTime2.GetValueOrDefault() : dateTime);
            LoggerWithContext.Info(ctx, "BOS-TransFileBatch", dateTime.ToString("yyyy/MM/dd HH:mm:ss"));
            list.Add(new SqlParam("@FBATCHSTARTDATE", KDDbType.DateTime, dateTime));
            // The history insert must run before the updates below, so it copies the file-info
            // values from before the move.
            string text = string.Format("INSERT INTO T_BAS_FILESERVICETRANHIS(FID, FFILEID, FFILENAME, FFILESTORAGETYPE, \r\n  FFILESTORAGE, FFILESERVERID, FFILESERVERDIRID, FLOCATIONPATH, FRELATIVEPATH, FSWFLOCATIONPATH, FSWFCOUNT, FPreviewFilePath, FThumbnailId, FTRANSFERDATE, FBATCHSTARTDATE)\r\nSELECT NEWID() FID, A.FFILEID, A.FFILENAME, B.FFILESTORAGE AS FFILESTORAGETYPE, A.FFILESTORAGE, A.FFILESERVERID, \r\n  A.FFILESERVERDIRID, A.FLOCATIONPATH, A.FRELATIVEPATH, A.FSWFLOCATIONPATH, A.FSWFCOUNT, A.FPreviewFilePath, A.FThumbnailId, GETDATE() AS FTRANSFERDATE, @FBATCHSTARTDATE\r\nFROM T_BAS_FileServerFileInfo A LEFT JOIN T_BAS_Attachment B ON A.FFILEID = B.FFILEID WHERE A.FFILEID IN {0};", arg);
            // The IN fragment and the parameter list are built once and used by both statements.
            string text2 = string.Format("UPDATE T_BAS_Attachment SET FFileStorage = '{0}' WHERE FFILEID IN {1}", storageType, arg);
            List<SqlObject> updateFileInfoSqlList = GetUpdateFileInfoSqlList(storageType, fileServiceId, swfOperateResults, previewFileOperateResults, successRecord);
            using (KDTransactionScope kdtransactionScope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                DBUtils.Execute(ctx, text, list);
                DBUtils.Execute(ctx, text2, list);
                DBUtils.ExecuteBatch(ctx, updateFileInfoSqlList);
                kdtransactionScope.Complete();
            }
        }

        /// <summary>
        /// Builds one UPDATE per successful file. The UPDATE copies the upload location, the
        /// optional preview locations and the connection id into T_BAS_FileServerFileInfo.
        /// </summary>
        private static List<SqlObject> GetUpdateFileInfoSqlList(int storageType, int fileServiceId, Dictionary<string, FileServiceResult> swfOperateResults, Dictionary<string, FileServiceResult> previewFileOperateResults, List<KeyValuePair<string, FileServiceResult>> successRecord)
        {
            List<SqlObject> list = new List<SqlObject>();
            foreach (KeyValuePair<string, FileServiceResult> keyValuePair in successRecord)
            {
                // The main result is read as a FileUploadOnlyResult, and its directory id,
                // location and relative path are written.
                FileUploadOnlyResult fileUploadOnlyResult = keyValuePair.Value as FileUploadOnlyResult;
                string text = string.Empty;
                int num = 0;
                FileServiceResult fileServiceResult;
                if (swfOperateResults != null && swfOperateResults.TryGetValue(keyValuePair.Key, out fileServiceResult))
                {
                    if (fileServiceResult.Success)
                    {
                        FileUploadOnlyResult fileUploadOnlyResult2 = fileServiceResult as FileUploadOnlyResult;
                        text = fileUploadOnlyResult2.Location;
                        // A successful preview upload stores its location and sets FSwfCount to 1.
                        // Otherwise the count stays 0.
                        num = 1;
                    }
                    else
                    {
                        // A failed preview conversion leaves an empty path, except for the
                        // "NotSupportFileReview" message, which is stored in place of the path.
                        text = (StringUtils.EqualsIgnoreCase(fileServiceResult.Message, "NotSupportFileReview") ? fileServiceResult.Message : string.Empty);
                    }
                }
                string text2 = string.Empty;
                FileServiceResult fileServiceResult2;
                if (previewFileOperateResults != null && previewFileOperateResults.TryGetValue(keyValuePair.Key, out fileServiceResult2))
                {
                    if (fileServiceResult2.Success)
                    {
                        FileUploadOnlyResult fileUploadOnlyResult3 = fileServiceResult2 as FileUploadOnlyResult;
                        text2 = fileUploadOnlyResult3.Location;
                    }
                    else
                    {
                        text2 = (StringUtils.EqualsIgnoreCase(fileServiceResult2.Message, "NotSupportFileReview") ? fileServiceResult2.Message : string.Empty);
                    }
                }
                // Storage type 1 stores the id in FFileServerId and puts 0 in FFileStorage; any
                // other type does the reverse. For example, type 1 with id 4 gives FFileStorage 0
                // and FFileServerId 4.
                int value = (storageType == 1) ? 0 : fileServiceId;
                int value2 = (storageType == 1) ? fileServiceId : 0;
                // FThumbnailId is set to NULL.
                string sql = "UPDATE T_BAS_FileServerFileInfo SET FFileServerDirId = @FFileServerDirId, \r\n  FLocationPath = @FLocationPath, FRelativePath = @FRelativePath, FSwfLocationPath = @FSwfLocationPath, FSwfCount = @FSwfCount, \r\n  FPreviewFilePath = @FPreviewFilePath, FFileStorage = @FFileStorage, FFileServerId = @FFileServerId, FThumbnailId = NULL \r\n  WHERE FFILEID = @FFILEID;";
                List<SqlParam> list2 = new List<SqlParam>
                {
                    new SqlParam("@FFileServerDirId", KDDbType.Int32, fileUploadOnlyResult.FileServerDirId),
                    new SqlParam("@FLocationPath", KDDbType.String, fileUploadOnlyResult.Location),
                    new SqlParam("@FRelativePath", KDDbType.String, fileUploadOnlyResult.RelativePath),
                    new SqlParam("@FSwfLocationPath", KDDbType.String, text),
                    new SqlParam("@FSwfCount", KDDbType.Int32, num),
                    new SqlParam("@FPreviewFilePath", KDDbType.String, text2),
                    new SqlParam("@FFileStorage", KDDbType.Int32, value),
                    new SqlParam("@FFileServerId", KDDbType.Int32, value2),
                    new SqlParam("@FFILEID", KDDbType.AnsiString, keyValuePair.Key)
                };
                list.Add(new SqlObject(sql, list2));
            }
            return list;
        }

        /// <summary>
        /// Opens a reader over the id, name and binary content of the given attachments that have
        /// both a name and content stored. The caller owns the reader and must dispose it.
        /// </summary>
        public IDataReader GetDBFileReader(Context ctx, List<string> attaIdList)
        {
            List<SqlParam> sqlParams = new List<SqlParam>();
            string text = "SELECT FId, FAttachmentName, FAttachment FROM T_BAS_Attachment \r\nWHERE FAttachment IS NOT NULL AND FAttachmentName IS NOT NULL AND FId IN ";
            // The same rule as for file ids: up to 20 ids become separate parameters, and more
            // than that go as one table-valued parameter.
            if (attaIdList.Count <= 20)
            {
                text += string.Format("({0})", BuildInParamNames("@AttaId", attaIdList, KDDbType.String, sqlParams));
            }
            else
            {
                text += StringUtils.GetSqlWithCardinality(attaIdList.Count, "@AttaIdList", 2, true);
                sqlParams.Add(new SqlParam("@AttaIdList", KDDbType.udt_varchartable, attaIdList));
            }
            return DBUtils.ExecuteReader(ctx, text, sqlParams);
        }
    }
}
