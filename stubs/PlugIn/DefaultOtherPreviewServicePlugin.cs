// Stand-in for the host's default other-preview plug-in, built in the assembly that the name in
// OtherPreviewService gives. The link is the setting's server URL with its parameter, and the
// file URL, URL-encoded, under the key that the setting's file URL handler names ("url" if none).
using System.Web;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Core.Objects.FileService;

namespace Kingdee.BOS.Business.PlugIn.FileServer
{
    public class DefaultOtherPreviewServicePlugin : AbstractOtherPreviewServicePlugin
    {
        public override string GetPreviewUrl(OtherPreviewArg arg)
        {
            var key = string.IsNullOrWhiteSpace(arg.FileUrlHandler) ? "url" : arg.FileUrlHandler.Trim();
            var query = string.IsNullOrWhiteSpace(arg.Parameter) ? string.Empty : arg.Parameter.Trim().TrimStart('?', '&') + "&";
            return $"{arg.ServerUrl}{(arg.ServerUrl.Contains("?") ? "&" : "?")}{query}{key}={HttpUtility.UrlEncode(arg.FileUrl)}";
        }
    }
}
