/*
 * Holds one Context per data center id, with ids compared case-insensitively, and requests it from
 * the management center service only the first time that id is asked for.
 */
using System;
using System.Collections.Concurrent;
using Kingdee.BOS.Util;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Core.Configuration;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.FileServer.App.Core
{
    /// <summary>
    /// 数据中心的接口
    /// </summary>
    public class ContextFactory
    {
        /// <summary>
        /// 数据中心上下文缓存
        /// </summary>
        private static readonly ConcurrentDictionary<string, Context> DctDataCenter = new ConcurrentDictionary<string, Context>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// 获取数据中心上下文
        /// </summary>
        /// <param name="dbId">数据中心Id</param>
        /// <returns>数据中心上下文</returns>
        public static Context GetContext(string dbId)
        {
            // GetOrAdd runs the factory only for an absent key. A factory that throws stores
            // nothing, so a later call for the same id tries again. Concurrent first calls may
            // each run the factory, but only one result is kept.
            return DctDataCenter.GetOrAdd(dbId, key =>
            {
                try
                {
                    var mcClient = new ManagementCenterServiceProxy();
                    // The URL is read from configuration each time a context is created, but
                    // contexts already cached keep whatever that lookup returned.
                    mcClient.HostURL = KDConfiguration.Current.ManagementSiteUrl;

                    return mcClient.GetDataCenterContextByID(key);
                }
                catch (Exception ex)
                {
                    // The message names the management center URL currently configured and points
                    // to the setting in the file service's Common.Config.
                    var error = string.Format(
                        ResManager.LoadKDString("您访问了不存在的数据中心，原因可能是文件服务器的管理中心地址配置有误，需要与应用服务器的保持一致，当前文件服务器指向的管理中心地址为：{0}，可通过修改文件服务站点下 FileService/App_Data/Common.Config 配置文件的 managementSiteUrl 配置项以修正错误。", "0022865030032541", SubSystemType.KDFileService),
                        KDConfiguration.Current.ManagementSiteUrl);
                    KDFileLogService.Log(dbId, error, ex);
                    // Callers in CloudStorageService catch this exception and log it a second
                    // time.
                    throw new KDException("ContextFactory.GetContext", error, ex);
                }
            });
        }
    }
}
