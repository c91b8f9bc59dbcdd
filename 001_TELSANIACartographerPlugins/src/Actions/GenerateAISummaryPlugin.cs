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
        /// <summary>
        /// Generates, saves and returns a summary for one component; an invalid ComponentId returns
        /// Success=false, while an inactive license or an AI failure throws.
        /// </summary>
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string componentIdStr = ctx.GetInputParameter<string>("ComponentId");
            if (string.IsNullOrWhiteSpace(componentIdStr) || !Guid.TryParse(componentIdStr, out Guid componentId))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("Summary", string.Empty);
                return;
            }

            ctx.Trace($"GenerateAISummaryPlugin: Generating summary for component {componentIdStr}.");

            // ─── LICENSE CHECK ────────────────────────────────────────────
            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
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

            // Only these fields feed the AI call; the other retrieved columns are not used here.
            string name               = component.GetAttributeValue<string>("vb_name")       ?? "Unknown";
            var componentType         = component.GetAttributeValue<OptionSetValue>("vb_component_type");
            string entity             = component.GetAttributeValue<string>("vb_entity_logical_name")   ?? string.Empty;
            string trigger            = component.GetAttributeValue<string>("vb_trigger_event")          ?? string.Empty;
            string rawMetadata        = component.GetAttributeValue<string>("vb_raw_metadata")          ?? string.Empty;

            // Type labels come from this file's own table, which names 10001009 "JavaScript Web
            // Resource"; the export shows "JavaScript".
            string componentTypeName  = GetComponentTypeName(componentType?.Value ?? 0);

            // ─── Call AI ──────────────────────────────────────────────────
            ctx.Trace("Calling AiClient.GenerateSummary...");
            string summary;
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
                // Truncated to 500 characters before it is logged as analytics details.
                string aiErrMsg = aiEx.Message ?? aiEx.ToString();
                if (aiErrMsg.Length > 500) aiErrMsg = aiErrMsg.Substring(0, 500);
                AnalyticsHelper.LogEvent(
                    ctx.Service,
                    ctx.TracingService,
                    eventType: "ai_error",
                    componentCount: 0,
                    aiCallCount: 0,
                    details:   aiErrMsg);
                // Rethrow keeps the original stack after the failure is logged, so the caller
                // still sees the AI error.
                throw;
            }

            // A blank summary is not saved, so any earlier summary and the crawl status stay as
            // they were.
            if (string.IsNullOrWhiteSpace(summary))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("Summary", string.Empty);
                ctx.Trace("AI returned an empty summary.");
                return;
            }

            // ─── Save Summary to Component Record ─────────────────────────
            var update = new Entity("vb_component", componentId);
            // Summary text, generation time and status are written in one update so they cannot
            // drift apart.
            update["vb_ai_summary"]              = summary;
            update["vb_ai_summary_generated_on"] = DateTime.UtcNow;
            // Marks the component as AI-summarized; ExportComponentsPlugin skips only status
            // 10001004.
            update["vb_crawl_status"]            = new OptionSetValue(10001002); // AI Done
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
            // Returned after the save, so the caller only sees a summary that was stored.
            ctx.SetOutputParameter("Summary", summary);
            ctx.Trace($"GenerateAISummaryPlugin: Summary generated and saved.");
        }

        private static string GetComponentTypeName(int value) => value switch
        {
            10001001 => "Plugin Step",
            10001002 => "Cloud Flow (Automated)",
            10001003 => "Cloud Flow (Scheduled)",
            10001004 => "Cloud Flow (Instant)",
            10001005 => "Business Rule",
            10001006 => "Classic Workflow",
            10001007 => "Custom Action",
            10001008 => "Custom API",
            10001009 => "JavaScript Web Resource",
            10001010 => "HTML Web Resource",
            10001011 => "CSS Web Resource",
            10001012 => "Main Form",
            10001013 => "Quick Create Form",
            10001014 => "Quick View Form",
            10001015 => "System View",
            10001016 => "System Dashboard",
            10001017 => "Chart",
            10001018 => "Custom Page",
            10001019 => "Canvas App",
            10001020 => "Model-Driven App",
            10001021 => "Site Map",
            10001022 => "Security Role",
            10001023 => "Business Process Flow",
            10001024 => "Desktop Flow",
            10001025 => "Connection Reference",
            10001026 => "Environment Variable",
            10001027 => "Custom Connector",
            10001028 => "Table (Entity)",
            10001029 => "Column (Field)",
            10001030 => "Relationship",
            10001031 => "Global Option Set",
            10001032 => "Ribbon / Command Bar",
            10001033 => "Other",
            _        => "Unknown",
        };
    }
}
