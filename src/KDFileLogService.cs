/*
 * Thin logging wrappers that tag each entry with "DBId:" plus the database id before passing it to
 * Logger; the log-model variant passes an extra true flag to Logger.Info.
 */
using Kingdee.BOS.Log;

namespace Kingdee.BOS.FileServer.App.Core
{
    public class KDFileLogService
    {
        public static void Log(string dbId, string message, System.Exception ex)
        {
            Logger.Error("DBId:" + dbId, message, ex);
        }

        public static void LogInfo(string dbId, string message)
        {
            Logger.Info("DBId:" + dbId, message);
        }

        public static void LogInfoByLogModel(string dbId, string message)
        {
            Logger.Info("DBId:" + dbId, message, true);
        }
    }
}
