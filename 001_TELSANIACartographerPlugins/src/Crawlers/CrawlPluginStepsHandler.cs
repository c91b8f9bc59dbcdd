/*
 * Reads the SDK message processing steps that belong to one solution and keeps one vb_component
 * row per step in sync with them for a given crawl configuration. Execute gets the step ids
 * through CrawlHelper, loads the stored components for the configuration, and then fetches each
 * step one at a time with its message, filter entity and plugin type joined in. It then either
 * updates the matching row, creates a new one or skips the step. Last, it passes every step id it
 * saw to CrawlHelper.MarkRemovedComponents. The per-step work shares only the existing map, the
 * currentKeys set and the CrawlResult counters.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    /// <summary>
    /// Crawls plugin step components in a solution and syncs vb_component records.
    /// </summary>
    public static class CrawlPluginStepsHandler
    {
        public static CrawlResult Execute(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlPluginStepsHandler: Starting plugin step crawl.");

            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.SdkMessageProcessingStep);
            // Found counts every step id listed in the solution, including ones later skipped or
            // failed, so Found equals Created + Updated + Skipped.
            result.Found = componentIds.Count;
            trace.Trace($"CrawlPluginStepsHandler: Found {componentIds.Count} plugin step components.");

            // Returning here means MarkRemovedComponents never runs for an empty solution, so
            // Removed stays 0 in that case.
            if (componentIds.Count == 0)
                return result;

            // Existing components are keyed by step id string; PluginStep is the component type
            // used for steps both here and on create.
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, Constants.ComponentType.PluginStep);
            // The set is case-insensitive, so the key lookup does not depend on the letter case of
            // the Guid strings.
            var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var stepId in componentIds)
            {
                try
                {
                    var key = stepId.ToString();
                    // The key is added before the query runs. A step that is not found or that
                    // throws still counts as present when MarkRemovedComponents compares keys.
                    currentKeys.Add(key);

                    // The query filters on the primary key, so it returns at most one row. Each
                    // step costs one RetrieveMultiple round trip.
                    var query = new QueryExpression("sdkmessageprocessingstep")
                    {
                        ColumnSet = new ColumnSet(
                            "name", "stage", "mode", "rank",
                            "filteringattributes", "modifiedon",
                            "sdkmessageid", "eventhandler",
                            "configuration", "description"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression(
                                    "sdkmessageprocessingstepid",
                                    ConditionOperator.Equal,
                                    stepId)
                            }
                        }
                    };

                    // All three joins are left outer, so a step still comes back when its filter,
                    // message or plugin type row is missing. The matching aliased values are then
                    // absent and GetAliasedString yields null.
                    var filterLink = query.AddLink(
                        "sdkmessagefilter",
                        "sdkmessagefilterid",
                        "sdkmessagefilterid",
                        JoinOperator.LeftOuter);
                    filterLink.EntityAlias = "filter";
                    filterLink.Columns = new ColumnSet("primaryobjecttypecode");

                    var msgLink = query.AddLink(
                        "sdkmessage",
                        "sdkmessageid",
                        "sdkmessageid",
                        JoinOperator.LeftOuter);
                    msgLink.EntityAlias = "message";
                    msgLink.Columns = new ColumnSet("name");

                    // Join with plugintype to get type/assembly info
                    var ptLink = query.AddLink(
                        "plugintype",
                        "eventhandler",
                        "plugintypeid",
                        JoinOperator.LeftOuter);
                    ptLink.EntityAlias = "plugintype";
                    ptLink.Columns = new ColumnSet("name", "typename", "assemblyname");

                    // Any exception from this call, or from the writes below, is caught per step,
                    // so one bad step does not stop the crawl.
                    var sdkSteps = service.RetrieveMultiple(query);

                    if (sdkSteps.Entities.Count == 0)
                    {
                        trace.Trace($"CrawlPluginStepsHandler: Step {stepId} not found, skipping.");
                        result.Skipped++;
                        continue;
                    }

                    var step = sdkSteps.Entities[0];
                    // These defaults keep the later mapping total. A missing stage or mode becomes
                    // 0, so MapExecutionStage returns NA for it, and a missing rank is written
                    // into the metadata as 0.
                    var stepName = step.GetAttributeValue<string>("name") ?? "(Unnamed Step)";
                    var modifiedOn = step.GetAttributeValue<DateTime?>("modifiedon");
                    var stage = step.GetAttributeValue<OptionSetValue>("stage")?.Value ?? 0;
                    var mode = step.GetAttributeValue<OptionSetValue>("mode")?.Value ?? 0;
                    var rank = step.GetAttributeValue<int?>("rank") ?? 0;
                    var filteringAttributes = step.GetAttributeValue<string>("filteringattributes");

                    // Linked columns come back under "alias.column" names that match the
                    // EntityAlias values set on the joins above.
                    var messageName = GetAliasedString(step, "message.name");
                    var primaryEntity = GetAliasedString(step, "filter.primaryobjecttypecode");
                    var pluginTypeName = GetAliasedString(step, "plugintype.typename");
                    var assemblyName = GetAliasedString(step, "plugintype.assemblyname");

                    // Map stage+mode to vb_execution_stage option set
                    int executionStage = MapExecutionStage(stage, mode);

                    if (existing.TryGetValue(key, out var existingComp))
                    {
                        // When NeedsUpdate returns false for the stored row and this modifiedon
                        // value, the step is counted as skipped and no write is made.
                        if (!CrawlHelper.NeedsUpdate(existingComp, modifiedOn))
                        {
                            result.Skipped++;
                            continue;
                        }

                        // The update entity carries only the columns set here. The component type,
                        // key and crawl configuration on the stored row are left as they are.
                        var update = new Entity("vb_component", existingComp.Id);
                        update["vb_name"] = CrawlHelper.TruncateName(stepName);
                        update["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        update["vb_trigger_event"] = CrawlHelper.Truncate(messageName, 200);
                        update["vb_trigger_attributes"] = CrawlHelper.Truncate(filteringAttributes, 4000);
                        update["vb_execution_stage"] = new OptionSetValue(executionStage);
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        // vb_source_modified_on is set only when the step has a modifiedon value,
                        // so a null never overwrites the stored date.
                        if (modifiedOn.HasValue)
                            update["vb_source_modified_on"] = modifiedOn.Value;
                        update["vb_raw_metadata"] = BuildRawMetadata(
                            stepName, messageName, primaryEntity, filteringAttributes,
                            stage, mode, rank, pluginTypeName, assemblyName);

                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        // CreateComponentRecord receives the step id string as the key, which lets
                        // a later crawl find this row in existing. The step-specific columns are
                        // added to its result before it is saved.
                        var comp = CrawlHelper.CreateComponentRecord(
                            stepName,
                            key,
                            Constants.ComponentType.PluginStep,
                            crawlConfigId,
                            modifiedOn);

                        comp["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        comp["vb_trigger_event"] = CrawlHelper.Truncate(messageName, 200);
                        comp["vb_trigger_attributes"] = CrawlHelper.Truncate(filteringAttributes, 4000);
                        comp["vb_execution_stage"] = new OptionSetValue(executionStage);
                        comp["vb_raw_metadata"] = BuildRawMetadata(
                            stepName, messageName, primaryEntity, filteringAttributes,
                            stage, mode, rank, pluginTypeName, assemblyName);

                        // A null existing id is passed because this branch runs only when no
                        // stored row matched the key.
                        if (CrawlHelper.UpsertComponent(service, null, comp, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    // The failure reaches only the trace log. The counters record it as a plain
                    // skip.
                    trace.Trace("CrawlPluginStepsHandler: Error processing step {0}: {1}", stepId, ex.Message);
                    result.Skipped++;
                }
            }

            // currentKeys holds every step id listed in the solution in this run, whatever the
            // outcome of its processing was.
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, currentKeys);

            trace.Trace(
                $"CrawlPluginStepsHandler: Complete. Found={result.Found}, Created={result.Created}, " +
                $"Updated={result.Updated}, Skipped={result.Skipped}, Removed={result.Removed}");
            return result;
        }

        /// <summary>
        /// Async mode wins over stage, so async PostOperation (mode 1, stage 40) maps to Async,
        /// not PostOperation. Any other stage, e.g. 0, maps to NA.
        /// </summary>
        private static int MapExecutionStage(int stage, int mode)
        {
            // stage: 10=PreValidation, 20=PreOperation, 40=PostOperation
            // mode: 0=Sync, 1=Async
            // Handle async first
            if (mode == 1)
                return Constants.ExecutionStage.Async;

            switch (stage)
            {
                case 10: return Constants.ExecutionStage.PreValidation;
                case 20: return Constants.ExecutionStage.PreOperation;
                case 40: return Constants.ExecutionStage.PostOperation;
                default: return Constants.ExecutionStage.NA;
            }
        }

        /// <summary>
        /// This returns null when the alias is absent or its value is null. Any other value type is
        /// turned into text with ToString.
        /// </summary>
        private static string GetAliasedString(Entity entity, string aliasedField)
        {
            var av = entity.GetAttributeValue<AliasedValue>(aliasedField);
            return av?.Value?.ToString();
        }

        /// <summary>
        /// Builds a JSON object by string concatenation. Stages without a label appear as their
        /// number, e.g. stage 30 gives "stage":"30", and any mode other than 0 is labelled
        /// Asynchronous. For mode 1 and stage 40 this writes
        /// "stage":"PostOperation","mode":"Asynchronous", while vb_execution_stage holds Async.
        /// Rank is written without quotes as a number.
        /// </summary>
        private static string BuildRawMetadata(
            string stepName,
            string messageName,
            string primaryEntity,
            string filteringAttributes,
            int stage,
            int mode,
            int rank,
            string pluginTypeName,
            string assemblyName)
        {
            var stageLabel = stage == 10 ? "PreValidation" :
                             stage == 20 ? "PreOperation" :
                             stage == 40 ? "PostOperation" :
                             stage.ToString();
            // Only mode 0 is called Synchronous here, whereas MapExecutionStage treats only mode 1
            // as async.
            var modeLabel = mode == 0 ? "Synchronous" : "Asynchronous";

            return $"{{\"stepName\":\"{EscapeJson(stepName)}\"," +
                   $"\"message\":\"{EscapeJson(messageName)}\"," +
                   $"\"primaryEntity\":\"{EscapeJson(primaryEntity)}\"," +
                   $"\"filteringAttributes\":\"{EscapeJson(filteringAttributes)}\"," +
                   $"\"stage\":\"{stageLabel}\"," +
                   $"\"mode\":\"{modeLabel}\"," +
                   $"\"rank\":{rank}," +
                   $"\"pluginType\":\"{EscapeJson(pluginTypeName)}\"," +
                   $"\"assembly\":\"{EscapeJson(assemblyName)}\"}}";
        }

        /// <summary>
        /// Null and empty input both produce "", so missing fields show up as empty JSON strings
        /// rather than null.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            // Backslashes are doubled first so the escapes added afterwards are not escaped again,
            // e.g. a"b becomes a\"b and a\b becomes a\\b.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }
    }
}
