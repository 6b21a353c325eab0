/*
 * Works out the folder name for cloud uploads: the database id when the context has no tenant,
 * otherwise a host number fetched from the management service.
 */
using System.Collections.Concurrent;
using Kingdee.BOS;
using Kingdee.BOS.Core.Objects.FileService;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DependencyManager;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Resource;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core;

namespace Kingdee.BOS.FileServer.App.Core
{
    public partial class FileServerService : IFileServerService
    {
        private static readonly ConcurrentDictionary<string, string> AppSiteOuterNetUrlDic = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Example: DBId "db01" with a blank TenantId returns "db01" with no remote call. With a
        /// tenant, the database id is sent as the data center id to the configured management site.
        /// A null, empty or whitespace host number raises a KDException instead of being returned.
        /// </summary>
        public string GetCloudFileUploadDir(Context ctx)
        {
            string result = ctx.DBId;
            if (string.IsNullOrWhiteSpace(ctx.TenantId))
            {
                return result;
            }
            Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ManagementCenterServiceProxy managementCenterServiceProxy = new Kingdee.BOS.MC.ServiceFacade.KDServiceClient.ManagementCenterServiceProxy();
            managementCenterServiceProxy.HostURL = KDConfiguration.Current.ManagementSiteUrl;
            result = managementCenterServiceProxy.GetHostNumberByDataCenterId(ctx.DBId);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(result))
            {
                throw new KDException("BOS", ResManager.LoadKDString("获取文件上传目录为空，请联系技术人员确定相关配置", "002014030031634", SubSystemType.BOS, new object[0]));
            }
            return result;
        }

        private static bool? _isDeployAsPublicCloud = null;
    }
}
