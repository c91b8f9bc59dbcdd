/*
 * Mirrors one solution's forms, views and charts into vb_component rows tied to a crawl config.
 * Execute loads the config's existing rows of the six form, view and chart types once, then runs
 * the form, view and chart passes. Each pass lists the solution's component ids of one kind, reads
 * each record, builds a display name prefixed with the table's logical name, and passes the
 * record's definition to CreateOrUpdateComponent, which updates a known row or creates one. The
 * passes share the existing dictionary, the set of ids seen and the CrawlResult counters. The
 * removal step runs only after all three.
 */
namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TELSANIA.Cartographer.Plugins.Helpers;

    /// <summary>
    /// Handler for crawling form and view components: system forms, saved queries (views), and charts.
    /// </summary>
    public static class CrawlFormsViewsHandler
    {
        /// <summary>
        /// Logical name of the table written to; used directly only when updating a row, while new
        /// rows are built by CrawlHelper.CreateComponentRecord.
        /// </summary>
        private const string EntityComponent = "vb_component";
        /// <summary>
        /// Option value set on vb_crawl_status whenever an existing row is updated, marking it
        /// active again.
        /// </summary>
        private const int StatusActive = 10001001;

        /// <summary>
        /// Solution component type codes passed to CrawlHelper.GetSolutionComponentIds to list
        /// views, charts and system forms.
        /// </summary>
        private const int SolutionComponentView = 26;
        private const int SolutionComponentChart = 59;
        private const int SolutionComponentSystemForm = 60;

        /// <summary>
        /// Values written to vb_component_type; the four form-related values come from MapFormType,
        /// while every view and every chart gets one fixed value.
        /// </summary>
        private const int TypeMainForm = 10001012;
        private const int TypeQuickCreate = 10001013;
        private const int TypeQuickView = 10001014;
        private const int TypeView = 10001015;
        private const int TypeDashboard = 10001016;
        private const int TypeChart = 10001017;

        /// <summary>
        /// Executes the forms/views/charts crawl for a given solution.
        /// </summary>
        /// <param name="service">Organization service.</param>
        /// <param name="trace">Tracing service.</param>
        /// <param name="solutionId">Solution to crawl.</param>
        /// <param name="crawlConfigId">Crawl config to associate components with.</param>
        /// <returns>Crawl result.</returns>
        public static CrawlResult Execute(IOrganizationService service, ITracingService trace, Guid solutionId, Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlFormsViewsHandler: Starting forms/views/dashboards/charts crawl.");

            // All six types are loaded, including the four that one system form may map to, so a
            // row is found by source id whichever of them it was stored under.
            int[] managedTypes = {
                TypeMainForm, TypeQuickCreate, TypeQuickView,
                TypeDashboard, TypeView, TypeChart
            };
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, managedTypes);
            // Ids compare ignoring case so a stored id in upper case still matches Guid.ToString's
            // lower-case output.
            var foundSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ProcessSystemForms(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessViews(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessCharts(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // Needs the ids from all three passes, so it must stay after them; the helper's
            // returned count becomes Removed.
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, foundSourceIds);

            trace.Trace("CrawlFormsViewsHandler: Complete. Found={0}, Created={1}, Updated={2}, Skipped={3}, Removed={4}",
                result.Found, result.Created, result.Updated, result.Skipped, result.Removed);
            return result;
        }

        /// <summary>
        /// Processes system form components (component type 60), mapping to main form, quick create form, quick view form, or dashboard.
        /// </summary>
        private static void ProcessSystemForms(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentSystemForm);
            // Found counts every listed id, including forms later skipped for an unmapped form
            // type, a missing record or an error.
            result.Found += componentIds.Count;
            trace.Trace("CrawlFormsViewsHandler: Found {0} system form components.", componentIds.Count);

            foreach (var formId in componentIds)
            {
                try
                {
                    var sourceId = formId.ToString();
                    // Recorded before the fetch and the form-type check, so a form skipped for an
                    // unmapped type or a failed load still counts as seen and its existing row is
                    // not treated as removed.
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("systemform")
                    {
                        ColumnSet = new ColumnSet("name", "objecttypecode", "type", "formxml", "description", "modifiedon"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("formid", ConditionOperator.Equal, formId)
                            }
                        }
                    };

                    // Filtered on the primary key, so at most one row comes back; none means the
                    // listed form has no readable record and it is counted as skipped.
                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var form = results.Entities[0];
                    var name = form.GetAttributeValue<string>("name") ?? "(Unnamed Form)";
                    var entityLogicalName = form.GetAttributeValue<string>("objecttypecode");
                    // A missing type becomes -1, which MapFormType leaves unmapped, so such a form
                    // is skipped.
                    var formTypeValue = form.GetAttributeValue<OptionSetValue>("type")?.Value ?? -1;
                    var xml = form.GetAttributeValue<string>("formxml");
                    var modifiedOn = form.GetAttributeValue<DateTime?>("modifiedon");

                    var componentType = MapFormType(formTypeValue);
                    // A result of -1 means the form type has no matching component type; the form
                    // is counted as skipped and nothing is written for it.
                    if (componentType == -1)
                    {
                        result.Skipped++;
                        continue;
                    }

                    // Build display name with entity logical name prefix
                    var displayName = name;
                    // Example: objecttypecode "account" and name "Information" give "account -
                    // Information"; with no table name the bare name is used.
                    if (!string.IsNullOrEmpty(entityLogicalName))
                    {
                        displayName = $"{entityLogicalName} - {name}";
                    }

                    // The table's logical name is stored as vb_entity_logical_name, and formxml is
                    // kept as the raw metadata exactly as read.
                    CreateOrUpdateComponent(service, existing, sourceId, displayName, componentType,
                        crawlConfigId, modifiedOn, entityLogicalName, xml, result);
                }
                catch (Exception ex)
                {
                    // Any failure for one form, including a failed write, is traced and counted as
                    // skipped so the remaining forms are still processed.
                    trace.Trace("CrawlFormsViewsHandler: Error processing form {0}: {1}", formId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Processes view components (component type 26), mapping to a single "View" type.
        /// </summary>
        private static void ProcessViews(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentView);
            result.Found += componentIds.Count;
            trace.Trace("CrawlFormsViewsHandler: Found {0} view components.", componentIds.Count);

            foreach (var savedQueryId in componentIds)
            {
                try
                {
                    var sourceId = savedQueryId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("savedquery")
                    {
                        ColumnSet = new ColumnSet("name", "returnedtypecode", "fetchxml", "layoutxml", "description", "modifiedon", "querytype"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("savedqueryid", ConditionOperator.Equal, savedQueryId)
                            }
                        }
                    };

                    // Filtered on the primary key, so at most one saved query comes back; none
                    // counts as skipped.
                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var view = results.Entities[0];
                    var name = view.GetAttributeValue<string>("name") ?? "(Unnamed View)";
                    var entityLogicalName = view.GetAttributeValue<string>("returnedtypecode");
                    var fetchXml = view.GetAttributeValue<string>("fetchxml");
                    var layoutXml = view.GetAttributeValue<string>("layoutxml");
                    var modifiedOn = view.GetAttributeValue<DateTime?>("modifiedon");

                    // Build display name
                    var displayName = name;
                    if (!string.IsNullOrEmpty(entityLogicalName))
                    {
                        // Example: returnedtypecode "contact" and name "Active Contacts" give
                        // "contact - Active Contacts".
                        displayName = $"{entityLogicalName} - {name}";
                    }

                    // Combine fetchxml and layoutxml for raw metadata
                    string rawMetadata = null;
                    // Raw metadata stays null only when both parts are null or empty; an update
                    // then writes null and clears the stored value.
                    if (!string.IsNullOrEmpty(fetchXml) || !string.IsNullOrEmpty(layoutXml))
                    {
                        // Both parts are inserted as they are, not escaped, so their XML becomes
                        // child markup; a null part leaves its element empty, e.g. fetchxml
                        // "<fetch/>" with no layout gives a ViewDefinition whose FetchXml holds
                        // <fetch/> and whose LayoutXml is empty.
                        rawMetadata = $"<ViewDefinition><FetchXml>{fetchXml}</FetchXml><LayoutXml>{layoutXml}</LayoutXml></ViewDefinition>";
                    }

                    // Every saved query gets the single view type, whatever its kind.
                    CreateOrUpdateComponent(service, existing, sourceId, displayName, TypeView,
                        crawlConfigId, modifiedOn, entityLogicalName, rawMetadata, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlFormsViewsHandler: Error processing view {0}: {1}", savedQueryId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Processes chart components (component type 59).
        /// </summary>
        private static void ProcessCharts(IOrganizationService service, ITracingService trace, Guid solutionId,
            Guid crawlConfigId, Dictionary<string, Entity> existing, HashSet<string> foundSourceIds, CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, SolutionComponentChart);
            result.Found += componentIds.Count;
            trace.Trace("CrawlFormsViewsHandler: Found {0} chart components.", componentIds.Count);

            foreach (var chartId in componentIds)
            {
                try
                {
                    var sourceId = chartId.ToString();
                    foundSourceIds.Add(sourceId);

                    // Charts are read from savedqueryvisualization, filtered on the id the
                    // solution lists, so at most one row comes back.
                    var query = new QueryExpression("savedqueryvisualization")
                    {
                        ColumnSet = new ColumnSet("name", "primaryentitytypecode", "datadescription", "presentationdescription", "description", "modifiedon"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("savedqueryvisualizationid", ConditionOperator.Equal, chartId)
                            }
                        }
                    };

                    var results = service.RetrieveMultiple(query);
                    if (results.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var chart = results.Entities[0];
                    var name = chart.GetAttributeValue<string>("name") ?? "(Unnamed Chart)";
                    var entityLogicalName = chart.GetAttributeValue<string>("primaryentitytypecode");
                    var dataDescription = chart.GetAttributeValue<string>("datadescription");
                    var presentationDescription = chart.GetAttributeValue<string>("presentationdescription");
                    var modifiedOn = chart.GetAttributeValue<DateTime?>("modifiedon");

                    // Build display name
                    var displayName = name;
                    if (!string.IsNullOrEmpty(entityLogicalName))
                    {
                        // Example: primaryentitytypecode "opportunity" and name "Pipeline" give
                        // "opportunity - Pipeline".
                        displayName = $"{entityLogicalName} - {name}";
                    }

                    // Combine data and presentation descriptions for raw metadata
                    string rawMetadata = null;
                    // Stays null only when both descriptions are null or empty; otherwise both are
                    // wrapped, with an empty element standing in for a missing part.
                    if (!string.IsNullOrEmpty(dataDescription) || !string.IsNullOrEmpty(presentationDescription))
                    {
                        // Data and presentation XML are inserted as they are under
                        // ChartDefinition, so they become child markup rather than escaped text.
                        rawMetadata = $"<ChartDefinition><DataDescription>{dataDescription}</DataDescription><PresentationDescription>{presentationDescription}</PresentationDescription></ChartDefinition>";
                    }

                    CreateOrUpdateComponent(service, existing, sourceId, displayName, TypeChart,
                        crawlConfigId, modifiedOn, entityLogicalName, rawMetadata, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlFormsViewsHandler: Error processing chart {0}: {1}", chartId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Maps Dataverse systemform.type OptionSet values to vb_component_type values.
        /// </summary>
        private static int MapFormType(int formType)
        {
            // Form type codes map as 2 to main form, 7 to quick create, 6 to quick view and 0 to
            // dashboard; any other value, including the -1 used for a missing type, returns -1.
            switch (formType)
            {
                case 2: return TypeMainForm;
                case 7: return TypeQuickCreate;
                case 6: return TypeQuickView;
                case 0: return TypeDashboard;
                default: return -1;                          // Skip other types
            }
        }

        /// <summary>
        /// Creates or updates a vb_component record.
        /// </summary>
        private static void CreateOrUpdateComponent(IOrganizationService service, Dictionary<string, Entity> existing,
            string sourceId, string name, int componentType, Guid crawlConfigId, DateTime? modifiedOn,
            string entityLogicalName, string rawMetadata, CrawlResult result)
        {
            // Same create-or-update flow as the app-module handler's, except this one stores the
            // table's logical name in vb_entity_logical_name, passed through CrawlHelper.Truncate
            // with a limit of 200, instead of a unique name.
            if (existing.TryGetValue(sourceId, out var existingRow))
            {
                // When the helper finds no reason to write, based on the stored row and the
                // source's modifiedon, nothing is sent and the id counts as skipped.
                if (!CrawlHelper.NeedsUpdate(existingRow, modifiedOn))
                {
                    result.Skipped++;
                    return;
                }

                // An Entity carrying only the row id and the columns below changes just those
                // columns on the stored row.
                var update = new Entity(EntityComponent, existingRow.Id);
                update["vb_name"] = CrawlHelper.TruncateName(name);
                update["vb_component_type"] = new OptionSetValue(componentType);
                update["vb_entity_logical_name"] = CrawlHelper.Truncate(entityLogicalName, 200);
                update["vb_raw_metadata"] = rawMetadata;
                update["vb_crawl_status"] = new OptionSetValue(StatusActive);
                update["vb_crawled_on"] = DateTime.UtcNow;
                // Without a source date the stored vb_source_modified_on is kept, since an update
                // changes only the attributes it carries.
                if (modifiedOn.HasValue)
                {
                    update["vb_source_modified_on"] = modifiedOn.Value;
                }

                service.Update(update);
                result.Updated++;
            }
            else
            {
                // Entity logical name and raw metadata are added to the fields the helper fills in
                // for a new row.
                var record = CrawlHelper.CreateComponentRecord(name, sourceId, componentType, crawlConfigId, modifiedOn);
                record["vb_entity_logical_name"] = CrawlHelper.Truncate(entityLogicalName, 200);
                record["vb_raw_metadata"] = rawMetadata;

                // No existing row is passed; a false return from the helper counts as skipped
                // rather than created.
                if (CrawlHelper.UpsertComponent(service, null, record, crawlConfigId)) result.Created++;
                else result.Skipped++;
            }
        }
    }
}
