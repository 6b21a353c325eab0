/*
 * Finds a preview plugin by type name and asks it for a third-party preview URL, logging and
 * rethrowing any failure.
 */
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.Core.FileServer;
using System;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using System.ComponentModel;
using Kingdee.BOS.Core.DependencyManager;

namespace Kingdee.BOS.FileServer.App.Core
{
    [Description("第三方文件预览服务")]
    class OtherPreviewService : IOtherPreviewService
    {
        private const string _defaultPluginName = "Kingdee.BOS.Business.PlugIn.FileServer.DefaultOtherPreviewServicePlugin, Kingdee.BOS.Business.PlugIn";
        /// <summary>
        /// A blank PluginTypeName is replaced on the caller's own arg with the built-in default
        /// before lookup. If resolving the plugin fails, the log shows a null plugin; the
        /// serialized arg is logged in every failure case.
        /// </summary>
        public string GetPreviewUrl(OtherPreviewArg arg)
        {
            AbstractOtherPreviewServicePlugin instance = null;
            try
            {
                if (string.IsNullOrWhiteSpace(arg.PluginTypeName)) arg.PluginTypeName = _defaultPluginName;
                instance = (AbstractOtherPreviewServicePlugin)TypesContainer.GetOrRegisterSingletonInstance(arg.PluginTypeName);
                var result = instance.GetPreviewUrl(arg);
                return result;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(arg.Context, "BOS-OtherPreviewService", $"获取第三方在线预览地址失败。plugin：{instance}，参数：{JsonUtil.Serialize(arg, true)}", ex);
                throw;
            }
        }
    }
}
