/*
 * Produces an AI-written summary for one component record, stores it on that record and returns
 * it. ExecutePlugin validates the id, checks the license, reads the component's fields, turns its
 * type into a label with GetComponentTypeName, and passes the pieces to AiClient.GenerateSummary.
 * An error thrown by the AI call is logged as an ai_error analytics event and rethrown, and an
 * empty reply returns Success false with nothing saved. A real summary is written back with a
 * timestamp and a new crawl status, logged as an ai_summary event, and returned.
 */
using System;
using System.Diagnostics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Custom Action Plugin: vb_vbcCartographerGenerateAISummary
    /// Generates an AI summary for a single vb_component record.
    /// Returns the generated summary text and saves it back to the component record.
    /// </summary>
    public class GenerateAISummaryPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string componentIdStr = ctx.GetInputParameter<string>("ComponentId");
            // A missing or non-GUID id ends the call with Success false and an empty summary
            // rather than an error.
            if (string.IsNullOrWhiteSpace(componentIdStr) || !Guid.TryParse(componentIdStr, out Guid componentId))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("Summary", string.Empty);
                return;
            }

            ctx.Trace($"GenerateAISummaryPlugin: Generating summary for component {componentIdStr}.");

            // ─── LICENSE CHECK ────────────────────────────────────────────
            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
            // The license check runs before the component is read or the AI is called, and an
            // inactive license throws.
            if (!ConfigurationHelper.IsLicenseActive(config))
            {
                throw new InvalidPluginExecutionException(
                    "License is not active. Please activate your Cartographer license.");
            }

            // ─── Retrieve Component Details ───────────────────────────────
            var component = ctx.Service.Retrieve(
                "vb_component",
                componentId,
                new ColumnSet(
                    "vb_name",
                    "vb_unique_name",
                    "vb_component_type",
                    "vb_entity_logical_name",
                    "vb_trigger_event",
                    "vb_trigger_attributes",
                    "vb_execution_stage",
                    "vb_connectors_used",
                    "vb_raw_metadata",
                    "vb_crawlconfiguration"));

            // Absent text fields fall back to Unknown for the name and to empty strings for the
            // rest, so the AI call always receives non-null strings.
            string name               = component.GetAttributeValue<string>("vb_name")       ?? "Unknown";
            var componentType         = component.GetAttributeValue<OptionSetValue>("vb_component_type");
            string entity             = component.GetAttributeValue<string>("vb_entity_logical_name")   ?? string.Empty;
            string trigger            = component.GetAttributeValue<string>("vb_trigger_event")          ?? string.Empty;
            string rawMetadata        = component.GetAttributeValue<string>("vb_raw_metadata")          ?? string.Empty;

            // Type labels come from this file's own table, which names a JavaScript web resource
            // "JavaScript Web Resource"; the export shows "JavaScript".
            string componentTypeName  = GetComponentTypeName(componentType?.Value ?? 0);

            // ─── Call AI ──────────────────────────────────────────────────
            ctx.Trace("Calling AiClient.GenerateSummary...");
            string summary;
            // Only the AI call sits in this try, so a failure while reading the component or,
            // later, while updating it is not logged as ai_error.
            try
            {
                summary = AiClient.GenerateSummary(
                    ctx.Service,
                    componentType: componentTypeName,
                    componentName: name,
                    entityName:    entity,
                    triggerEvent:  trigger,
                    rawMetadata:   rawMetadata,
                    trace:         ctx.TracingService);
            }
            catch (Exception aiEx)
            {
                // The message is cut to its first 500 characters before it is logged; a
                // 1200-character message is stored as characters 0 to 499.
                string aiErrMsg = aiEx.Message ?? aiEx.ToString();
                if (aiErrMsg.Length > 500) aiErrMsg = aiErrMsg.Substring(0, 500);
                AnalyticsHelper.LogEvent(
                    ctx.Service,
                    ctx.TracingService,
                    eventType: "ai_error",
                    componentCount: 0,
                    aiCallCount: 0,
                    details:   aiErrMsg);
                // A bare throw rethrows the same exception with its stack trace, so the caller
                // still sees the AI error after the event is logged.
                throw;
            }

            // A null or whitespace reply leaves the component unchanged and logs no ai_summary
            // event.
            if (string.IsNullOrWhiteSpace(summary))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("Summary", string.Empty);
                ctx.Trace("AI returned an empty summary.");
                return;
            }

            // ─── Save Summary to Component Record ─────────────────────────
            var update = new Entity("vb_component", componentId);
            // The update entity carries only these three columns, so the component's other fields
            // are left as they are.
            update["vb_ai_summary"]              = summary;
            // The generated-on time is recorded in UTC.
            update["vb_ai_summary_generated_on"] = DateTime.UtcNow;
            // Marks the component as AI-summarized; ExportComponentsPlugin skips only the Removed
            // status.
            update["vb_crawl_status"]            = new OptionSetValue(Constants.CompCrawlStatus.AiSummarized);
            ctx.Service.Update(update);

            // ─── Log Analytics (AI Summary action) ────────────────────────
            AnalyticsHelper.LogEvent(
                ctx.Service,
                ctx.TracingService,
                eventType:  "ai_summary",
                componentCount: 0,
                aiCallCount: 1,
                details:    $"{name} ({componentTypeName})");

            // ─── Return Result ────────────────────────────────────────────
            ctx.SetOutputParameter("Success", true);
            // Success and the summary are set only after the record update and the analytics
            // logging have both finished.
            ctx.SetOutputParameter("Summary", summary);
            ctx.Trace($"GenerateAISummaryPlugin: Summary generated and saved.");
        }

        /// <summary>
        /// Maps the stored type value to the label passed to the AI and used in the analytics
        /// details; for example, a plugin step named Account Sync logs "Account Sync (Plugin
        /// Step)", and unlisted values become Unknown.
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
            Constants.ComponentType.JavaScriptWebResource => "JavaScript Web Resource",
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
    }
}
