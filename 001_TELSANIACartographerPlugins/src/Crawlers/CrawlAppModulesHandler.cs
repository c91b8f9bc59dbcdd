/*
 * Mirrors the model-driven apps, canvas apps, custom pages and site maps of one solution into
 * vb_component rows tied to a crawl config. Execute loads the config's existing rows of the four
 * app-related types once, then runs the three Process methods in turn. Each Process method lists
 * the solution's component ids of one kind, fetches each record, and hands its fields to
 * CreateOrUpdateComponent, which updates a known row or creates a new one. All three share the
 * existing dictionary, the set of ids seen and the CrawlResult counters. The removal step compares
 * existing rows against the ids seen only after all three have run.
 */
namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TELSANIA.Cartographer.Plugins.Helpers;

    /// <summary>
    /// Handler for crawling app-related components: model-driven apps, canvas apps, and site maps.
    /// </summary>
    public static class CrawlAppModulesHandler
    {
        /// <summary>
        /// Logical name of the table the crawl writes to; used directly only for updates, while new
        /// rows are built by CrawlHelper.CreateComponentRecord.
        /// </summary>
        private const string EntityComponent = "vb_component";
        /// <summary>
        /// Option value written to vb_crawl_status on every update, so a row touched by this run is
        /// set to active whatever its status was before.
        /// </summary>
        private const int StatusActive = 10001001;

        /// <summary>
        /// Solution component type codes passed to CrawlHelper.GetSolutionComponentIds to pick site
        /// maps, app modules and canvas apps out of the solution.
        /// </summary>
        private const int SolutionComponentSiteMap = 62;
        private const int SolutionComponentAppModule = 80;
        private const int SolutionComponentCanvasApp = 300;

        /// <summary>
        /// Values written to vb_component_type; all four make up managedTypes in Execute, so every
        /// row this handler writes is one it loads as existing on the next run.
        /// </summary>
        private const int TypeCustomPage = 10001018;
        private const int TypeCanvasApp = 10001019;
        private const int TypeModelDrivenApp = 10001020;
        private const int TypeSiteMap = 10001021;

        /// <summary>
        /// Executes the app modules crawl for a given solution.
        /// </summary>
        /// <param name="service">Organization service.</param>
        /// <param name="trace">Tracing service.</param>
        /// <param name="solutionId">Solution to crawl.</param>
        /// <param name="crawlConfigId">Crawl config to associate components with.</param>
        /// <returns>Crawl result.</returns>
        public static CrawlResult Execute(IOrganizationService service, ITracingService trace, Guid solutionId, Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlAppModulesHandler: Starting app modules crawl.");

            // Loading every type this handler writes lets each Process method find a prior row by
            // source id, whichever method first created it.
            int[] managedTypes = { TypeModelDrivenApp, TypeCanvasApp, TypeCustomPage, TypeSiteMap };
            // The dictionary is looked up by the component id string in CreateOrUpdateComponent,
            // so a hit there means this crawl config already has a row for that component.
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, managedTypes);
            // Ids compare ignoring case, so a stored id in upper case still matches the lower-case
            // form that Guid.ToString produces.
            var foundSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The three calls add to the same counters and set; what matters is that all of them
            // finish before the removal step.
            ProcessAppModules(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessCanvasApps(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessSiteMaps(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // Runs last because it needs the full set of ids seen across all three kinds; the
            // helper's returned count becomes Removed.
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, foundSourceIds);

            trace.Trace("CrawlAppModulesHandler: Complete. Found={0}, Created={1}, Updated={2}, Skipped={3}, Removed={4}",
                result.Found, result.Created, result.Updated, result.Skipped, result.Removed);
            return result;
        }

        /// <summary>
        /// Processes model-driven app components (component type 80).
        /// </summary>
        private static void ProcessAppModules(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            // Found counts every listed id up front, so it includes ids later skipped for a
            // missing record or an error.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentAppModule);
            result.Found += componentIds.Count;
            trace.Trace("CrawlAppModulesHandler: Found {0} model-driven app components.", componentIds.Count);

            foreach (var appModuleId in componentIds)
            {
                try
                {
                    var sourceId = appModuleId.ToString();
                    // The id is recorded before the fetch, so a component skipped because its
                    // record is missing or fails to load still counts as seen and its existing row
                    // is not treated as removed.
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("appmodule")
                    {
                        ColumnSet = new ColumnSet("name", "uniquename", "description", "modifiedon", "clienttype", "url", "webresourceid"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("appmoduleid", ConditionOperator.Equal, appModuleId)
                            }
                        }
                    };

                    // The query filters on the primary key, so it yields at most one row; zero
                    // rows means the id listed in the solution has no readable record, and it is
                    // counted as skipped.
                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var appModule = results.Entities[0];
                    // A null name falls back to a placeholder so the row always gets a vb_name.
                    var name = appModule.GetAttributeValue<string>("name") ?? "(Unnamed App)";
                    var uniqueName = appModule.GetAttributeValue<string>("uniquename");
                    var description = appModule.GetAttributeValue<string>("description");
                    var modifiedOn = appModule.GetAttributeValue<DateTime?>("modifiedon");

                    // Example: name "Orders", uniqueName "new_orders", description null gives
                    // {"name":"Orders","uniqueName":"new_orders","description":""}.
                    var rawMetadata = BuildJsonMetadata(
                        "name", name,
                        "uniqueName", uniqueName,
                        "description", description);

                    CreateOrUpdateComponent(service, existing, sourceId, name, TypeModelDrivenApp,
                        crawlConfigId, modifiedOn, uniqueName, rawMetadata, result);
                }
                catch (Exception ex)
                {
                    // Any failure for one id, including a failed update or create inside
                    // CreateOrUpdateComponent, is traced and counted as skipped, and the loop
                    // moves on to the next id.
                    trace.Trace("CrawlAppModulesHandler: Error processing app module {0}: {1}", appModuleId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Processes canvas app components (component type 300), mapping to canvas/custom page component types.
        /// </summary>
        private static void ProcessCanvasApps(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentCanvasApp);
            result.Found += componentIds.Count;
            trace.Trace("CrawlAppModulesHandler: Found {0} canvas app/custom page components.", componentIds.Count);

            foreach (var canvasAppId in componentIds)
            {
                try
                {
                    var sourceId = canvasAppId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("canvasapp")
                    {
                        ColumnSet = new ColumnSet("name", "displayname", "description", "modifiedon", "canvasapptype", "status", "iscdsupgraded", "authorizationreferences"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("canvasappid", ConditionOperator.Equal, canvasAppId)
                            }
                        }
                    };

                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var canvasApp = results.Entities[0];
                    // The display name prefers displayname, then name, then a placeholder; name on
                    // its own is what is kept as the unique name.
                    var displayName = canvasApp.GetAttributeValue<string>("displayname") ?? canvasApp.GetAttributeValue<string>("name") ?? "(Unnamed Canvas App)";
                    var name = canvasApp.GetAttributeValue<string>("name");
                    var description = canvasApp.GetAttributeValue<string>("description");
                    var modifiedOn = canvasApp.GetAttributeValue<DateTime?>("modifiedon");
                    // A missing canvasapptype becomes 0, which maps to a canvas app below and is
                    // written as "0" in the metadata.
                    var canvasAppType = canvasApp.GetAttributeValue<int?>("canvasapptype") ?? 0;

                    // Canvas app type 2 (custom page) is stored as a custom page and every other
                    // value, a component library (1) included, as a canvas app. Both types are in
                    // managedTypes, so a change of kind updates the row in place.
                    var componentType = canvasAppType == 2 ? TypeCustomPage : TypeCanvasApp;

                    // Unlike the app module metadata, this adds canvasAppType as a quoted string,
                    // e.g. type 2 gives "canvasAppType":"2"; a description containing a newline is
                    // stored with the newline turned into a backslash followed by n.
                    var rawMetadata = BuildJsonMetadata(
                        "name", displayName,
                        "uniqueName", name,
                        "description", description,
                        "canvasAppType", canvasAppType.ToString());

                    CreateOrUpdateComponent(service, existing, sourceId, displayName, componentType,
                        crawlConfigId, modifiedOn, name, rawMetadata, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlAppModulesHandler: Error processing canvas app {0}: {1}", canvasAppId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Processes site map components (component type 62).
        /// </summary>
        private static void ProcessSiteMaps(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentSiteMap);
            result.Found += componentIds.Count;
            trace.Trace("CrawlAppModulesHandler: Found {0} site map components.", componentIds.Count);

            foreach (var sitemapId in componentIds)
            {
                try
                {
                    var sourceId = sitemapId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("sitemap")
                    {
                        ColumnSet = new ColumnSet("sitemapname", "sitemapnameunique", "sitemapxml", "modifiedon"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("sitemapid", ConditionOperator.Equal, sitemapId)
                            }
                        }
                    };

                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var siteMap = results.Entities[0];
                    // A null sitemapname falls back to a placeholder so the row always gets a
                    // vb_name.
                    var name = siteMap.GetAttributeValue<string>("sitemapname") ?? "(Unnamed Site Map)";
                    var uniqueName = siteMap.GetAttributeValue<string>("sitemapnameunique");
                    var xml = siteMap.GetAttributeValue<string>("sitemapxml");
                    var modifiedOn = siteMap.GetAttributeValue<DateTime?>("modifiedon");

                    // Site maps keep their sitemapxml as the raw metadata exactly as read, rather
                    // than the JSON built for apps.
                    CreateOrUpdateComponent(service, existing, sourceId, name, TypeSiteMap,
                        crawlConfigId, modifiedOn, uniqueName, xml, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlAppModulesHandler: Error processing site map {0}: {1}", sitemapId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Creates or updates a vb_component record.
        /// </summary>
        private static void CreateOrUpdateComponent(IOrganizationService service, Dictionary<string, Entity> existing,
            string sourceId, string name, int componentType, Guid crawlConfigId, DateTime? modifiedOn,
            string uniqueName, string rawMetadata, CrawlResult result)
        {
            // A miss means the component has no row under this crawl config yet, so a new one is
            // created.
            if (existing.TryGetValue(sourceId, out var existingRow))
            {
                // The helper decides from the stored row and the source's modifiedon whether to
                // write; if not, nothing is sent and the id counts as skipped.
                if (!CrawlHelper.NeedsUpdate(existingRow, modifiedOn))
                {
                    result.Skipped++;
                    return;
                }

                // A new Entity carrying only the row's id and the columns set below changes just
                // those columns and leaves the rest of the row as it is.
                var update = new Entity(EntityComponent, existingRow.Id);
                update["vb_name"] = CrawlHelper.TruncateName(name);
                update["vb_unique_name"] = CrawlHelper.Truncate(uniqueName, 450);
                update["vb_component_type"] = new OptionSetValue(componentType);
                // Written even when rawMetadata is null, in which case the stored value is
                // cleared.
                update["vb_raw_metadata"] = rawMetadata;
                update["vb_crawl_status"] = new OptionSetValue(StatusActive);
                update["vb_crawled_on"] = DateTime.UtcNow;
                // With no source date the stored vb_source_modified_on is left as it was, since an
                // update only changes the attributes it carries.
                if (modifiedOn.HasValue)
                {
                    update["vb_source_modified_on"] = modifiedOn.Value;
                }

                service.Update(update);
                result.Updated++;
            }
            else
            {
                // Unique name and raw metadata are set on top of the fields the helper fills in.
                var record = CrawlHelper.CreateComponentRecord(name, sourceId, componentType, crawlConfigId, modifiedOn);
                record["vb_unique_name"] = CrawlHelper.Truncate(uniqueName, 450);
                record["vb_raw_metadata"] = rawMetadata;

                // No existing row is passed; a false return from the helper is counted as skipped
                // rather than created.
                if (CrawlHelper.UpsertComponent(service, null, record, crawlConfigId)) result.Created++;
                else result.Skipped++;
            }
        }

        /// <summary>
        /// Builds a simple JSON string from key-value pairs.
        /// </summary>
        private static string BuildJsonMetadata(params string[] keyValuePairs)
        {
            var parts = new List<string>();
            // The bound Length - 1 stops at the last full pair, so a trailing key with no value is
            // dropped; for six arguments i takes 0, 2 and 4.
            for (var i = 0; i < keyValuePairs.Length - 1; i += 2)
            {
                var key = keyValuePairs[i];
                var value = keyValuePairs[i + 1];
                // Keys are written unescaped, so they must be plain literals like those passed in
                // this class; values go through EscapeJson and are always written as quoted
                // strings.
                parts.Add($"\"{key}\":\"{EscapeJson(value)}\"");
            }
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// Escapes special characters for JSON string values.
        /// </summary>
        private static string EscapeJson(string value)
        {
            // Null and empty both become "", so the JSON cannot tell a missing field from an empty
            // one.
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            // Backslashes are doubled first; done later, this would also double the backslashes
            // just added before quotes and control characters. Example: a"b becomes a\"b, and a\b
            // becomes a\\b.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }
    }
}
