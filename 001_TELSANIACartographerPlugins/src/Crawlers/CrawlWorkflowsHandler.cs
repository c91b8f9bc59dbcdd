/*
 * Catalogues the workflow-family components of a Dataverse solution as vb_component records for
 * one crawl configuration. Execute gets the workflow ids from the solution's components and loads
 * the existing records for this configuration, keyed by source id. It then retrieves each
 * workflow, classifies it, picks its raw metadata, and either updates the matching record or
 * creates a new one. For cloud flows, the clientdata JSON is parsed with the shared
 * JavaScriptSerializer to choose a subtype, a trigger description and a comma-separated list of
 * connectors. At the end, the existing records and the set of processed ids go to
 * MarkRemovedComponents, and every count is collected in one CrawlResult.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    public static class CrawlWorkflowsHandler
    {
        /// <summary>
        /// Returns the counts of this run. Each workflow id ends in exactly one of Created, Updated
        /// or Skipped, and a thrown error also counts as Skipped. Removed comes from the removal
        /// pass at the end.
        /// </summary>
        public static CrawlResult Execute(IOrganizationService service, ITracingService trace, Guid solutionId, Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlWorkflowsHandler: Starting workflow crawl.");

            // 1. Get workflow IDs from solution components
            var workflowIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.Workflow);
            // Found counts solution component ids, not workflow rows. An id whose workflow record
            // cannot be retrieved is still counted here and then counted again as Skipped.
            result.Found = workflowIds.Count;
            trace.Trace("CrawlWorkflowsHandler: Found {0} workflow components.", workflowIds.Count);

            // With no workflow components the method returns before the removal pass, so in that
            // case no existing record is handed to MarkRemovedComponents.
            if (workflowIds.Count == 0)
                return result;

            // 2. Load existing components for dedupe
            var compTypeValues = new[]
            {
                Constants.ComponentType.ClassicWorkflow, Constants.ComponentType.BusinessRule,
                Constants.ComponentType.CustomAction, Constants.ComponentType.BusinessProcessFlow,
                Constants.ComponentType.CloudFlowAutomated, Constants.ComponentType.CloudFlowScheduled,
                Constants.ComponentType.CloudFlowInstant, Constants.ComponentType.DesktopFlow
            };
            // The lookup spans all eight workflow-family component types. A workflow whose
            // classification changes between crawls still finds its earlier record by source id
            // instead of getting a duplicate.
            var existingComponents = CrawlHelper.GetExistingComponents(service, crawlConfigId, compTypeValues);
            // Case-insensitive, so two spellings of the same Guid string differing only in case
            // count as one processed id.
            var processedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 3. Query workflow records
            foreach (var wfId in workflowIds)
            {
                try
                {
                    var sourceId = wfId.ToString();
                    // The id is recorded before the retrieval and the try body. A workflow that is
                    // not found, is left unchanged, or throws still counts as processed for the
                    // removal pass.
                    processedIds.Add(sourceId);

                    var query = new QueryExpression("workflow")
                    {
                        ColumnSet = new ColumnSet("name", "category", "type", "primaryentity", "clientdata", "xaml",
                            "statuscode", "modifiedon", "description", "uniquename"),
                        Criteria = new FilterExpression
                        {
                            Conditions = { new ConditionExpression("workflowid", ConditionOperator.Equal, wfId) }
                        }
                    };

                    // One query per id, filtered on workflowid, so at most one row is expected and
                    // only the first is used.
                    var wfCollection = service.RetrieveMultiple(query);
                    if (wfCollection.Entities.Count == 0)
                    {
                        trace.Trace("CrawlWorkflowsHandler: Workflow {0} not found, skipping.", wfId);
                        result.Skipped++;
                        continue;
                    }

                    var wf = wfCollection.Entities[0];
                    string name = wf.GetAttributeValue<string>("name") ?? "(Unnamed Workflow)";
                    // A missing category becomes -1, which MapCategoryToComponentType sends to its
                    // default and catalogues as a classic workflow.
                    int category = wf.GetAttributeValue<OptionSetValue>("category")?.Value ?? -1;
                    int wfType = wf.GetAttributeValue<OptionSetValue>("type")?.Value ?? 0;
                    string primaryEntity = wf.GetAttributeValue<string>("primaryentity");
                    string clientData = wf.GetAttributeValue<string>("clientdata");
                    string xaml = wf.GetAttributeValue<string>("xaml");
                    var modifiedOn = wf.GetAttributeValue<DateTime?>("modifiedon");

                    // 4. Map category to component type
                    int componentType = MapCategoryToComponentType(category, wfType, clientData);

                    // 5. Extract metadata
                    string rawMetadata = null;
                    string triggerEvent = null;
                    string connectorsUsed = null;

                    // The metadata source is chosen in order. A cloud flow (category 5) with
                    // clientdata stores and parses that JSON. Any other workflow prefers xaml and
                    // falls back to clientdata. For example, a category 0 workflow with both
                    // stores the xaml. A category 5 flow with empty clientdata but some xaml
                    // stores the xaml and leaves the trigger and connectors null.
                    if (category == 5 && !string.IsNullOrEmpty(clientData))
                    {
                        // Cloud Flow - parse clientdata JSON
                        rawMetadata = clientData;
                        ParseCloudFlowMetadata(clientData, out triggerEvent, out connectorsUsed);
                    }
                    else if (!string.IsNullOrEmpty(xaml))
                    {
                        // Classic workflow - store XAML
                        rawMetadata = xaml;
                    }
                    else if (!string.IsNullOrEmpty(clientData))
                    {
                        rawMetadata = clientData;
                    }

                    // 6. Create or update
                    if (existingComponents.TryGetValue(sourceId, out var existing))
                    {
                        // When NeedsUpdate reports the existing record as current for this
                        // modifiedOn, nothing is written and the workflow counts as Skipped. Its
                        // id is still in processedIds.
                        if (!CrawlHelper.NeedsUpdate(existing, modifiedOn))
                        {
                            result.Skipped++;
                            continue;
                        }

                        // A sparse entity carrying only the crawled attributes, so any other field
                        // on the existing record is left as it is.
                        var updateEntity = new Entity("vb_component", existing.Id);
                        updateEntity["vb_name"] = CrawlHelper.TruncateName(name);
                        updateEntity["vb_component_type"] = new OptionSetValue(componentType);
                        updateEntity["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        updateEntity["vb_trigger_event"] = CrawlHelper.Truncate(triggerEvent, 200);
                        updateEntity["vb_connectors_used"] = CrawlHelper.Truncate(connectorsUsed, 4000);
                        // rawMetadata can be null when the workflow has neither usable clientdata
                        // nor xaml. Assigning null in an Update clears the stored value.
                        updateEntity["vb_raw_metadata"] = rawMetadata;
                        updateEntity["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        updateEntity["vb_crawled_on"] = DateTime.UtcNow;
                        // With no modifiedon on the source, the previously stored source-modified
                        // value is kept rather than cleared.
                        if (modifiedOn.HasValue)
                            updateEntity["vb_source_modified_on"] = modifiedOn.Value;
                        service.Update(updateEntity);
                        result.Updated++;
                    }
                    else
                    {
                        // The base record comes from CreateComponentRecord, and the extra fields
                        // mirror the update branch. UpsertComponent's boolean decides whether this
                        // counts as Created or Skipped.
                        var newEntity = CrawlHelper.CreateComponentRecord(name, sourceId, componentType, crawlConfigId, modifiedOn);
                        newEntity["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        newEntity["vb_trigger_event"] = CrawlHelper.Truncate(triggerEvent, 200);
                        newEntity["vb_connectors_used"] = CrawlHelper.Truncate(connectorsUsed, 4000);
                        newEntity["vb_raw_metadata"] = rawMetadata;
                        if (CrawlHelper.UpsertComponent(service, null, newEntity, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is traced; the loop carries on with the next id.
                    trace.Trace("CrawlWorkflowsHandler: Error processing workflow {0}: {1}", wfId, ex.Message);
                    result.Skipped++;
                }
            }

            // Mark components not seen in this crawl as removed.
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existingComponents, processedIds);

            trace.Trace($"CrawlWorkflowsHandler: Complete. Found={result.Found}, Created={result.Created}, Updated={result.Updated}, Skipped={result.Skipped}, Removed={result.Removed}");
            return result;
        }

        // ---------------------------------------------------------------
        // Category mapping:
        // 0=Workflow, 1=Dialog, 2=BusinessRule, 3=Action, 4=BusinessProcessFlow, 5=CloudFlow,
        // 6=DesktopFlow
        // ---------------------------------------------------------------
        private static int MapCategoryToComponentType(int category, int type, string clientData)
        {
            // Category 1 (dialog) and any unknown value fall to the default and are catalogued as
            // a classic workflow.
            switch (category)
            {
                case 0: return Constants.ComponentType.ClassicWorkflow;
                case 2: return Constants.ComponentType.BusinessRule;
                case 3: return Constants.ComponentType.CustomAction;
                case 4: return Constants.ComponentType.BusinessProcessFlow;
                case 6: return Constants.ComponentType.DesktopFlow;
                case 5:
                    // Cloud flows (category 5) need further classification
                    return ClassifyCloudFlowType(type, clientData);
                default:
                    return Constants.ComponentType.ClassicWorkflow;
            }
        }

        /// <summary>
        /// Walks properties.definition.triggers and returns at the first trigger whose type,
        /// lowercased, is recurrence (Scheduled) or request (Instant). For example, a trigger of
        /// type "Request" lowercases to "request" and gives Instant. Non-matching triggers are
        /// passed over. An empty string, a missing path, a wrong shape or a parse exception all end
        /// at the Automated default.
        /// </summary>
        private static int ClassifyCloudFlowType(int type, string clientData)
        {
            // Use clientdata definition to determine subtype
            if (!string.IsNullOrEmpty(clientData))
            {
                try
                {
                    // JavaScriptSerializer turns JSON objects into Dictionary<string, object>,
                    // which is why each nested level can be reached with an as-cast. Any level
                    // that is not an object casts to null and stops the walk.
                    var root = JsonSerializer.Deserialize<Dictionary<string, object>>(clientData);
                    if (root != null && root.ContainsKey("properties"))
                    {
                        var props = root["properties"] as Dictionary<string, object>;
                        if (props != null && props.ContainsKey("definition"))
                        {
                            var definition = props["definition"] as Dictionary<string, object>;
                            if (definition != null && definition.ContainsKey("triggers"))
                            {
                                var triggers = definition["triggers"] as Dictionary<string, object>;
                                if (triggers != null)
                                {
                                    foreach (var trigger in triggers.Values)
                                    {
                                        var triggerObj = trigger as Dictionary<string, object>;
                                        if (triggerObj != null && triggerObj.ContainsKey("type"))
                                        {
                                            string triggerType = triggerObj["type"]?.ToString()?.ToLowerInvariant();
                                            if (triggerType == "recurrence")
                                                return Constants.ComponentType.CloudFlowScheduled;
                                            if (triggerType == "request")
                                                return Constants.ComponentType.CloudFlowInstant;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return Constants.ComponentType.CloudFlowAutomated;
        }

        // ---------------------------------------------------------------
        // Parse CloudFlow clientData JSON to extract trigger event and connectors.
        // ---------------------------------------------------------------
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer JsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Both outputs start as null and are filled only along properties.definition. If an
        /// exception is swallowed partway through, triggerEvent may already be set while
        /// connectorsUsed stays null, because connectorsUsed is assigned only at the end.
        /// </summary>
        private static void ParseCloudFlowMetadata(string clientData, out string triggerEvent, out string connectorsUsed)
        {
            triggerEvent = null;
            connectorsUsed = null;
            if (string.IsNullOrEmpty(clientData)) return;

            try
            {
                var root = JsonSerializer.Deserialize<Dictionary<string, object>>(clientData);
                if (root == null) return;

                // Duplicates are removed ignoring case, so "shared_sharepointonline" and
                // "Shared_SharePointOnline" give one entry, keeping the spelling seen first.
                var connectorSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Navigate: properties.definition.triggers
                if (!root.ContainsKey("properties")) return;
                var props = root["properties"] as Dictionary<string, object>;
                if (props == null || !props.ContainsKey("definition")) return;
                var definition = props["definition"] as Dictionary<string, object>;
                if (definition == null) return;

                // Extract trigger info
                if (definition.ContainsKey("triggers"))
                {
                    var triggers = definition["triggers"] as Dictionary<string, object>;
                    if (triggers != null)
                    {
                        // Connectors are collected from every trigger, but triggerEvent is
                        // overwritten on each pass, so only the last trigger enumerated is
                        // reported.
                        foreach (var kvp in triggers)
                        {
                            var triggerObj = kvp.Value as Dictionary<string, object>;
                            if (triggerObj != null)
                            {
                                string trigType = triggerObj.ContainsKey("type") ? triggerObj["type"]?.ToString() : null;
                                // Formatted as key plus the type exactly as written, not
                                // lowercased. For example, key "manual" with type "Request" gives
                                // "manual (Request)". Without a type, only the key is used.
                                triggerEvent = trigType != null ? $"{kvp.Key} ({trigType})" : kvp.Key;

                                // Check for connectors in trigger
                                ExtractConnectorFromAction(triggerObj, connectorSet);
                            }
                        }
                    }
                }

                // Extract actions recursively
                if (definition.ContainsKey("actions"))
                {
                    var actions = definition["actions"] as Dictionary<string, object>;
                    if (actions != null)
                    {
                        // Actions feed the same set as the triggers, so a connector used in both
                        // appears once.
                        ExtractConnectorsFromActions(actions, connectorSet);
                    }
                }

                // With no connectors found, connectorsUsed stays null rather than becoming an
                // empty string.
                if (connectorSet.Count > 0)
                {
                    connectorsUsed = string.Join(", ", connectorSet);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first over an actions map. Only a nested key named actions is followed, so
        /// children stored under any other key of an action are not visited.
        /// </summary>
        private static void ExtractConnectorsFromActions(Dictionary<string, object> actions, HashSet<string> connectorSet)
        {
            if (actions == null) return;
            foreach (var kvp in actions)
            {
                var actionObj = kvp.Value as Dictionary<string, object>;
                if (actionObj == null) continue;

                ExtractConnectorFromAction(actionObj, connectorSet);

                // Recurse into nested actions (for loops, scopes, conditions)
                if (actionObj.ContainsKey("actions"))
                {
                    // A nested actions value that is not a JSON object casts to null, and the
                    // check at the top of the recursive call returns at once.
                    ExtractConnectorsFromActions(actionObj["actions"] as Dictionary<string, object>, connectorSet);
                }
            }
        }

        /// <summary>
        /// Adds at most one connector name per trigger or action, read from inputs.host. When an
        /// apiId key is present, it takes priority and connection is not looked at, even if apiId
        /// turns out empty.
        /// </summary>
        private static void ExtractConnectorFromAction(Dictionary<string, object> actionObj, HashSet<string> connectorSet)
        {
            if (actionObj == null) return;

            // Try to extract apiId from "host" section (e.g. apiId: "/providers/Microsoft.PowerApps/apis/shared_sharepointonline")
            if (actionObj.ContainsKey("inputs"))
            {
                var inputs = actionObj["inputs"] as Dictionary<string, object>;
                if (inputs != null && inputs.ContainsKey("host"))
                {
                    var host = inputs["host"] as Dictionary<string, object>;
                    if (host != null)
                    {
                        if (host.ContainsKey("apiId"))
                        {
                            string apiId = host["apiId"]?.ToString();
                            if (!string.IsNullOrEmpty(apiId))
                            {
                                int lastSlash = apiId.LastIndexOf('/');
                                // Keeps the text after the last slash, so
                                // "/providers/Microsoft.PowerApps/apis/shared_sharepointonline"
                                // gives "shared_sharepointonline". An apiId with no slash is kept
                                // whole, and one ending in a slash gives an empty name.
                                string connName = lastSlash >= 0 ? apiId.Substring(lastSlash + 1) : apiId;
                                connectorSet.Add(connName);
                            }
                        }
                        else if (host.ContainsKey("connection"))
                        {
                            var conn = host["connection"] as Dictionary<string, object>;
                            if (conn != null && conn.ContainsKey("name"))
                            {
                                // The connection name is added as-is, without the last-segment
                                // trimming applied to apiId.
                                connectorSet.Add(conn["name"].ToString());
                            }
                        }
                    }
                }
            }
        }
    }
}
