/*
 * Builds a Mermaid flowchart of the automation components recorded against one entity in one crawl
 * configuration, stores it on a vb_entitydiagram record and returns it as an output parameter.
 * ExecutePlugin validates the two inputs, applies the license tier gate, queries vb_component and
 * buckets the rows by trigger event. BuildMermaidDiagram turns those buckets into subgraphs, using
 * SanitizeNodeId for identifiers and GetShortTypeLabel for type captions. UpsertEntityDiagram then
 * finds the record keyed by crawl configuration and entity name and updates it, or creates one
 * when none exists. Bad input ends with Success false rather than an exception, while the tier
 * gate throws.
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
    /// Generates a Mermaid flowchart definition string for an entity
    /// based on the components linked to it via vb_entity_logical_name.
    ///
    /// Input: CrawlConfigurationId (string), EntityLogicalName (string)
    /// Output: Success (bool), MermaidDefinition (string)
    /// </summary>
    public class GenerateEntityDiagramPlugin : BasePlugin
    {
        /// <summary>
        /// Each normal return sets both Success and MermaidDefinition; only the tier gate and
        /// failing service calls leave by exception.
        /// </summary>
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string crawlConfigIdStr = ctx.GetInputParameter<string>("CrawlConfigurationId");
            string entityLogicalName = ctx.GetInputParameter<string>("EntityLogicalName");

            // An unparsable crawl configuration id fails quietly with Success false and an empty
            // definition, before any trace, license check or query runs.
            if (string.IsNullOrWhiteSpace(crawlConfigIdStr) || !Guid.TryParse(crawlConfigIdStr, out Guid crawlConfigId))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("MermaidDefinition", string.Empty);
                return;
            }

            // A blank entity name is rejected the same way, since both the component query and the
            // diagram record's key depend on it.
            if (string.IsNullOrWhiteSpace(entityLogicalName))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("MermaidDefinition", string.Empty);
                return;
            }

            ctx.Trace("GenerateEntityDiagramPlugin: Entity={0}, CrawlConfig={1}", entityLogicalName, crawlConfigIdStr);

            // --- Feature gate: Professional+ required ---
            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
            // When there is no configuration record or no tier value, the gate is skipped and the
            // diagram is generated. Only the single value compared here is blocked, and the event
            // logged before the throw labels it as free.
            var licenseTier = config?.GetAttributeValue<OptionSetValue>("vb_license_tier");
            if (licenseTier != null && licenseTier.Value == 10001000)
            {
                AnalyticsHelper.LogEvent(ctx.Service, ctx.TracingService, "feature_gate_hit", 0, 0,
                    "{\"feature\": \"automation_map\", \"tier\": \"free\"}");
                throw new InvalidPluginExecutionException(
                    "Automation Map is available on Professional and Enterprise plans. Please upgrade your license.");
            }

            // --- Gather components ---
            // Query vb_component where vb_entity_logical_name == EntityLogicalName
            // AND vb_crawlconfiguration == crawlConfigId
            // AND vb_crawl_status != Removed
            // AND vb_component_type is one of: Plugin, FlowAutomated, FlowScheduled, FlowInstant,
            //     BusinessRule, Workflow, Action, BPF
            var componentTypes = new object[]
            {
                Constants.ComponentType.PluginStep,
                Constants.ComponentType.CloudFlowAutomated,
                Constants.ComponentType.CloudFlowScheduled,
                Constants.ComponentType.CloudFlowInstant,
                Constants.ComponentType.BusinessRule,
                Constants.ComponentType.ClassicWorkflow,
                Constants.ComponentType.CustomAction,
                Constants.ComponentType.BusinessProcessFlow
            };

            // The status filter drops components whose vb_crawl_status is Removed, and only
            // automation types are kept; forms, views, roles and the other types GetShortTypeLabel
            // knows never reach the diagram from this query.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_name", "vb_component_type", "vb_trigger_event", "vb_execution_stage", "vb_crawl_status"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_entity_logical_name", ConditionOperator.Equal, entityLogicalName),
                        new ConditionExpression("vb_crawl_status", ConditionOperator.NotEqual, Constants.CompCrawlStatus.Removed),
                        new ConditionExpression("vb_component_type", ConditionOperator.In, componentTypes)
                    }
                }
            };

            // The query above passes componentTypes as an object array, so the In condition
            // receives eight separate values rather than one array value.
            var components = ctx.Service.RetrieveMultiple(query).Entities;
            ctx.Trace("Found {0} components for entity {1}.", components.Count, entityLogicalName);

            // With nothing to draw, the call still reports success with an empty definition. It
            // returns before the upsert, so a vb_entitydiagram record saved by an earlier run
            // keeps its old definition.
            if (components.Count == 0)
            {
                ctx.SetOutputParameter("Success", true);
                ctx.SetOutputParameter("MermaidDefinition", string.Empty);
                return;
            }

            // --- Group by trigger event ---
            var grouped = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);
            // Buckets are keyed by vb_trigger_event and compared case-insensitively, so 'Create'
            // and 'create' share one bucket named after whichever spelling came first. Rows with
            // no trigger land in 'Other'.
            foreach (var comp in components)
            {
                string triggerEvent = comp.GetAttributeValue<string>("vb_trigger_event") ?? "Other";
                if (!grouped.ContainsKey(triggerEvent))
                    grouped[triggerEvent] = new List<Entity>();
                grouped[triggerEvent].Add(comp);
            }

            // --- Build Mermaid flowchart ---
            string mermaid = BuildMermaidDiagram(entityLogicalName, grouped);

            // --- UPSERT to vb_entitydiagram ---
            UpsertEntityDiagram(ctx, crawlConfigId, entityLogicalName, mermaid);

            ctx.SetOutputParameter("Success", true);
            ctx.SetOutputParameter("MermaidDefinition", mermaid);
            ctx.Trace("GenerateEntityDiagramPlugin: Diagram generated.");
        }

        /// <summary>
        /// Builds a Mermaid flowchart string for the entity, grouped by trigger event subgraphs.
        /// </summary>
        private static string BuildMermaidDiagram(string entityLogicalName, Dictionary<string, List<Entity>> grouped)
        {
            // For entity account with one Create bucket, the output is a 'flowchart LR' header,
            // the cylinder node account[("account")], a subgraph event_Create["Create"] holding
            // node1, node2 and so on, then 'end' and the edge account --> event_Create.
            var sb = new StringBuilder();
            sb.AppendLine("flowchart LR");
            sb.AppendLine();

            // Root node — the entity itself
            string entityNodeId = SanitizeNodeId(entityLogicalName);
            sb.AppendLine($"    {entityNodeId}[(\"{entityLogicalName}\")]");
            sb.AppendLine();

            // The counter runs across all subgraphs rather than resetting per group, so node ids
            // stay unique in the whole chart. For example, two Create items and one Update item
            // become node1, node2 and node3.
            int nodeCounter = 0;
            // Groups are emitted in key order so the same components always give the same text.
            // OrderBy on strings uses the default culture-aware comparer, not the dictionary's
            // ordinal one.
            foreach (var kvp in grouped.OrderBy(g => g.Key))
            {
                string groupName = kvp.Key;
                var items = kvp.Value;
                string groupNodeId = SanitizeNodeId("event_" + groupName);

                // Subgraph per trigger event
                sb.AppendLine($"    subgraph {groupNodeId}[\"{groupName}\"]");

                foreach (var item in items)
                {
                    nodeCounter++;
                    // A missing name falls back to the running ordinal, for example 'Component 3'.
                    // A missing type reads as 0 and is passed to GetShortTypeLabel like any other
                    // value.
                    string name = item.GetAttributeValue<string>("vb_name") ?? $"Component {nodeCounter}";
                    int componentType = item.GetAttributeValue<OptionSetValue>("vb_component_type")?.Value ?? 0;
                    string typeShort = GetShortTypeLabel(componentType);
                    string componentNodeId = $"node{nodeCounter}";

                    // Escape quotes for Mermaid
                    string safeName = name.Replace("\"", "'");
                    // A double quote would end the Mermaid label, which is why quotes are swapped.
                    // The label shows the name, a line break and the italic type caption.
                    sb.AppendLine($"        {componentNodeId}[\"{safeName}<br/><i>{typeShort}</i>\"]");
                }

                // Closing the subgraph before drawing the edge keeps the edge outside it. The
                // arrow points from the entity to the subgraph id, not to each component inside.
                sb.AppendLine("    end");
                sb.AppendLine();

                // Connect entity to each event subgraph
                sb.AppendLine($"    {entityNodeId} --> {groupNodeId}");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sanitizes a string for use as a Mermaid node ID.
        /// </summary>
        private static string SanitizeNodeId(string input)
        {
            // Each character is kept or replaced one for one, so length is preserved: 'event_Pre
            // Update' becomes 'event_Pre_Update' and 'my-entity' becomes 'my_entity'.
            // char.IsLetterOrDigit also accepts non-ASCII letters, so they pass through unchanged.
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a short human-readable label for a vb_componenttype value.
        /// </summary>
        private static string GetShortTypeLabel(int value)
        {
            // The labels cover more types than the diagram query asks for; any value not listed
            // gets the generic 'Component' label.
            switch (value)
            {
                case Constants.ComponentType.PluginStep: return "Plugin";
                case Constants.ComponentType.CloudFlowAutomated: return "Flow (Auto)";
                case Constants.ComponentType.CloudFlowScheduled: return "Flow (Sched)";
                case Constants.ComponentType.CloudFlowInstant: return "Flow (Instant)";
                case Constants.ComponentType.BusinessRule: return "Biz Rule";
                case Constants.ComponentType.ClassicWorkflow: return "Workflow";
                case Constants.ComponentType.CustomAction: return "Action";
                case Constants.ComponentType.CustomApi: return "Custom API";
                case Constants.ComponentType.JavaScriptWebResource: return "JS";
                case Constants.ComponentType.EntityFormMain: return "Main Form";
                case Constants.ComponentType.EntityViewSystem: return "View";
                case Constants.ComponentType.SecurityRole: return "Role";
                case Constants.ComponentType.BusinessProcessFlow: return "BPF";
                default: return "Component";
            }
        }

        /// <summary>
        /// UPSERTs the vb_entitydiagram record for the given entity + crawl config.
        /// </summary>
        private static void UpsertEntityDiagram(PluginContext ctx, Guid crawlConfigId, string entityLogicalName, string mermaidDefinition)
        {
            // Query for existing record
            var query = new QueryExpression("vb_entitydiagram")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet(false),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_entity_logical_name", ConditionOperator.Equal, entityLogicalName)
                    }
                }
            };

            // Only the id of the first match is needed, hence ColumnSet(false) and TopCount 1.
            // Crawl configuration plus entity name together act as the record's key.
            var results = ctx.Service.RetrieveMultiple(query).Entities;

            // The update sends a fresh Entity carrying just the id and two fields, so only the
            // definition and timestamp change, while the lookup and entity name stay as they were
            // created.
            if (results.Count > 0)
            {
                // Update existing
                var existing = new Entity("vb_entitydiagram", results[0].Id);
                existing["vb_mermaid_definition"] = mermaidDefinition;
                // The generation time is stored in UTC here and on create.
                existing["vb_generated_on"] = DateTime.UtcNow;
                ctx.Service.Update(existing);
                ctx.Trace("Updated existing EntityDiagram record.");
            }
            else
            {
                // Create new
                var diagram = new Entity("vb_entitydiagram");
                // Both key fields are written so that the lookup at the top of this method finds
                // this record on the next run instead of creating another.
                diagram["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", crawlConfigId);
                diagram["vb_entity_logical_name"] = entityLogicalName;
                diagram["vb_mermaid_definition"] = mermaidDefinition;
                diagram["vb_generated_on"] = DateTime.UtcNow;
                ctx.Service.Create(diagram);
                ctx.Trace("Created new EntityDiagram record.");
            }
        }
    }
}
