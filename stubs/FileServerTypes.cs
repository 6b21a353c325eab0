// Stand-in for the file service's shared types that the host platform's sibling assemblies
// define: file records, thumbnails, service results, transfer filters, flow control, previews.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.FileServer
{
    public class KDFile
    {
        public string ID { get; set; }
        public string FileServerDirId { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string RelativePath { get; set; }
        public DateTime CreateTime { get; set; }
        public int UserId { get; set; }
        public long FileSize { get; set; }
        public bool IsCompleted { get; set; }
        public string swflocation { get; set; }
        public int SwfCount { get; set; }
        public string PreviewFilePath { get; set; }
        public string PictureFilePath { get; set; }
        public int FileStorage { get; set; }
        public int FileStorageType { get; set; }
        public int FileServerId { get; set; }
        public string ThumbnailId { get; set; }
        public string suffix { get; set; }
        public string swfDirPath { get; set; }
        public string ThumbNailPath { get; set; }
        public string dbid { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core.Object
{
    public class NailFileInfo
    {
        public string ThumbnailId { get; set; }
        public byte[] ThumbnailContent { get; set; }
        public string ThumbnailLocation { get; set; }
        public int MasterWidth { get; set; }
        public int MasterHeight { get; set; }
        public string ThumbnailSizeArg { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class CheckFileServiceResult : FileServiceResult { }

    public class FileUploadResult : FileServiceResult { public string FileId { get; set; } }

    public class FileUploadOnlyResult : FileServiceResult
    {
        public string Location { get; set; }
        public string RelativePath { get; set; }
        public int FileServerDirId { get; set; }
    }

    public class FileServerConArg
    {
        public FileServerConArg(Context ctx) { Context = ctx; }
        public Context Context { get; }
        public string Scheme { get; set; }
        public string FileServerHost { get; set; }
        public string Port { get; set; }
        public string VirDir { get; set; }
    }

    public class FileTransferFilterParams
    {
        public string[] StoreTypes { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        public string[] SourceAwsDirs { get; set; }
        public string TargetAwsDir { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core
{
    public class FileServiceResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class PreviewFileConvertResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public byte[] ContentBytes { get; set; }
    }

    public class DeleteResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core.Utils
{
    public static class DocumentTypeHelper
    {
        /// <summary>Office documents are previewed as PDF; other files keep their own extension.</summary>
        public static string GetPreviewFileExtension(string suffix)
        {
            var extension = (suffix ?? string.Empty).Trim().TrimStart('.');
            return OfficeExtensions.Contains(extension) ? "pdf" : extension;
        }

        private static readonly HashSet<string> OfficeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "doc", "docx", "xls", "xlsx", "ppt", "pptx", "rtf", "wps", "odt", "ods", "odp", "txt"
        };
    }
}

namespace Kingdee.BOS.DataEntity
{
    public enum Enu_FlowCrlType { NetWork = 1, Storage = 2 }

    public enum Enu_LimitType { None = 0, Speeding = 1, Forbidden = 2 }

    public class FlowControlInfo
    {
        public string FId { get; set; }
        public Enu_FlowCrlType Type { get; set; }
        public Enu_LimitType LimitType { get; set; }
        public long Used { get; set; }
        public long Buy { get; set; }
        public DateTime? SysDateFrom { get; set; }
        public DateTime? SysDateTo { get; set; }
        public int RemindDaysBeforeSpeedLimit { get; set; }
        public int UpDownSpeedLimit { get; set; }
    }

    public class FlowStorageUpdateInfo
    {
        public string FId { get; set; }
        public string TenantId { get; set; }
        public Enu_FlowCrlType Type { get; set; }
        public long Buy { get; set; }
        public DateTime? SysDateFrom { get; set; }
        public DateTime? SysDateTo { get; set; }
    }
}

namespace Kingdee.BOS.Core.Objects.FileService
{
    public class OtherPreviewArg
    {
        public Context Context { get; set; }
        public string FileUrl { get; set; }
        public string FileName { get; set; }
        public string SettingName { get; set; }
        public bool IsEnable { get; set; }
        public string ServerUrl { get; set; }
        public string[] SupportedExtensions { get; set; }
        public string Parameter { get; set; }
        public string FileUrlHandler { get; set; }
        public string PluginTypeName { get; set; }
    }
}

namespace Kingdee.BOS.Core.FileServer
{
    using Kingdee.BOS.Core.Objects.FileService;

    public abstract class AbstractOtherPreviewServicePlugin
    {
        public abstract string GetPreviewUrl(OtherPreviewArg arg);
    }
}

namespace Kingdee.BOS.Contracts.FileServer
{
    using Kingdee.BOS.Core.Objects.FileService;

    /// <summary>
    /// The contract is empty in this stub, unlike the platform's, which declares the service's
    /// operations; callers here reach them through the concrete class instead.
    /// </summary>
    public interface IFileServerService { }

    public interface IPreviewFileConvertService { }

    public interface IOtherPreviewService
    {
        string GetPreviewUrl(OtherPreviewArg arg);
    }
}
