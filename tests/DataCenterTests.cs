/*
 * Checks ContextFactory and KDFileLogService. A data-center id resolves to a cached context, and a
 * lookup that fails ends in a KDException pointing at the configured management site. Every log
 * call tags its line with the database id.
 */
using Kingdee.BOS;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.Util;
using Xunit;

namespace FileServer.Tests
{
    public class DataCenterTests
    {
        [Fact]
        public void ContextOfAKnownDataCenterIsCached()
        {
            // Ids match regardless of case: DC01 gives DBId dc01, and a later lookup of dc01
            // returns the same instance.
            var ctx = ContextFactory.GetContext("DC01");
            Assert.Equal("dc01", ctx.DBId);
            Assert.Equal(DatabaseType.KingbaseES, ctx.DatabaseType);
            Assert.Same(ctx, ContextFactory.GetContext("dc01"));
        }

        [Fact]
        public void UnknownDataCenterIsLoggedAndThrowsTheConfigurationHint()
        {
            using (var log = new LogCapture())
            {
                var ex = Assert.Throws<KDException>(() => ContextFactory.GetContext("nowhere"));
                Assert.Contains("managementSiteUrl", ex.Message);
                Assert.Contains(KDConfiguration.Current.ManagementSiteUrl, ex.Message);
                Assert.NotNull(ex.InnerException);
                Assert.Contains("DBId:nowhere", log.Text);
            }
        }

        [Fact]
        public void UnreachableManagementCenterThrowsTheHint()
        {
            var old = KDConfiguration.Current.ManagementSiteUrl;
            // The .invalid domain never resolves, so the management centre cannot be reached. The
            // shared setting is restored in finally.
            KDConfiguration.Current.ManagementSiteUrl = "https://management.invalid/";
            try
            {
                var ex = Assert.Throws<KDException>(() => ContextFactory.GetContext("unreached"));
                Assert.Contains("https://management.invalid/", ex.Message);
                Assert.Contains("cannot be reached", ex.InnerException.Message);
            }
            finally { KDConfiguration.Current.ManagementSiteUrl = old; }
        }

        [Fact]
        public void EachLogEntryCarriesTheDatabaseId()
        {
            using (var log = new LogCapture())
            {
                KDFileLogService.Log("dc01", "failed here", new System.InvalidOperationException("boom"));
                KDFileLogService.LogInfo("dc02", "info line");
                KDFileLogService.LogInfoByLogModel("dc03", "model line");
                Assert.Contains("DBId:dc01", log.Text);
                Assert.Contains("failed here", log.Text);
                Assert.Contains("boom", log.Text);
                Assert.Contains("DBId:dc02", log.Text);
                Assert.Contains("DBId:dc03", log.Text);
                Assert.Contains("model line", log.Text);
            }
        }
    }
}
