// Stand-in for the host platform's utility classes: configuration, strings, objects, cache,
// JSON, paths, resources and logging.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Kingdee.BOS.Util
{
    /// <summary>Reads App_Data/Common.Config (appSettings-style keys) beside the running program.</summary>
    public class KDConfiguration
    {
        private static KDConfiguration _current;
        public static KDConfiguration Current => _current ?? (_current = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Common.Config")));

        public string ManagementSiteUrl { get; set; }
        public string AppSiteOuterNetUrl { get; set; }
        public string PreviewFileConvertServiceUrl { get; set; }
        public bool IsEnableFlowStorageControl { get; set; }
        public bool IsVerifyDownloadUrl { get; set; }
        public bool IsVerifyDownloadPermissions { get; set; }
        public string AllowOnLineViewImgTypeListForSL { get; set; }
        public string AllowOnLineViewImgTypeListForH5 { get; set; }
        public string OfficeWeb365PrintInfoParam { get; set; }
        public int StackTraceLevel { get; set; }

        private static KDConfiguration Load(string path)
        {
            var settings = XDocument.Load(path).Descendants("add")
                .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"), StringComparer.OrdinalIgnoreCase);
            string Get(string key) => settings.TryGetValue(key, out var v) ? v : string.Empty;
            bool.TryParse(Get("IsEnableFlowStorageControl"), out var flow);
            bool.TryParse(Get("IsVerifyDownloadUrl"), out var verifyUrl);
            bool.TryParse(Get("IsVerifyDownloadPermissions"), out var verifyPermissions);
            int.TryParse(Get("StackTraceLevel"), out var level);
            var manage = Get("managementSiteUrl");
            if (manage.Length > 0 && !manage.Contains(":") && !Path.IsPathRooted(manage))
            {
                manage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, manage);
            }
            return new KDConfiguration
            {
                ManagementSiteUrl = manage,
                AppSiteOuterNetUrl = Get("AppSiteOuterNetUrl"),
                PreviewFileConvertServiceUrl = Get("PreviewFileConvertServiceUrl"),
                IsEnableFlowStorageControl = flow,
                IsVerifyDownloadUrl = verifyUrl,
                IsVerifyDownloadPermissions = verifyPermissions,
                AllowOnLineViewImgTypeListForSL = Get("AllowOnLineViewImgTypeListForSL"),
                AllowOnLineViewImgTypeListForH5 = Get("AllowOnLineViewImgTypeListForH5"),
                OfficeWeb365PrintInfoParam = Get("OfficeWeb365PrintInfoParam"),
                StackTraceLevel = level
            };
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object o) => o == null || o == DBNull.Value || o.ToString().Length == 0;
        public static bool IsNullOrEmptyOrWhiteSpace(object o) => o == null || o == DBNull.Value || string.IsNullOrWhiteSpace(o.ToString());
        public static string GetString(object o) => o == null || o == DBNull.Value ? string.Empty : o.ToString();
        public static string Object2String(object o) => GetString(o);
        public static int Object2Int(object o, int defaultValue) => int.TryParse(GetString(o), out var v) ? v : defaultValue;
        public static bool Object2Bool(object o, bool defaultValue = false)
        {
            var s = GetString(o).Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            return bool.TryParse(s, out var v) ? v : defaultValue;
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public static bool IsEmpty(string s) => string.IsNullOrEmpty(s);
        public static string SubStr(string s, int start, int length, string suffix) => s == null || s.Length <= start + length ? s : s.Substring(start, length) + suffix;

        /// <summary>A subquery over the array parameter, one row per element in the column FID.</summary>
        public static string GetSqlWithCardinality(int count, string paramName, int type = 1, bool withBrackets = true)
        {
            var sql = $"SELECT UNNEST({paramName}) AS FID";
            return withBrackets ? "(" + sql + ")" : sql;
        }
    }

    public static class UtilExtensions
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object o) => ObjectUtils.IsNullOrEmptyOrWhiteSpace(o);
        public static bool EqualsIgnoreCase(this string a, string b) => StringUtils.EqualsIgnoreCase(a, b);
        public static byte[] Base64ToBytes(this string s) => Convert.FromBase64String(s);
    }

    /// <summary>In-memory cache per area key, with an optional expiry.</summary>
    public static class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, Tuple<object, DateTime>> Items = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

        public static object GetCache(string areaKey, string region, string key) => Get(areaKey + "|" + region + "|" + key);
        public static void SetCache(string areaKey, string region, string key, object value) => Items[areaKey + "|" + region + "|" + key] = Tuple.Create(value, DateTime.MaxValue);
        public static object GetRCache(string areaKey, string region, string key) => Get("R|" + areaKey + "|" + region + "|" + key);
        public static void SetRCache(string areaKey, string region, string key, object value, TimeSpan expiry) => Items["R|" + areaKey + "|" + region + "|" + key] = Tuple.Create(value, DateTime.Now + expiry);

        private static object Get(string key)
        {
            if (!Items.TryGetValue(key, out var item)) return null;
            if (item.Item2 > DateTime.Now) return item.Item1;
            Items.TryRemove(key, out item);
            return null;
        }
    }

    public static class JsonUtil
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        public static string Serialize(object o, bool indented) => JsonConvert.SerializeObject(o, indented ? Formatting.Indented : Formatting.None, Settings);
        public static string SerializeWithOutNull(object o, bool indented) =>
            JsonConvert.SerializeObject(o, indented ? Formatting.Indented : Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    public static class PathUtils
    {
        /// <summary>A file under the named folder beside the running program, the folder created when missing.</summary>
        public static string GetPhysicalPath(string folder, string fileName)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }
    }

    public static class EncryptDecryptUtil
    {
        /// <summary>The stored storage configuration is Base64 text of UTF-8.</summary>
        public static object Decode(string encoded) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, KDFileService, FILESERVER, ASMS }

    public static class ResManager
    {
        /// <summary>
        /// Both overloads return the text unchanged and ignore the id, the subsystem and the
        /// arguments. The platform looks the text up by its id in the resources of the current
        /// language.
        /// </summary>
        public static string LoadKDString(string text, string id) => text;
        public static string LoadKDString(string text, string id, SubSystemType type, params object[] args) => text;
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>One line per entry on standard error.</summary>
    public static class Logger
    {
        public static void Error(string category, string message, Exception ex) => Write("ERROR", category, message, ex);
        public static void Info(string category, string message) => Write("INFO", category, message, null);
        public static void Info(string category, string message, bool byLogModel) => Write("INFO", category, message, null);
        public static void Debug(string category, string message) => Write("DEBUG", category, message, null);

        internal static void Write(string level, string category, string message, Exception ex)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{category}] {message}" + (ex == null ? string.Empty : " | " + ex.GetType().Name + ": " + ex.Message);
            Console.Error.WriteLine(line.Replace('\n', ' ').Replace("\r", string.Empty));
        }
    }

    public static class LoggerWithContext
    {
        public static void Error(Context ctx, string category, string message, Exception ex = null) => Logger.Write("ERROR", category, "DBId:" + ctx?.DBId + " " + message, ex);
        public static void Info(Context ctx, string category, string message) => Logger.Write("INFO", category, "DBId:" + ctx?.DBId + " " + message, null);
        public static void Debug(Context ctx, string category, string message) => Logger.Write("DEBUG", category, "DBId:" + ctx?.DBId + " " + message, null);
    }
}
