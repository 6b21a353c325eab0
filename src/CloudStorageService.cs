/*
 * Looks up the storage service registered in T_META_STORAGESERVICE for one data center. Two
 * methods read the row whose FUsed flag is '1' and return its class name or its id, and the third
 * returns the class name of the row with a given id. Each method gets the data center's Context
 * from ContextFactory, runs a parameterized query and reads at most one row. Any failure,
 * including a failed context lookup, is logged through KDFileLogService and turned into a default
 * return value instead of an exception.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.App.Core
{
    public class CloudStorageService
    {
        public static string GetCloudStoragePluginClassName(string dbId)
        {
            // Stays empty when no row matches or any step throws, so callers cannot tell "not
            // configured" from "lookup failed".
            string className = string.Empty;
            try
            {
                string sqlStr = "SELECT FClassName FROM T_META_STORAGESERVICE WHERE FUsed=@FUsed";
                var cxt = ContextFactory.GetContext(dbId);
                var p1 = new SqlParam("@FUsed", KDDbType.AnsiString, "1");
                using (var reader = DBUtils.ExecuteReader(cxt, sqlStr, p1))
                {
                    // Only the first row is read, and the query has no ORDER BY, so if several
                    // rows carry FUsed '1' the database's row order decides which class name is
                    // returned.
                    if (reader.Read())
                    {
                        className = reader["FClassName"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so the caller only ever sees the empty default.
                KDFileLogService.Log(dbId, "GetCloudStoragePluginClassName error.", ex);
            }
            return className;
        }

        public static int GetCloudStoragePluginId(string dbId)
        {
            // -1 is the "none found or failed" value; callers should check for it before using the
            // id.
            var pluginId = -1;
            try
            {
                string sqlStr = "SELECT FID FROM T_META_STORAGESERVICE WHERE FUsed=@FUsed";
                var cxt = ContextFactory.GetContext(dbId);
                var p1 = new SqlParam("@FUsed", KDDbType.AnsiString, "1");
                using (var reader = DBUtils.ExecuteReader(cxt, sqlStr, p1))
                {
                    if (reader.Read())
                    {
                        // Convert.ToInt32 throws on a DBNull FID, and the catch below then leaves
                        // the result at -1.
                        pluginId = Convert.ToInt32(reader["FID"]);
                    }
                }
            }
            catch (Exception ex)
            {
                KDFileLogService.Log(dbId, "GetCloudStoragePluginId error.", ex);
            }
            return pluginId;
        }

        public static string GetCloudStoragePluginClassNameByFid(string dbId, int fid)
        {
            // Empty when no row has this FID, as in the FUsed-based lookup above.
            string className = string.Empty;
            try
            {
                string sqlStr = "SELECT FClassName FROM T_META_STORAGESERVICE WHERE FID=@FID";
                var cxt = ContextFactory.GetContext(dbId);
                var p1 = new SqlParam("@FID", KDDbType.AnsiString, fid);
                using (var reader = DBUtils.ExecuteReader(cxt, sqlStr, p1))
                {
                    if (reader.Read())
                    {
                        className = reader["FClassName"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                KDFileLogService.Log(dbId, "GetCloudStoragePluginClassNameByFid error.", ex);
            }
            return className;
        }
    }
}
