/*
 * Builds a CSV export of every crawled component that belongs to one crawl configuration and
 * returns it as Base64 text with a suggested file name. ExecutePlugin validates the id, checks the
 * license and reads the configuration's solution name. It then pages through the component records
 * with QueryAllComponents, turns them into rows with BuildCsv and CsvEscape, and prefixes a UTF-8
 * byte order mark before encoding. The file name joins a cleaned solution name with a UTC
 * timestamp, an export analytics event is logged, and only then are the three output parameters
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Custom Action Plugin: vb_vbcCartographerExportComponents
    /// Exports all crawled components of a CrawlConfiguration as a CSV file.
    /// Returns a Base64-encoded CSV and a suggested filename.
    /// </summary>
    public class ExportComponentsPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            // ─── Read Parameters ──────────────────────────────────────────
            string crawlConfigIdStr = ctx.GetInputParameter<string>("CrawlConfigurationId");
            // Format defaults to excel when absent; the value is recorded in the trace and as the
            // analytics event's details.
            string format           = ctx.GetInputParameter<string>("Format") ?? "excel";

            // A missing or non-GUID id ends the call quietly with Success false and empty outputs,
            // whereas an inactive license below throws, so callers must handle two different
            // failure shapes.
            if (string.IsNullOrWhiteSpace(crawlConfigIdStr) || !Guid.TryParse(crawlConfigIdStr, out Guid crawlConfigId))
            {
                ctx.SetOutputParameter("Success",    false);
                ctx.SetOutputParameter("FileBase64", string.Empty);
                ctx.SetOutputParameter("FileName",   string.Empty);
                return;
            }

            ctx.Trace($"ExportComponentsPlugin: CrawlConfig={crawlConfigIdStr}, Format={format}");

            // ─── LICENSE CHECK ────────────────────────────────────────────
            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
            // The license is checked before any component data is read, so an inactive license
            // surfaces to the caller as an InvalidPluginExecutionException instead of a Success
            // false result.
            if (!ConfigurationHelper.IsLicenseActive(config))
            {
                throw new InvalidPluginExecutionException(
                    "License is not active. Please activate your Cartographer license.");
            }

            // ─── Retrieve Solution Name for File Name ────────────────────
            var crawlConfig = ctx.Service.Retrieve(
                "vb_crawlconfiguration",
                crawlConfigId,
                new ColumnSet("vb_solution_display_name", "vb_solution_unique_name"));

            // The display name wins, then the unique name, then the literal Export; only a null
            // falls through, so an empty display name is kept and yields an empty cleaned name in
            // the file name.
            string solutionName = crawlConfig.GetAttributeValue<string>("vb_solution_display_name")
                               ?? crawlConfig.GetAttributeValue<string>("vb_solution_unique_name")
                               ?? "Export";

            // ─── Query All Components ────────────────────────────────────
            var components = QueryAllComponents(ctx.Service, crawlConfigId);
            ctx.Trace($"Found {components.Count} components to export.");

            // ─── Build CSV Content ────────────────────────────────────────
            string csvContent = BuildCsv(components);

            // ─── Encode as Base64 ─────────────────────────────────────────
            byte[] bom     = Encoding.UTF8.GetPreamble(); // UTF-8 BOM for Excel compatibility
            // Encoding.UTF8.GetBytes adds no preamble itself, so the BOM bytes from GetPreamble
            // are joined in front by hand before the whole buffer is Base64-encoded.
            byte[] body    = Encoding.UTF8.GetBytes(csvContent);
            byte[] allBytes= bom.Concat(body).ToArray();
            string base64  = Convert.ToBase64String(allBytes);

            // ─── Build File Name ──────────────────────────────────────────
            string safeName   = SanitizeFileName(solutionName);
            // The stamp is in UTC and 24-hour form, year-month-day then hour-minute-second, so two
            // exports of the same solution within the same second get the same file name.
            string dateStamp  = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // For a display name "Sales & Service App" the result is
            // Cartographer-Sales--Service-App-<stamp>.csv: the ampersand is dropped, which leaves
            // two spaces, and each space becomes a hyphen.
            string fileName   = $"Cartographer-{safeName}-{dateStamp}.csv";

            // ─── Log Analytics (Export action) ────────────────────────────
            AnalyticsHelper.LogEvent(
                ctx.Service,
                ctx.TracingService,
                eventType:  "export",
                componentCount: components.Count,
                aiCallCount: 0,
                details:    format);

            // ─── Return Results ───────────────────────────────────────────
            ctx.SetOutputParameter("Success",    true);
            ctx.SetOutputParameter("FileBase64", base64);
            ctx.SetOutputParameter("FileName",   fileName);

            ctx.Trace($"ExportComponentsPlugin: Export completed. File: {fileName}");
        }

        /// <summary>Queries all non-removed vb_component records for the given CrawlConfiguration.</summary>
        private static List<Entity> QueryAllComponents(IOrganizationService service, Guid crawlConfigId)
        {
            var all      = new List<Entity>();
            // Components in the Removed crawl status are filtered out on the server; the server
            // sorts by type alone, and BuildCsv sorts again by type and name, so row order in the
            // file does not depend on this order.
            var query    = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet(
                    "vb_name",
                    "vb_unique_name",
                    "vb_component_type",
                    "vb_entity_logical_name",
                    "vb_trigger_event",
                    "vb_execution_stage",
                    "vb_ai_summary",
                    "vb_crawl_status",
                    "vb_is_managed"),
                Criteria     = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_crawl_status", ConditionOperator.NotEqual, Constants.CompCrawlStatus.Removed),
                    }
                },
                Orders =
                {
                    new OrderExpression("vb_component_type", OrderType.Ascending),
                },
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 },
            };

            EntityCollection results;
            // Each pass fetches up to 5000 records, and both the page number and the previous
            // response's paging cookie must move forward before the next call; for 12,000 matching
            // components the loop makes three calls returning 5000, 5000 and 2000 and stops when
            // MoreRecords is false.
            do
            {
                results = service.RetrieveMultiple(query);
                all.AddRange(results.Entities);
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = results.PagingCookie;
            } while (results.MoreRecords);

            return all;
        }

        /// <summary>Builds a RFC 4180-compliant CSV string with headers and component rows.</summary>
        private static string BuildCsv(List<Entity> components)
        {
            // The header row is written even when there are no components, so an empty result
            // still yields a one-line file; every row ends with AppendLine's Environment.NewLine.
            var sb = new StringBuilder();

            // Header row
            sb.AppendLine(string.Join(",",
                "Component Type",
                "Name",
                "Unique Name",
                "Entity",
                "Trigger Event",
                "Execution Stage",
                "Managed",
                "AI Summary"));

            // Data rows grouped by component type
            var grouped = components
                .GroupBy(c => c.GetAttributeValue<OptionSetValue>("vb_component_type")?.Value ?? 0)
                .OrderBy(g => g.Key);

            // Groups come out in ascending numeric option value, not in alphabetical label order,
            // and a record with no type is counted as 0.
            foreach (var group in grouped)
            {
                string typeLabel = GetComponentTypeName(group.Key);
                // Within a group, rows sort by vb_name with the default comparer, which puts
                // records that have no name first.
                foreach (var c in group.OrderBy(c => c.GetAttributeValue<string>("vb_name")))
                {
                    string name        = CsvEscape(c.GetAttributeValue<string>("vb_name") ?? string.Empty);
                    string uniqueName  = CsvEscape(c.GetAttributeValue<string>("vb_unique_name") ?? string.Empty);
                    string entity      = CsvEscape(c.GetAttributeValue<string>("vb_entity_logical_name") ?? string.Empty);
                    string trigger     = CsvEscape(c.GetAttributeValue<string>("vb_trigger_event") ?? string.Empty);
                    // Stage skips CsvEscape because it comes from the fixed labels below, none of
                    // which holds a comma, quote or line break; an unlisted value gives an empty
                    // cell.
                    string stage       = GetExecutionStageName(c.GetAttributeValue<OptionSetValue>("vb_execution_stage")?.Value ?? 0);
                    // A missing managed flag is treated the same as false and written as No.
                    string managed     = c.GetAttributeValue<bool?>("vb_is_managed") == true ? "Yes" : "No";
                    string aiSummary   = CsvEscape(c.GetAttributeValue<string>("vb_ai_summary") ?? string.Empty);

                    // The type label goes through CsvEscape like the free-text columns, and the
                    // cells are joined in the same order as the header.
                    sb.AppendLine(string.Join(",",
                        CsvEscape(typeLabel),
                        name,
                        uniqueName,
                        entity,
                        trigger,
                        stage,
                        managed,
                        aiSummary));
                }
            }

            return sb.ToString();
        }

        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // A value is quoted only when it holds a comma, quote, CR or LF, and inner quotes are
            // doubled, so He said "hi", ok becomes "He said ""hi"", ok"; null and empty both give
            // an empty cell, and leading or trailing spaces stay unquoted.
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        private static string SanitizeFileName(string name)
        {
            // Remove invalid filename characters
            var sb = new StringBuilder();
            // Only letters, digits, hyphen, underscore and space survive, and IsLetterOrDigit
            // accepts letters from any script; outer spaces are then trimmed and inner ones become
            // hyphens, and a name with none of these characters gives an empty string.
            foreach (char c in name)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')
                    sb.Append(c);
            return sb.ToString().Trim().Replace(' ', '-');
        }

        /// <summary>
        /// Maps the stored option value to the Type column label, and values not listed here are
        /// written as Unknown. GenerateAISummaryPlugin keeps its own copy of this table, so a label
        /// change here does not reach the text sent to the AI.
        /// </summary>
        private static string GetComponentTypeName(int value) => value switch
        {
            Constants.ComponentType.PluginStep => "Plugin Step",
            Constants.ComponentType.CloudFlowAutomated => "Cloud Flow (Automated)",
            Constants.ComponentType.CloudFlowScheduled => "Cloud Flow (Scheduled)",
            Constants.ComponentType.CloudFlowInstant => "Cloud Flow (Instant)",
            Constants.ComponentType.BusinessRule => "Business Rule",
            Constants.ComponentType.ClassicWorkflow => "Classic Workflow",
            Constants.ComponentType.CustomAction => "Custom Action",
            Constants.ComponentType.CustomApi => "Custom API",
            Constants.ComponentType.JavaScriptWebResource => "JavaScript",
            Constants.ComponentType.HtmlWebResource => "HTML Web Resource",
            Constants.ComponentType.CssWebResource => "CSS Web Resource",
            Constants.ComponentType.EntityFormMain => "Main Form",
            Constants.ComponentType.EntityFormQuickCreate => "Quick Create Form",
            Constants.ComponentType.EntityFormQuickView => "Quick View Form",
            Constants.ComponentType.EntityViewSystem => "System View",
            Constants.ComponentType.DashboardSystem => "System Dashboard",
            Constants.ComponentType.Chart => "Chart",
            Constants.ComponentType.CustomPage => "Custom Page",
            Constants.ComponentType.CanvasApp => "Canvas App",
            Constants.ComponentType.ModelDrivenApp => "Model-Driven App",
            Constants.ComponentType.SiteMap => "Site Map",
            Constants.ComponentType.SecurityRole => "Security Role",
            Constants.ComponentType.BusinessProcessFlow => "Business Process Flow",
            Constants.ComponentType.DesktopFlow => "Desktop Flow",
            Constants.ComponentType.ConnectionReference => "Connection Reference",
            Constants.ComponentType.EnvironmentVariable => "Environment Variable",
            Constants.ComponentType.CustomConnector => "Custom Connector",
            Constants.ComponentType.TableEntity => "Table (Entity)",
            Constants.ComponentType.ColumnField => "Column (Field)",
            Constants.ComponentType.Relationship => "Relationship",
            Constants.ComponentType.OptionSetGlobal => "Global Option Set",
            Constants.ComponentType.RibbonCommandBar => "Ribbon / Command Bar",
            Constants.ComponentType.Other => "Other",
            _ => "Unknown",
        };

        /// <summary>
        /// Stage labels for the Execution Stage column; a value not listed yields an empty string
        /// rather than Unknown, which leaves the cell blank.
        /// </summary>
        private static string GetExecutionStageName(int value) => value switch
        {
            Constants.ExecutionStage.PreValidation => "Pre-Validation",
            Constants.ExecutionStage.PreOperation => "Pre-Operation",
            Constants.ExecutionStage.PostOperation => "Post-Operation",
            Constants.ExecutionStage.Async => "Async",
            Constants.ExecutionStage.NA => "N/A",
            _ => string.Empty,
        };
    }
}
