/*
 * Runs one crawl for a crawl configuration given as a GUID string. It checks the input and the
 * license, resolves the configuration's solution, opens a crawl log and marks the configuration
 * Running. It then calls seven handlers in a fixed order, each with the same service, tracing
 * service, solution id and configuration id, and adds up their counts. A clean pass closes the log
 * and stamps completion; an exception inside the try closes the log as failed with the partial
 * totals and sets Failed. Errors raised before the try, such as a missing configuration, leave the
 * method without either output set.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Crawlers;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Custom Action Plugin: vb_vbcCartographerRunCrawl
    /// Crawls the solution of one crawl configuration into vb_component rows with the seven handlers.
    /// Input:  CrawlConfigurationId (string)
    /// Output: Success (bool), Message (string)
    /// </summary>
    public class RunCrawlPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string crawlConfigIdStr = ctx.GetInputParameter<string>("CrawlConfigurationId");
            // IsNullOrWhiteSpace short-circuits before TryParse, so a blank and a malformed string
            // get the same message, and nothing is written to the organization.
            if (string.IsNullOrWhiteSpace(crawlConfigIdStr) || !Guid.TryParse(crawlConfigIdStr, out Guid crawlConfigId))
            {
                SetResult(ctx, false, "CrawlConfigurationId must be a valid GUID.");
                return;
            }

            // ─── License check ───────────────────────────────────
            var licenseConfig = ConfigurationHelper.GetConfiguration(ctx.Service);
            // The license is checked before anything is written, so a refused run leaves no crawl
            // log and no status change.
            if (!ConfigurationHelper.IsLicenseActive(licenseConfig))
            {
                SetResult(ctx, false, "A valid Cartographer license is required to run a crawl.");
                return;
            }

            // Only the solution unique name column is read, and a configuration id that matches no
            // row fails here, outside the try.
            var crawlConfig = ctx.Service.Retrieve(Constants.Tables.CrawlConfiguration, crawlConfigId,
                new ColumnSet(Constants.CrawlConfig.SolutionUniqueName));
            Guid solutionId = CrawlHelper.GetSolutionId(ctx.Service,
                crawlConfig.GetAttributeValue<string>(Constants.CrawlConfig.SolutionUniqueName));

            CrawlHelper.ResetLimitTracker();
            // Created before the try so both completion paths below can close the same log by its
            // Id.
            var crawlLog = CrawlHelper.CreateCrawlLog(ctx.Service, crawlConfigId);
            ctx.Service.Update(new Entity(Constants.Tables.CrawlConfiguration, crawlConfigId)
            {
                [Constants.CrawlConfig.LastCrawlStartedOn] = DateTime.UtcNow,
                [Constants.CrawlConfig.LastCrawlStatus] = new OptionSetValue(Constants.LastCrawlStatus.Running)
            });

            // Declared outside the try so the catch can record what finished before a failure: if
            // the schema handler returns Found 12 and the next handler throws, the failed log
            // records Found 12.
            var total = new CrawlResult();
            try
            {
                // All handlers share one signature, so this array order is the crawl order, and an
                // exception stops every handler after the one that threw.
                var handlers = new Func<IOrganizationService, ITracingService, Guid, Guid, CrawlResult>[]
                {
                    CrawlSchemaHandler.Execute,
                    CrawlPluginStepsHandler.Execute,
                    CrawlWorkflowsHandler.Execute,
                    CrawlWebResourcesHandler.Execute,
                    CrawlFormsViewsHandler.Execute,
                    CrawlAppModulesHandler.Execute,
                    CrawlSecurityHandler.Execute
                };
                foreach (var handler in handlers)
                {
                    var result = handler(ctx.Service, ctx.TracingService, solutionId, crawlConfigId);
                    // Counts are summed field by field: handlers returning Found 3 and Found 5
                    // give total.Found 8.
                    total.Found += result.Found;
                    total.Created += result.Created;
                    total.Updated += result.Updated;
                    total.Skipped += result.Skipped;
                    total.Removed += result.Removed;
                }

                // Same totals as the failure path, but with the success flag true and no error
                // message.
                CrawlHelper.CompleteCrawlLog(ctx.Service, crawlLog.Id, total.Found, total.Created, total.Updated,
                    total.Skipped, total.Removed, 0, true, null);
                // ComponentCount takes the summed Found, not Created, so it counts every component
                // the handlers reported.
                ctx.Service.Update(new Entity(Constants.Tables.CrawlConfiguration, crawlConfigId)
                {
                    [Constants.CrawlConfig.LastCrawlCompletedOn] = DateTime.UtcNow,
                    [Constants.CrawlConfig.LastCrawlStatus] = new OptionSetValue(Constants.LastCrawlStatus.Completed),
                    [Constants.CrawlConfig.ComponentCount] = total.Found
                });

                SetResult(ctx, true, $"Crawl completed: {total.Found} found, {total.Created} created, " +
                    $"{total.Updated} updated, {total.Skipped} skipped, {total.Removed} removed.");
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes only to the trace; the log
                // and the output get ex.Message alone.
                ctx.Trace("Error running crawl: {0}", ex.ToString());
                CrawlHelper.CompleteCrawlLog(ctx.Service, crawlLog.Id, total.Found, total.Created, total.Updated,
                    total.Skipped, total.Removed, 0, false, ex.Message);
                // On failure only the status changes, so LastCrawlCompletedOn keeps the value from
                // an earlier run.
                ctx.Service.Update(new Entity(Constants.Tables.CrawlConfiguration, crawlConfigId)
                {
                    [Constants.CrawlConfig.LastCrawlStatus] = new OptionSetValue(Constants.LastCrawlStatus.Failed)
                });
                // The exception is not rethrown: the action ends normally and reports failure
                // through Success false.
                SetResult(ctx, false, $"Failed to run crawl: {ex.Message}");
            }
        }

        /// <summary>Set both output parameters in one call.</summary>
        private static void SetResult(PluginContext ctx, bool success, string message)
        {
            ctx.SetOutputParameter("Success", success);
            ctx.SetOutputParameter("Message", message);
        }
    }
}
