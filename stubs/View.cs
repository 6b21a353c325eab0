// Stand-in for the host's UI layer and its helpers: a plain form view that records what the code
// sends it, the preview arguments, attachment keys, JSON objects, the worker queue, the behaviour
// log service and the type container for plug-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core
{
    /// <summary>
    /// Supplies the host types the file-server code and its tests use. DynamicFormView adds every
    /// message, error, shown form and action to public lists and only counts SendDynamicFormAction
    /// calls, so tests can read back what was sent. FilePreviewArgs falls back to the given default
    /// when no platform parameters are loaded. TypesContainer creates one instance per type name
    /// and reuses it. MainWorker runs the task and then its callback on the thread pool, passing
    /// success or the caught exception. OSLogService is open only when IsOpenUserBehaviorLog is on,
    /// and it writes each entry as one info line that starts with the database id.
    /// </summary>
    public static class KeyConst
    {
        public const string TEMPFILEPATH = "TempFilePath";
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum MessageBoxType { Notice = 0, Advise = 1, Error = 4 }

    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string ParentPageId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Dictionary<string, object> CustomComplexParams { get; } = new Dictionary<string, object>();
    }

    public interface IDynamicFormView
    {
        Context Context { get; }
        string PageId { get; }
        string GetFormId();
        void ShowMessage(string message, MessageBoxType type);
        void ShowErrMessage(string message, string title);
        void ShowForm(DynamicFormShowParameter parameter);
        void AddAction(string actionName, object value);
        void SendDynamicFormAction(IDynamicFormView view);
    }

    /// <summary>The plain view: it records every message, form and action it is sent.</summary>
    public class DynamicFormView : IBillView
    {
        public DynamicFormView(Context ctx, string formId, string pageId) { Context = ctx; FormId = formId; PageId = pageId; }
        public Context Context { get; }
        public string FormId { get; }
        public string PageId { get; }
        public string TempBillInterId { get; set; }
        public List<string> Messages { get; } = new List<string>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<DynamicFormShowParameter> ShownForms { get; } = new List<DynamicFormShowParameter>();
        public List<KeyValuePair<string, object>> Actions { get; } = new List<KeyValuePair<string, object>>();
        public int SentActions { get; private set; }

        public string GetFormId() => FormId;
        public void ShowMessage(string message, MessageBoxType type) => Messages.Add(message);
        public void ShowErrMessage(string message, string title) => ErrorMessages.Add(message);
        public void ShowForm(DynamicFormShowParameter parameter) => ShownForms.Add(parameter);
        public void AddAction(string actionName, object value) => Actions.Add(new KeyValuePair<string, object>(actionName, value));
        public void SendDynamicFormAction(IDynamicFormView view) => SentActions++;
    }
}

namespace Kingdee.BOS.Core.Bill
{
    public interface IBillView : IDynamicFormView
    {
        /// <summary>The id a new bill's attachments are kept under until it is saved.</summary>
        string TempBillInterId { get; }
    }
}

namespace Kingdee.BOS.Core.Attachment
{
    public class AttachmentKey
    {
        public string BillInterID { get; set; }
        public string EntryInterID { get; set; }
        public List<string> AttachmentCountFieldKeys { get; set; } = new List<string>();
        public static string LoadTempBillInterId(IBillView view) => view.TempBillInterId;
    }
}

namespace Kingdee.BOS.Core.FileServer
{
    public enum FilePreviewType { FilePath = 0, FileId = 1, Sql = 2, Base64 = 3 }

    public enum DownloadIdType { FilePath = 0, FileId = 1, Sql = 2 }

    public enum OperationStatus { ADDNEW = 0, EDIT = 1, VIEW = 2 }

    public class FilePreviewInfo
    {
        public FilePreviewInfo() { }
        public FilePreviewInfo(FilePreviewType type, string id) { Type = type; Id = id; }
        public FilePreviewType Type { get; set; }
        public string Id { get; set; }
        public string FileName { get; set; }
        public object OtherInfo { get; set; }
    }

    public class FilePreviewArgs
    {
        [Newtonsoft.Json.JsonIgnore] public IDynamicFormView View { get; set; }
        [Newtonsoft.Json.JsonIgnore] public DynamicObject BosPlatformParameter { get; set; }
        public bool ForceLocalService { get; set; }
        public int CurrentFileIndex { get; set; }
        public string FormId { get; set; }
        public string BillNo { get; set; }
        public OperationStatus OperationStatus { get; set; }
        public string FieldKey { get; set; }
        public bool? CanDownload { get; set; }

        public bool GetBosPlatformParameter(string key, bool defaultValue) =>
            BosPlatformParameter == null ? defaultValue : ObjectUtils.Object2Bool(BosPlatformParameter[key], defaultValue);
    }
}

namespace Kingdee.BOS.Core.DependencyManager
{
    /// <summary>Loads a type by its assembly-qualified name and keeps one instance of it.</summary>
    public static class TypesContainer
    {
        private static readonly ConcurrentDictionary<string, object> Instances = new ConcurrentDictionary<string, object>();
        public static object GetOrRegisterSingletonInstance(string typeName) =>
            Instances.GetOrAdd(typeName, name => Activator.CreateInstance(Type.GetType(name, true)));
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object> { }
}

namespace Kingdee.BOS.KDThread
{
    public class AsyncResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }

    public static class MainWorker
    {
        /// <summary>Runs the task on the thread pool, then its callback with success or the exception.</summary>
        public static void QuequeTask(Context ctx, Action task, Action<AsyncResult> callback)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = new AsyncResult { Success = true };
                try { task(); }
                catch (Exception ex) { result.Success = false; result.Exception = ex; }
                callback(result);
            });
        }
    }
}

namespace Kingdee.BOS.BusinessEntity.OSS.Enums
{
    public enum LogType { InnerLog = 1 }
}

namespace Kingdee.BOS.BusinessEntity.OSS.LogModel
{
    public class UserBehaviorLog
    {
        public UserBehaviorLog(int logType, string passportId, string formId, string formName, string operation, long orgId, string pageId)
        {
            LogType = logType; PassportId = passportId; PageId = pageId;
        }
        public int LogType { get; }
        public string PassportId { get; }
        public string PageId { get; }
        public string ErpUserName { get; set; }
        public string GSessionId { get; set; }
        public string GDCID { get; set; }
        public string DBID { get; set; }
        public string DBName { get; set; }
        public string TimeZone { get; set; }
        public string ProductVersion { get; set; }
        public string OperateType { get; set; }
        public string PrePageId { get; set; }
    }
}

namespace Kingdee.BOS.Contracts.OSS
{
    using Kingdee.BOS.BusinessEntity.OSS.LogModel;
    using OSSEnum = Kingdee.BOS.BusinessEntity.OSS.Enums;

    public interface IOSLogService
    {
        bool IsOpen(Context ctx, OSSEnum.LogType logType, int behaviorType);
        void Put(Context ctx, UserBehaviorLog log);
    }

    /// <summary>Open when the platform parameter IsOpenUserBehaviorLog is on; each entry is one log line.</summary>
    public class OSLogService : IOSLogService
    {
        public bool IsOpen(Context ctx, OSSEnum.LogType logType, int behaviorType) =>
            ObjectUtils.Object2Bool(App.Core.SystemParameterService.PlatformParameter(ctx, "IsOpenUserBehaviorLog"));

        public void Put(Context ctx, UserBehaviorLog log) =>
            Log.Logger.Info("BOS-UserBehaviorLog", $"DBId:{log.DBID} {log.OperateType} page {log.PageId} user {log.ErpUserName} version {log.ProductVersion}");
    }
}
