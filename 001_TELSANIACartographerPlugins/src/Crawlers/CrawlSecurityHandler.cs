/*
 * Indexes four kinds of solution components (security roles, connection references, environment
 * variable definitions and connectors) as vb_component records tied to one crawl configuration.
 * Execute loads the configuration's existing records for all four component types into one
 * dictionary, then runs the four Process methods in a fixed order. Each Process method lists the
 * solution's component ids for its kind, reads the source row by id, builds a small JSON string of
 * selected fields and hands it to CreateOrUpdateComponent. All four share the existing dictionary,
 * the set of found source ids and the CrawlResult counters. Only after every Process method has
 * run does MarkRemovedComponents compare the found set with the existing records.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    /// <summary>
    /// Crawls security and configuration solution components:
    /// Security Roles (20), Connection References (10067), Environment Variables (380), Custom Connectors (371).
    /// </summary>
    public static class CrawlSecurityHandler
    {
        /// <summary>
        /// Returns one CrawlResult for all four kinds. Found is the sum of the ids listed per kind,
        /// and each visited id adds exactly one to Created, Updated or Skipped. For example, 3 role
        /// ids plus 2 connection reference ids give Found 5, split across those three counters.
        /// </summary>
        public static CrawlResult Execute(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlSecurityHandler: Starting security/config components crawl.");

            int[] componentTypes = new int[] {
                Constants.ComponentType.SecurityRole,
                Constants.ComponentType.ConnectionReference,
                Constants.ComponentType.EnvironmentVariable,
                Constants.ComponentType.CustomConnector
            };
            // One lookup spans all four types, so whichever Process method meets a source id can
            // match it to its record. The same dictionary is later passed to
            // MarkRemovedComponents.
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, componentTypes);
            // Matching ignores letter case; Guid.ToString() yields lower-case text.
            var foundSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ProcessSecurityRoles(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessConnectionReferences(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessEnvironmentVariables(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);
            ProcessCustomConnectors(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // Must run after all four Process methods. An existing record whose source id none of
            // them added is treated as gone, so running this earlier would report components of
            // later kinds as removed.
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, foundSourceIds);
            trace.Trace("CrawlSecurityHandler: Complete. Found={0}, Created={1}, Updated={2}, Skipped={3}, Removed={4}",
                result.Found, result.Created, result.Updated, result.Skipped, result.Removed);
            return result;
        }

        private static void ProcessSecurityRoles(
            IOrganizationService service, ITracingService trace,
            Guid solutionId, Guid crawlConfigId,
            Dictionary<string, Entity> existing, HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Adds the id count to Found before the loop, so ids skipped or failing later are
            // still part of Found.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.Role);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSecurityHandler: Found {0} security role components.", componentIds.Count);

            foreach (var roleId in componentIds)
            {
                try
                {
                    var sourceId = roleId.ToString();
                    // The id is recorded before the row is read. A role that is missing, skipped
                    // or throws therefore still counts as found, and its existing record is not
                    // marked removed.
                    foundSourceIds.Add(sourceId);

                    // Filters on the primary key, so at most one row comes back and only
                    // Entities[0] is used.
                    var query = new QueryExpression("role")
                    {
                        ColumnSet = new ColumnSet("name", "businessunitid", "modifiedon", "ismanaged", "iscustomizable"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("roleid", ConditionOperator.Equal, roleId)
                            }
                        }
                    };

                    var roles = service.RetrieveMultiple(query);
                    // A listed id with no role row is counted as skipped, not as removed.
                    if (roles.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var role = roles.Entities[0];
                    var name = role.GetAttributeValue<string>("name") ?? "(Unnamed Role)";
                    var modifiedOn = role.GetAttributeValue<DateTime?>("modifiedon");
                    // A missing lookup, or a reference without a Name, stores the business unit as
                    // an empty string.
                    var businessUnitName = role.GetAttributeValue<EntityReference>("businessunitid")?.Name ?? "";
                    // A null ismanaged counts as unmanaged. The value goes into the JSON as
                    // bool.ToString() text ("True"/"False") and into vb_is_managed.
                    var isManaged = role.GetAttributeValue<bool?>("ismanaged") ?? false;

                    string rawMetadata = BuildJsonMetadata(
                        "name", name,
                        "businessUnit", businessUnitName,
                        "isManaged", isManaged.ToString()
                    );

                    // Roles pass null as the unique name, so vb_unique_name is never written for
                    // them.
                    CreateOrUpdateComponent(service, existing, sourceId, name,
                        Constants.ComponentType.SecurityRole, crawlConfigId,
                        modifiedOn, null, rawMetadata, isManaged, result);
                }
                catch (Exception ex)
                {
                    // A failure for one role is traced and counted as skipped, and the loop
                    // carries on with the next id.
                    trace.Trace("CrawlSecurityHandler: Error processing security role {0}: {1}", roleId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        private static void ProcessConnectionReferences(
            IOrganizationService service, ITracingService trace,
            Guid solutionId, Guid crawlConfigId,
            Dictionary<string, Entity> existing, HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Same flow as ProcessSecurityRoles. Connection references always store isManaged
            // false and use the logical name as the unique name.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.ConnectionReference);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSecurityHandler: Found {0} connection reference components.", componentIds.Count);

            foreach (var refId in componentIds)
            {
                try
                {
                    var sourceId = refId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("connectionreference")
                    {
                        ColumnSet = new ColumnSet("connectionreferencelogicalname", "connectorid",
                            "connectionreferencedisplayname", "description", "modifiedon"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("connectionreferenceid", ConditionOperator.Equal, refId)
                            }
                        }
                    };

                    var refs = service.RetrieveMultiple(query);
                    if (refs.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var cr = refs.Entities[0];
                    var displayName = cr.GetAttributeValue<string>("connectionreferencedisplayname");
                    var logicalName = cr.GetAttributeValue<string>("connectionreferencelogicalname");
                    var connectorId = cr.GetAttributeValue<string>("connectorid");
                    var description = cr.GetAttributeValue<string>("description");
                    var modifiedOn = cr.GetAttributeValue<DateTime?>("modifiedon");

                    // The display name wins when it is non-empty; otherwise the logical name is
                    // used. Only a null logical name falls back to the placeholder, so an empty
                    // one stays empty.
                    string name = !string.IsNullOrEmpty(displayName) ? displayName : (logicalName ?? "(Unnamed Connection Reference)");

                    string connectorName = null;
                    if (!string.IsNullOrEmpty(connectorId))
                    {
                        // Keeps the text after the last slash: an id ending in "/apis/shared_x"
                        // gives "shared_x". An id with no slash is used whole, and one ending in a
                        // slash gives an empty name.
                        int lastSlash = connectorId.LastIndexOf('/');
                        connectorName = lastSlash >= 0 ? connectorId.Substring(lastSlash + 1) : connectorId;
                    }

                    // Nulls become empty strings, so all four keys are always present in the JSON.
                    string rawMetadata = BuildJsonMetadata(
                        "logicalName", logicalName ?? "",
                        "connectorId", connectorId ?? "",
                        "connectorName", connectorName ?? "",
                        "description", description ?? ""
                    );

                    CreateOrUpdateComponent(service, existing, sourceId, name,
                        Constants.ComponentType.ConnectionReference, crawlConfigId,
                        modifiedOn, logicalName, rawMetadata, false, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSecurityHandler: Error processing connection reference {0}: {1}", refId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        private static void ProcessEnvironmentVariables(
            IOrganizationService service, ITracingService trace,
            Guid solutionId, Guid crawlConfigId,
            Dictionary<string, Entity> existing, HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Reads the variable's definition row only. Its type option is turned into text by
            // MapEnvironmentVariableType.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.EnvironmentVariableDefinition);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSecurityHandler: Found {0} environment variable components.", componentIds.Count);

            foreach (var evId in componentIds)
            {
                try
                {
                    var sourceId = evId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("environmentvariabledefinition")
                    {
                        ColumnSet = new ColumnSet("schemaname", "displayname", "type", "defaultvalue",
                            "description", "modifiedon", "isrequired", "valueschema"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("environmentvariabledefinitionid", ConditionOperator.Equal, evId)
                            }
                        }
                    };

                    var defs = service.RetrieveMultiple(query);
                    if (defs.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var ev = defs.Entities[0];
                    var displayName = ev.GetAttributeValue<string>("displayname");
                    var schemaName = ev.GetAttributeValue<string>("schemaname");
                    // A missing type becomes 0, which MapEnvironmentVariableType returns as the
                    // text "0".
                    var typeValue = ev.GetAttributeValue<OptionSetValue>("type")?.Value ?? 0;
                    var defaultValue = ev.GetAttributeValue<string>("defaultvalue");
                    var description = ev.GetAttributeValue<string>("description");
                    var modifiedOn = ev.GetAttributeValue<DateTime?>("modifiedon");

                    // Same fallback order as connection references: non-empty display name, then
                    // schema name, then the placeholder only when the schema name is null.
                    string name = !string.IsNullOrEmpty(displayName) ? displayName : (schemaName ?? "(Unnamed Env Variable)");
                    string variableType = MapEnvironmentVariableType(typeValue);

                    string rawMetadata = BuildJsonMetadata(
                        "schemaName", schemaName ?? "",
                        "displayName", displayName ?? "",
                        "type", variableType,
                        "defaultValue", defaultValue ?? "",
                        "description", description ?? ""
                    );

                    // The schema name becomes the unique name; isManaged is always false here.
                    CreateOrUpdateComponent(service, existing, sourceId, name,
                        Constants.ComponentType.EnvironmentVariable, crawlConfigId,
                        modifiedOn, schemaName, rawMetadata, false, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSecurityHandler: Error processing environment variable {0}: {1}", evId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        private static void ProcessCustomConnectors(
            IOrganizationService service, ITracingService trace,
            Guid solutionId, Guid crawlConfigId,
            Dictionary<string, Entity> existing, HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Connectors use the name column as the unique name and, like the other non-role
            // kinds, store isManaged false.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.Connector);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSecurityHandler: Found {0} custom connector components.", componentIds.Count);

            foreach (var connId in componentIds)
            {
                try
                {
                    var sourceId = connId.ToString();
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("connector")
                    {
                        ColumnSet = new ColumnSet("name", "displayname", "description", "connectortype",
                            "modifiedon", "openapidefinition"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("connectorid", ConditionOperator.Equal, connId)
                            }
                        }
                    };

                    var connectors = service.RetrieveMultiple(query);
                    if (connectors.Entities.Count == 0)
                    {
                        result.Skipped++;
                        continue;
                    }

                    var conn = connectors.Entities[0];
                    var displayName = conn.GetAttributeValue<string>("displayname");
                    var connName = conn.GetAttributeValue<string>("name");
                    var description = conn.GetAttributeValue<string>("description");
                    var modifiedOn = conn.GetAttributeValue<DateTime?>("modifiedon");

                    // Non-empty display name first, then the name column, then the placeholder
                    // only when name is null.
                    string name = !string.IsNullOrEmpty(displayName) ? displayName : (connName ?? "(Unnamed Connector)");

                    string rawMetadata = BuildJsonMetadata(
                        "name", connName ?? "",
                        "displayName", displayName ?? "",
                        "description", description ?? ""
                    );

                    CreateOrUpdateComponent(service, existing, sourceId, name,
                        Constants.ComponentType.CustomConnector, crawlConfigId,
                        modifiedOn, connName, rawMetadata, false, result);
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSecurityHandler: Error processing custom connector {0}: {1}", connId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Turns the definition's type option value into a label. Any value outside the six listed
        /// cases comes back as its decimal text, so unknown types still appear in the metadata.
        /// </summary>
        private static string MapEnvironmentVariableType(int type)
        {
            switch (type)
            {
                case 100000000: return "String";
                case 100000001: return "Number";
                case 100000002: return "Boolean";
                case 100000003: return "JSON";
                case 100000004: return "DataSource";
                case 100000005: return "Secret";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Looks the source id up in existing. When it is found, CrawlHelper.NeedsUpdate decides
        /// from the source modifiedon whether to skip or overwrite the record's fields. When it is
        /// not found, a new record is built and passed to UpsertComponent, and a false result
        /// counts as skipped. If a service call throws, no counter is touched here and the caller
        /// counts the id as skipped.
        /// </summary>
        private static void CreateOrUpdateComponent(
            IOrganizationService service,
            Dictionary<string, Entity> existing,
            string sourceId, string name, int componentType,
            Guid crawlConfigId, DateTime? modifiedOn,
            string uniqueName, string rawMetadata, bool isManaged,
            CrawlResult result)
        {
            Entity existingRecord;
            if (existing.TryGetValue(sourceId, out existingRecord))
            {
                if (!CrawlHelper.NeedsUpdate(existingRecord, modifiedOn))
                {
                    result.Skipped++;
                    return;
                }

                var update = new Entity("vb_component", existingRecord.Id);
                update["vb_name"] = CrawlHelper.TruncateName(name);
                // A null uniqueName leaves the stored unique name untouched. Non-null values go
                // through Truncate with a limit of 450.
                if (uniqueName != null) update["vb_unique_name"] = CrawlHelper.Truncate(uniqueName, 450);
                update["vb_component_type"] = new OptionSetValue(componentType);
                update["vb_raw_metadata"] = rawMetadata;
                update["vb_is_managed"] = isManaged;
                // Every update also marks the record as crawled and stamps the crawl time in UTC.
                update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                update["vb_crawled_on"] = DateTime.UtcNow;
                // A null source date leaves the previous vb_source_modified_on in place.
                if (modifiedOn.HasValue) update["vb_source_modified_on"] = modifiedOn.Value;
                service.Update(update);
                result.Updated++;
            }
            else
            {
                // CreateComponentRecord takes name, id, type, configuration and date. The unique
                // name, metadata and managed flag are added here before the upsert.
                var newRecord = CrawlHelper.CreateComponentRecord(name, sourceId, componentType, crawlConfigId, modifiedOn);
                if (uniqueName != null) newRecord["vb_unique_name"] = CrawlHelper.Truncate(uniqueName, 450);
                newRecord["vb_raw_metadata"] = rawMetadata;
                newRecord["vb_is_managed"] = isManaged;
                // null is passed as the second argument because the dictionary lookup found no
                // record for this id.
                if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                else result.Skipped++;
            }
        }

        /// <summary>
        /// Builds a flat JSON object whose values are all strings, reading the arguments as key,
        /// value, key, value. For example, ("name","A","isManaged","True") gives
        /// {"name":"A","isManaged":"True"}. The loop stops before the last index, so a trailing key
        /// without a value is dropped, and no arguments gives {}. Only values are escaped; keys are
        /// written as passed.
        /// </summary>
        private static string BuildJsonMetadata(params string[] keyValuePairs)
        {
            var parts = new List<string>();
            for (int i = 0; i < keyValuePairs.Length - 1; i += 2)
            {
                var key = keyValuePairs[i];
                var val = keyValuePairs[i + 1];
                parts.Add(string.Format("\"{0}\":\"{1}\"", key, EscapeJson(val)));
            }
            return "{" + string.Join(",", parts) + "}";
        }

        private static string EscapeJson(string value)
        {
            // Null or empty input gives an empty string, which is how BuildJsonMetadata writes
            // missing values as "".
            if (string.IsNullOrEmpty(value)) return "";
            // Backslashes are escaped first, so the backslashes added for quotes and control
            // characters are not doubled again.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"")
                        .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        #endregion
    }
}
