/*
 * Generates a Markdown user guide for a model-driven app through AiClient and stores it on a
 * vb_userguide record keyed by crawl configuration and app module component id. ExecutePlugin
 * validates both ids, checks that the license is active and not on the blocked tier, and reads the
 * app name from a vb_component row. GatherComponentSummaries then pages through the non-removed
 * components of the crawl configuration that have an AI summary. BuildGuidePrompt groups those
 * summaries by entity into the prompt text, and UpsertUserGuide writes the result only when the AI
 * returns content. Invalid ids or an empty AI answer end with Success false, while license
 * failures throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Custom Action plugin that generates an AI-powered user guide for a Model-Driven App.
    /// </summary>
    public class GenerateUserGuidePlugin : BasePlugin
    {
        /// <summary>
        /// Each normal return sets both Success and GuideContent.
        /// </summary>
        protected override void ExecutePlugin(PluginContext ctx)
        {
            var crawlConfigIdStr = ctx.GetInputParameter<string>("CrawlConfigurationId");
            var appModuleIdStr = ctx.GetInputParameter<string>("AppModuleId");

            // If either id fails to parse, the call ends with Success false and empty content
            // before any license check or query runs.
            if (string.IsNullOrWhiteSpace(crawlConfigIdStr) || !Guid.TryParse(crawlConfigIdStr, out var crawlConfigId))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("GuideContent", string.Empty);
                return;
            }

            if (string.IsNullOrWhiteSpace(appModuleIdStr) || !Guid.TryParse(appModuleIdStr, out var appModuleId))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("GuideContent", string.Empty);
                return;
            }

            ctx.Trace("GenerateUserGuidePlugin: CrawlConfig={0}, AppModuleId={1}", crawlConfigIdStr, appModuleIdStr);

            // Check license
            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
            // The active-license check comes first, so an inactive license fails with its own
            // message even when it is also on the blocked tier.
            if (!ConfigurationHelper.IsLicenseActive(config))
            {
                throw new InvalidPluginExecutionException("License is not active. Please activate your Cartographer license.");
            }

            // Check license tier - Professional+ required
            var licenseTier = config.GetAttributeValue<OptionSetValue>("vb_license_tier");
            // Only this one tier value is blocked, and a missing tier passes. An analytics event
            // is logged before the exception is thrown.
            if (licenseTier != null && licenseTier.Value == 10001000) // Free
            {
                AnalyticsHelper.LogEvent(ctx.Service, ctx.TracingService, "feature_gate_hit", 0, 0,
                    "{\"feature\": \"user_guide\", \"tier\": \"free\"}");
                throw new InvalidPluginExecutionException("User Guide generation is available on Professional and Enterprise plans. Please upgrade your license.");
            }

            // Retrieve app module name
            var appModuleComp = ctx.Service.Retrieve("vb_component", appModuleId, new ColumnSet("vb_name", "vb_raw_metadata", "vb_crawlconfiguration"));
            // AppModuleId is the id of a vb_component row, and its vb_name becomes the app name in
            // the prompt and on the guide record, with 'Unknown App' used when it is missing.
            var appName = appModuleComp.GetAttributeValue<string>("vb_name") ?? "Unknown App";
            ctx.Trace("App name: {0}", appName);

            // Gather component summaries for this crawl config
            var componentSummaries = GatherComponentSummaries(ctx.Service, crawlConfigId);
            ctx.Trace("Gathered {0} component summaries.", componentSummaries.Count);

            // Build prompt
            var prompt = BuildGuidePrompt(appName, componentSummaries);

            // Call AiClient
            ctx.Trace("Calling AiClient.GenerateContent for user guide...");
            var guideContent = AiClient.GenerateContent(ctx.Service, prompt, ctx.TracingService);

            // An empty or whitespace reply counts as failure. No guide record is written and no
            // analytics event is logged for it.
            if (string.IsNullOrWhiteSpace(guideContent))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("GuideContent", string.Empty);
                ctx.Trace("AI returned empty guide content.");
                return;
            }

            // Upsert UserGuide record
            UpsertUserGuide(ctx, crawlConfigId, appModuleId, appName, guideContent);

            // Log analytics
            AnalyticsHelper.LogEvent(ctx.Service, ctx.TracingService, "user_guide", 0, 0, $"{appName} (length: {guideContent.Length})");

            ctx.SetOutputParameter("Success", true);
            ctx.SetOutputParameter("GuideContent", guideContent);
            ctx.Trace("GenerateUserGuidePlugin: Guide generated successfully.");
        }

        /// <summary>
        /// Gathers the component summaries for a crawl config.
        /// </summary>
        private static List<ComponentSummaryInfo> GatherComponentSummaries(IOrganizationService service, Guid crawlConfigId)
        {
            // The filter spans the whole crawl configuration, not just this app's components, so
            // the prompt describes every summarised component the crawl found.
            var summaries = new List<ComponentSummaryInfo>();

            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_name", "vb_component_type", "vb_entity_logical_name", "vb_ai_summary"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_ai_summary", ConditionOperator.NotNull),
                        new ConditionExpression("vb_crawl_status", ConditionOperator.NotEqual, Constants.CompCrawlStatus.Removed)
                    }
                },
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 }
            };

            EntityCollection result;
            // Pages of 5000 rows are fetched until MoreRecords is false. PageNumber is advanced
            // and the previous page's cookie is passed on, so each request continues after the
            // last row returned. With 12000 matches the loop runs three times: 5000, 5000 and
            // 2000.
            do
            {
                result = service.RetrieveMultiple(query);
                foreach (var entity in result.Entities)
                {
                    var summary = entity.GetAttributeValue<string>("vb_ai_summary");
                    // The NotNull condition still lets whitespace-only summaries through, so they
                    // are filtered out here.
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        summaries.Add(new ComponentSummaryInfo
                        {
                            Name = entity.GetAttributeValue<string>("vb_name") ?? "Unknown",
                            ComponentType = entity.GetAttributeValue<OptionSetValue>("vb_component_type")?.Value ?? 0,
                            EntityLogicalName = entity.GetAttributeValue<string>("vb_entity_logical_name") ?? string.Empty,
                            AiSummary = summary
                        });
                    }
                }
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = result.PagingCookie;
            }
            while (result.MoreRecords);

            return summaries;
        }

        /// <summary>
        /// Builds the AI prompt for guide generation.
        /// </summary>
        private static string BuildGuidePrompt(string appName, List<ComponentSummaryInfo> summaries)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Generate a comprehensive user guide for the Model-Driven App named \"{appName}\".");
            sb.AppendLine();
            sb.AppendLine("The guide should be written in Markdown and include:");
            sb.AppendLine("1. An overview of the application's purpose");
            sb.AppendLine("2. Descriptions of each entity/table the app works with");
            sb.AppendLine("3. Key business processes and automations");
            sb.AppendLine("4. Step-by-step instructions for common tasks");
            sb.AppendLine("5. Notes on any integrations or external connectors");
            sb.AppendLine();
            sb.AppendLine("## Component Summaries");
            sb.AppendLine();

            // Group by entity name for context
            var grouped = summaries.GroupBy(s => string.IsNullOrEmpty(s.EntityLogicalName) ? "(Global)" : s.EntityLogicalName);
            // Components without an entity name are grouped under '(Global)'. Groups sort by key
            // and items by name, so the same data yields the same prompt. Each item becomes a line
            // such as '- **Name**: summary' under a heading like '### Entity: account'.
            foreach (var group in grouped.OrderBy(g => g.Key))
            {
                sb.AppendLine($"### Entity: {group.Key}");
                foreach (var comp in group.OrderBy(c => c.Name))
                {
                    sb.AppendLine($"- **{comp.Name}**: {comp.AiSummary}");
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// UPSERTs a UserGuide record.
        /// </summary>
        private static void UpsertUserGuide(PluginContext ctx, Guid crawlConfigId, Guid appModuleComponentId,
            string appName, string guideContent)
        {
            // Check for existing record
            var query = new QueryExpression("vb_userguide")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet(false),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_app_module_id", ConditionOperator.Equal, appModuleComponentId.ToString())
                    }
                }
            };
            // The app module id is matched on its ToString text, the same form written on create,
            // so this lookup finds records that this method made.
            var existingRecords = ctx.Service.RetrieveMultiple(query).Entities;

            if (existingRecords.Count > 0)
            {
                // An update replaces the content, timestamp and status. vb_app_name is set only on
                // create, so an update keeps the name stored the first time.
                var existing = new Entity("vb_userguide", existingRecords[0].Id);
                existing["vb_guide_content"] = guideContent;
                existing["vb_guide_generated_on"] = DateTime.UtcNow;
                existing["vb_generation_status"] = new OptionSetValue(Constants.GenerationStatus.Complete);
                ctx.Service.Update(existing);
                ctx.Trace("Updated existing UserGuide record.");
            }
            else
            {
                // A new record carries the key fields, the app name and the content. It is marked
                // Complete straight away because the content already exists at this point.
                var userGuide = new Entity("vb_userguide");
                userGuide["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", crawlConfigId);
                userGuide["vb_app_module_id"] = appModuleComponentId.ToString();
                userGuide["vb_app_name"] = appName;
                userGuide["vb_guide_content"] = guideContent;
                userGuide["vb_guide_generated_on"] = DateTime.UtcNow;
                userGuide["vb_generation_status"] = new OptionSetValue(Constants.GenerationStatus.Complete);
                ctx.Service.Create(userGuide);
                ctx.Trace("Created new UserGuide record.");
            }
        }

        /// <summary>
        /// Lightweight container for component summary data used in prompt building.
        /// </summary>
        private class ComponentSummaryInfo
        {
            /// <summary>
            /// GatherComponentSummaries fills these fields with defaults for missing values:
            /// 'Unknown' for the name, 0 for the type and an empty entity name, which
            /// BuildGuidePrompt shows as '(Global)'.
            /// </summary>
            public string Name { get; set; }
            public int ComponentType { get; set; }
            public string EntityLogicalName { get; set; }
            public string AiSummary { get; set; }
        }
    }
}
