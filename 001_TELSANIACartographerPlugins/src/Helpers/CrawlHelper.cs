/*
 * Static helpers that sync records of a source (solution components or other items) into
 * vb_component rows and log each crawl run in vb_crawllog. A crawler reads existing rows keyed by
 * source id through GetExistingComponents or FindExistingComponent. It then passes each found item
 * to UpsertComponent and marks the rows it did not find as removed with MarkRemovedComponents.
 * Creates are capped by a license limit held in two static fields, which ResetLimitTracker clears
 * and UpsertComponent reads and sets. CreateCrawlLog returns an entity whose Id CompleteCrawlLog
 * later updates. RetrieveAll does the paging for every query that can return many rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TELSANIA.Cartographer.Plugins.Helpers
{
    public static class CrawlHelper
    {
        /// <summary>
        /// Sentinel meaning the limit has not been looked up yet in this process. It equals the -2
        /// that GetComponentLimit returns when no configuration exists, so in that case
        /// _cachedLimit stays at the sentinel and the lookup repeats on the next create.
        /// </summary>
        private const int LIMIT_NOT_CHECKED = -2;

        /// <summary>
        /// Static, so it survives between calls and is shared by every caller in the process until
        /// ResetLimitTracker clears it. While it is true, UpsertComponent returns false for every
        /// create without querying.
        /// </summary>
        private static bool _limitReached = false;
        /// <summary>
        /// Stays -2 until the first create in a run, then holds 20, 200 or -1. Only a positive
        /// value makes UpsertComponent count the existing rows.
        /// </summary>
        private static int _cachedLimit = -2;

        /// <summary>
        /// Retrieves the solution ID for the given solution by its unique name.
        /// </summary>
        public static Guid GetSolutionId(IOrganizationService service, string solutionUniqueName)
        {
            // A blank or whitespace-only name throws before any query is sent, rather than
            // searching for an empty unique name.
            if (service == null) throw new ArgumentNullException("service");
            if (string.IsNullOrWhiteSpace(solutionUniqueName))
                throw new ArgumentNullException("solutionUniqueName");

            // Only the first match is used, so TopCount 1 keeps the reply to one row, and
            // solutionid is the only column needed.
            var query = new QueryExpression("solution")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet("solutionid"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("uniquename", ConditionOperator.Equal, solutionUniqueName)
                    }
                }
            };

            var solutions = service.RetrieveMultiple(query);
            // An unknown name raises InvalidPluginExecutionException with the name in the message,
            // instead of returning Guid.Empty to the caller.
            if (solutions.Entities.Count == 0)
            {
                throw new InvalidPluginExecutionException(
                    "Solution '" + solutionUniqueName + "' was not found in this environment.");
            }

            return solutions.Entities[0].Id;
        }

        /// <summary>
        /// Retrieves all solution components of a given type for a solution.
        /// Returns the solutioncomponent records.
        /// </summary>
        public static List<Entity> GetSolutionComponents(
            IOrganizationService service, Guid solutionId, int componentType)
        {
            if (service == null) throw new ArgumentNullException("service");

            // Filters on both solution and component type. Going through RetrieveAll means a
            // solution with more than 5000 components of one type is returned in full across
            // pages.
            var query = new QueryExpression("solutioncomponent")
            {
                ColumnSet = new ColumnSet("objectid", "componenttype", "rootsolutioncomponentid"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("solutionid", ConditionOperator.Equal, solutionId),
                        new ConditionExpression("componenttype", ConditionOperator.Equal, componentType)
                    }
                }
            };

            return RetrieveAll(service, query);
        }

        /// <summary>
        /// Gets a set of object IDs that are members of a solution for a given component type.
        /// </summary>
        public static List<Guid> GetSolutionComponentIds(
            IOrganizationService service, Guid solutionId, int componentType)
        {
            // A record without objectid reads as Guid.Empty and is dropped. Duplicates stay, since
            // no Distinct is applied.
            return GetSolutionComponents(service, solutionId, componentType)
                .Select(e => e.GetAttributeValue<Guid>("objectid"))
                .Where(id => id != Guid.Empty)
                .ToList();
        }

        /// <summary>
        /// Finds an existing vb_component record by its source ID and crawl configuration.
        /// </summary>
        public static Entity FindExistingComponent(
            IOrganizationService service, string sourceId, Guid crawlConfigId)
        {
            if (service == null) throw new ArgumentNullException("service");
            // A blank source id returns null without a query, which UpsertComponent then handles
            // as a create.
            if (string.IsNullOrWhiteSpace(sourceId)) return null;

            // Matching on both source id and crawl configuration keeps a row with the same source
            // id under another configuration from being returned. If several match, only the first
            // is used.
            var query = new QueryExpression("vb_component")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet(
                    "vb_name", "vb_unique_name", "vb_component_type", "vb_source_id",
                    "vb_crawlconfiguration", "vb_source_modified_on", "vb_crawled_on",
                    "vb_crawl_status", "vb_ai_summary", "vb_ai_summary_generated_on",
                    "vb_raw_metadata"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_source_id", ConditionOperator.Equal, sourceId),
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId)
                    }
                }
            };

            var results = service.RetrieveMultiple(query);
            return results.Entities.Count > 0 ? results.Entities[0] : null;
        }

        /// <summary>
        /// Batch-fetches existing vb_component records for a crawl configuration and component type.
        /// Returns a dictionary keyed by vb_source_id.
        /// </summary>
        public static Dictionary<string, Entity> GetExistingComponents(
            IOrganizationService service, Guid crawlConfigId, int componentType)
        {
            // One paged query for the whole configuration and type replaces a
            // FindExistingComponent call per item. It fetches only the columns UpsertComponent and
            // the dictionary MarkRemovedComponents read, plus the name.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_name", "vb_source_id", "vb_source_modified_on", "vb_crawl_status"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_component_type", ConditionOperator.Equal, componentType)
                    }
                }
            };

            var entities = RetrieveAll(service, query);
            // Keys compare case-insensitively, so "Abc" and "abc" resolve to the same row. The
            // first row returned for a key wins and later duplicates are dropped. Rows with no
            // source id are left out, so the dictionary MarkRemovedComponents never sees them.
            var result = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in entities)
            {
                var sourceId = e.GetAttributeValue<string>("vb_source_id");
                if (!string.IsNullOrEmpty(sourceId) && !result.ContainsKey(sourceId))
                {
                    result[sourceId] = e;
                }
            }

            return result;
        }

        /// <summary>
        /// Variant for crawlers that track multiple component types.
        /// </summary>
        public static Dictionary<string, Entity> GetExistingComponents(
            IOrganizationService service, Guid crawlConfigId, int[] componentTypes)
        {
            // The In condition takes its values as object[], hence the Cast. A null componentTypes
            // throws from Cast. Because the key is the source id alone, equal source ids of
            // different types collapse to one entry.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_name", "vb_source_id", "vb_component_type", "vb_source_modified_on", "vb_crawl_status"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_component_type", ConditionOperator.In, componentTypes.Cast<object>().ToArray())
                    }
                }
            };

            var entities = RetrieveAll(service, query);
            var result = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in entities)
            {
                var sourceId = e.GetAttributeValue<string>("vb_source_id");
                if (!string.IsNullOrEmpty(sourceId) && !result.ContainsKey(sourceId))
                {
                    result[sourceId] = e;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts vb_component records that are not Removed, across all crawl configurations.
        /// This is the number that counts against the license tier component limit.
        /// </summary>
        public static int GetTotalComponentCount(IOrganizationService service)
        {
            // ColumnSet(false) and a page size of 1 fetch at most one row, while
            // ReturnTotalRecordCount asks the server for the full count. There is no configuration
            // filter, so rows of every crawl configuration are counted. Rows whose vb_crawl_status
            // is 10001004 are excluded.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet(false),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawl_status", ConditionOperator.NotEqual, 10001004)
                    }
                },
                PageInfo = new PagingInfo { Count = 1, PageNumber = 1, ReturnTotalRecordCount = true }
            };

            var results = service.RetrieveMultiple(query);
            return results.TotalRecordCount;
        }

        /// <summary>
        /// Returns the maximum number of components allowed by the license tier.
        /// Trial: 20, Per-Environment: 200, Enterprise: unlimited (-1).
        /// Returns -2 if the configuration record does not exist.
        /// </summary>
        public static int GetComponentLimit(IOrganizationService service)
        {
            var config = ConfigurationHelper.GetConfiguration(service);
            // The -2 result is kept apart from -1, so a caller can tell a missing configuration
            // from an unlimited one.
            if (config == null) return -2;

            var optionSet = config.GetAttributeValue<OptionSetValue>("vb_license_tier");
            // A missing tier is read as 10001000, which reaches the default branch. It gets the
            // same limit of 20 as any tier value not listed in the switch.
            var licenseTier = optionSet != null ? optionSet.Value : 10001000;

            switch (licenseTier)
            {
                case 10001002: return -1;   // Enterprise license
                case 10001001: return 200;  // Per-Environment license
                default:       return 20;   // Trial
            }
        }

        /// <summary>
        /// Resets the in-memory license limit tracker. Must be called at the start of each crawl execution.
        /// </summary>
        public static void ResetLimitTracker()
        {
            // Clearing both makes the next create look up the limit and the count again. Without
            // this call, a _limitReached set by an earlier run in the same process would block
            // every create.
            _limitReached = false;
            _cachedLimit = -2; // NOT_CHECKED sentinel
        }

        /// <summary>
        /// Upserts a component: creates new if it doesn't exist, updates if source date is newer.
        /// Creates are skipped once the license limit is hit during this crawl.
        /// Returns whether the row was written.
        /// </summary>
        public static bool UpsertComponent(
            IOrganizationService service, Entity existing, Entity newData, Guid crawlConfigId)
        {
            if (service == null) throw new ArgumentNullException("service");
            if (newData == null) throw new ArgumentNullException("newData");

            if (existing == null)
            {
                // Short-circuit: if limit already hit this execution, skip all remaining creates
                if (_limitReached) return false;

                // Check license limit before creating (query cached once per execution)
                if (_cachedLimit == LIMIT_NOT_CHECKED)
                {
                    _cachedLimit = GetComponentLimit(service);
                }

                // Only a positive limit is enforced. -1 (unlimited) and -2 (no configuration) skip
                // the count and let the create through. The count is queried again before every
                // create. Example with a limit of 20: a count of 19 lets the create go ahead; on
                // the next call the count is 20, 20 >= 20, so the flag is set and false is
                // returned.
                if (_cachedLimit > 0)
                {
                    var totalCount = GetTotalComponentCount(service);
                    if (totalCount >= _cachedLimit)
                    {
                        _limitReached = true; // Bail immediately for all future calls this execution
                        return false;
                    }
                }

                // Stamp on new records
                newData["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", crawlConfigId);
                newData["vb_crawled_on"] = DateTime.UtcNow;
                newData["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                service.Create(newData);
                return true;
            }
            else
            {
                // Check if updated
                var existingModified = existing.GetAttributeValue<DateTime?>("vb_source_modified_on");
                var newModified = newData.GetAttributeValue<DateTime?>("vb_source_modified_on");

                // The write is skipped only when both dates exist and the new one is not later. If
                // either date is missing, the row is rewritten. Example: existing 10:00 and new
                // 10:00 skips; new 10:05 updates.
                if (existingModified.HasValue && newModified.HasValue && newModified.Value <= existingModified.Value)
                {
                    // No change — skip
                    return false;
                }

                // A new entity carrying only existing.Id is built, so only newData's attributes
                // are sent. vb_componentid is skipped because the target row is already named by
                // the Id.
                var updateEntity = new Entity("vb_component", existing.Id);
                foreach (var attr in newData.Attributes)
                {
                    if (attr.Key == "vb_componentid") continue;
                    updateEntity[attr.Key] = attr.Value;
                }
                // Crawl time and status are set after the copy, so they override anything in
                // newData. A row that was marked removed and shows up again becomes Crawled.
                updateEntity["vb_crawled_on"] = DateTime.UtcNow;
                updateEntity["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                service.Update(updateEntity);
                return true;
            }
        }

        /// <summary>
        /// Creates a vb_component record with required lookup fields populated.
        /// </summary>
        public static Entity CreateComponentRecord(
            string name, string sourceId, int componentType,
            Guid crawlConfigId, DateTime? sourceModifiedOn = null)
        {
            var entity = new Entity("vb_component");
            // TruncateName turns a null or empty name into "(Unnamed)" and cuts long names to 450
            // characters.
            entity["vb_name"] = TruncateName(name);
            entity["vb_source_id"] = sourceId;
            entity["vb_component_type"] = new OptionSetValue(componentType);
            entity["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", crawlConfigId);
            entity["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
            entity["vb_crawled_on"] = DateTime.UtcNow;

            // When no date is given, the field is left unset. UpsertComponent and NeedsUpdate then
            // treat the row as changed on every crawl.
            if (sourceModifiedOn.HasValue)
            {
                entity["vb_source_modified_on"] = sourceModifiedOn.Value;
            }

            return entity;
        }

        /// <summary>
        /// Checks if a component needs to be updated by comparing source modified dates.
        /// </summary>
        public static bool NeedsUpdate(Entity existingComponent, DateTime? sourceModifiedOn)
        {
            // Same rule as UpsertComponent: a missing date on either side means update, and only a
            // strictly later source date counts. Example: 09:00 against a stored 09:00 gives
            // false.
            if (!sourceModifiedOn.HasValue) return true;

            var existingModified = existingComponent.GetAttributeValue<DateTime?>("vb_source_modified_on");
            if (!existingModified.HasValue) return true;

            return sourceModifiedOn.Value > existingModified.Value;
        }

        /// <summary>
        /// Marks components as Removed if they were previously seen but are no longer active in source.
        /// Only affects components of the specified type for the given crawl configuration.
        /// </summary>
        public static void MarkRemovedComponents(
            IOrganizationService service, Guid crawlConfigId, int componentType,
            HashSet<string> activeSourceIds)
        {
            if (service == null) throw new ArgumentNullException("service");
            if (activeSourceIds == null) throw new ArgumentNullException("activeSourceIds");

            // Rows already marked Removed are filtered out, so they are not updated again and
            // their vb_crawled_on is not moved.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_source_id"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_component_type", ConditionOperator.Equal, componentType),
                        new ConditionExpression("vb_crawl_status", ConditionOperator.NotEqual, Constants.CompCrawlStatus.Removed)
                    }
                }
            };

            var existing = RetrieveAll(service, query);

            foreach (var entity in existing)
            {
                var sourceId = entity.GetAttributeValue<string>("vb_source_id");
                // Rows without a source id are never marked removed.
                if (string.IsNullOrEmpty(sourceId)) continue;

                // The Contains check uses the comparer activeSourceIds was built with, so case
                // must match unless that set ignores case. Each missing row costs its own Update
                // call.
                if (!activeSourceIds.Contains(sourceId))
                {
                    var update = new Entity("vb_component", entity.Id);
                    update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Removed);
                    update["vb_crawled_on"] = DateTime.UtcNow;
                    service.Update(update);
                }
            }
        }

        /// <summary>
        /// Variant using pre-fetched existing components dictionary.
        /// Returns count of components marked as removed.
        /// </summary>
        public static int MarkRemovedComponents(
            IOrganizationService service,
            Dictionary<string, Entity> existingComponents,
            HashSet<string> foundSourceIds)
        {
            int removed = 0;
            // Only rows in the prefetched dictionary are considered, so rows it left out (no
            // source id, or a duplicate key) are never touched. The status is read from that
            // snapshot, not re-queried.
            foreach (var kvp in existingComponents)
            {
                if (!foundSourceIds.Contains(kvp.Key))
                {
                    // Skip if already marked as Removed
                    var currentStatus = kvp.Value.GetAttributeValue<OptionSetValue>("vb_crawl_status");
                    if (currentStatus != null && currentStatus.Value == Constants.CompCrawlStatus.Removed)
                        continue;

                    var update = new Entity("vb_component", kvp.Value.Id);
                    update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Removed);
                    update["vb_crawled_on"] = DateTime.UtcNow;
                    service.Update(update);
                    // Counts only rows actually updated, not those skipped as already removed.
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Creates a vb_crawllog record for tracking a crawl execution.
        /// </summary>
        public static Entity CreateCrawlLog(IOrganizationService service, Guid crawlConfigId)
        {
            if (service == null) throw new ArgumentNullException("service");

            // All counters start at zero, so the log row is complete even if CompleteCrawlLog
            // never runs. Status stays Running until then.
            var entity = new Entity("vb_crawllog")
            {
                ["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", crawlConfigId),
                ["vb_crawl_started_on"] = DateTime.UtcNow,
                ["vb_status"] = new OptionSetValue(Constants.CrawlLogStatus.Running),
                ["vb_total_components_found"] = 0,
                ["vb_components_created"] = 0,
                ["vb_components_updated"] = 0,
                ["vb_components_skipped"] = 0,
                ["vb_components_removed"] = 0,
                ["vb_ai_summaries_generated"] = 0
            };

            var id = service.Create(entity);
            // The new id is copied onto the returned entity, so the caller can pass entity.Id to
            // CompleteCrawlLog.
            entity.Id = id;
            return entity;
        }

        /// <summary>
        /// Updates a vb_crawllog record with completion data.
        /// </summary>
        public static void CompleteCrawlLog(
            IOrganizationService service, Guid crawlLogId,
            int found, int created, int updated, int skipped,
            int removed, int aiSummaries, bool success, string errorDetails)
        {
            if (service == null) throw new ArgumentNullException("service");

            // Overwrites the zero counters set at creation. vb_crawl_started_on is not sent, so it
            // keeps its value.
            var entity = new Entity("vb_crawllog", crawlLogId)
            {
                ["vb_crawl_completed_on"] = DateTime.UtcNow,
                ["vb_total_components_found"] = found,
                ["vb_components_created"] = created,
                ["vb_components_updated"] = updated,
                ["vb_components_skipped"] = skipped,
                ["vb_components_removed"] = removed,
                ["vb_ai_summaries_generated"] = aiSummaries,
                ["vb_status"] = new OptionSetValue(success ? Constants.CrawlLogStatus.Completed : Constants.CrawlLogStatus.Failed)
            };

            // Error details are written only when non-blank, so a success leaves any earlier value
            // in place.
            if (!string.IsNullOrWhiteSpace(errorDetails))
            {
                entity["vb_error_details"] = errorDetails;
            }

            service.Update(entity);
        }

        /// <summary>
        /// Retrieves all records matching a query with paging support.
        /// </summary>
        public static List<Entity> RetrieveAll(IOrganizationService service, QueryExpression query)
        {
            var results = new List<Entity>();
            // Replaces any PageInfo the caller set, with 5000 rows per page. The passed query is
            // changed in place and left on its last page.
            query.PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 };

            while (true)
            {
                var response = service.RetrieveMultiple(query);
                results.AddRange(response.Entities);

                // Each later request sends the next page number with the paging cookie from the
                // previous reply. The loop ends when the server reports no more records.
                if (!response.MoreRecords) break;

                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = response.PagingCookie;
            }

            return results;
        }

        /// <summary>
        /// Truncates a component name to 450 chars for the vb_name field.
        /// </summary>
        public static string TruncateName(string name)
        {
            // Example: a 500-character name returns its first 450 characters; null or "" returns
            // "(Unnamed)".
            if (string.IsNullOrEmpty(name)) return "(Unnamed)";
            return name.Length <= 450 ? name : name.Substring(0, 450);
        }

        /// <summary>
        /// Truncates a string value to a maximum length (null-safe).
        /// </summary>
        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Null and empty are returned unchanged. A negative maxLength on a non-empty value
            // reaches Substring and throws ArgumentOutOfRangeException.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
