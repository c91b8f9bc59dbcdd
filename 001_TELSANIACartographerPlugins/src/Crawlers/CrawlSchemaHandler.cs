/*
 * Reads the table, column, relationship and global option set components of one solution, fetches
 * each one's metadata, and writes it as a component record tied to a crawl configuration. Execute
 * loads the records already stored for those four types once, then runs four passes that share the
 * same lookup of stored records, the same set of seen source ids and the same CrawlResult
 * counters. A component whose id matches a stored record is updated in place, and any other is
 * created through CrawlHelper. Only after every pass has run are stored records whose ids were
 * never seen handed to MarkRemovedComponents. Metadata is saved as a flat JSON object of string
 * values built by BuildJsonMetadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    /// <summary>
    /// Crawls schema metadata components: Entities (tables), Attributes (columns),
    /// Relationships, Global Option Sets.
    /// </summary>
    public static class CrawlSchemaHandler
    {
        /// <summary>
        /// Runs the whole schema crawl for one solution and returns the combined counters. The
        /// passes can run in any order among themselves, because each adds to the shared counters
        /// and set. The removal step must come after all four, since it reads the finished set of
        /// seen ids.
        /// </summary>
        public static CrawlResult Execute(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlSchemaHandler: Starting schema crawl.");

            // Get all existing components for this crawl config for upsert detection
            int[] schemaTypeCodes = {
                Constants.ComponentType.TableEntity,
                Constants.ComponentType.ColumnField,
                Constants.ComponentType.Relationship,
                Constants.ComponentType.OptionSetGlobal
            };
            // The lookup holds only the four schema type codes listed above. So both the
            // update-or-create choice and the removal step consider only records of these types
            // for this crawl configuration.
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, schemaTypeCodes);
            // Gets one entry per metadata id seen in any pass. Ids are added before their metadata
            // is fetched, so an id whose retrieve or save fails is still in the set handed to the
            // removal step.
            var foundSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // ---- Crawl Entities (Tables) ----
            ProcessEntities(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // ---- Crawl Attributes (Columns) ----
            ProcessAttributes(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // ---- Crawl Relationships ----
            ProcessRelationships(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // ---- Crawl Option Sets ----
            ProcessOptionSets(service, trace, solutionId, crawlConfigId, existing, foundSourceIds, result);

            // ---- Mark Removed Components ----
            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, foundSourceIds);

            trace.Trace("CrawlSchemaHandler: Complete. Found={0}, Created={1}, Updated={2}, Skipped={3}, Removed={4}",
                result.Found, result.Created, result.Updated, result.Skipped, result.Removed);
            return result;
        }

        /// <summary>
        /// Handles one table component per metadata id: it retrieves the table's metadata, builds
        /// its JSON and either updates the matching stored record or creates a new one. Each id
        /// adds exactly one to Updated, Created or Skipped.
        /// </summary>
        private static void ProcessEntities(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId,
            Dictionary<string, Entity> existing,
            HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Every id returned adds to Found, so Found equals Created + Updated + Skipped for
            // this pass.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.Entity);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSchemaHandler: Found {0} entity (table) components.", componentIds.Count);

            foreach (var metadataId in componentIds)
            {
                try
                {
                    string sourceComponentId = metadataId.ToString();
                    foundSourceIds.Add(sourceComponentId);

                    // The Entity filter asks for table-level properties only, so this call returns
                    // no column or relationship lists. Those are crawled in their own passes.
                    var req = new RetrieveEntityRequest
                    {
                        MetadataId = metadataId,
                        EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
                    };
                    var resp = (RetrieveEntityResponse)service.Execute(req);
                    var meta = resp.EntityMetadata;

                    string schemaName = meta.SchemaName;
                    string logicalName = meta.LogicalName;
                    // When the table has no label in the user's language, the schema name is used.
                    // That name then goes into both the JSON and vb_name.
                    string displayName = meta.DisplayName?.UserLocalizedLabel?.Label ?? schemaName;
                    string description = meta.Description?.UserLocalizedLabel?.Label;
                    string ownershipType = meta.OwnershipType?.ToString();

                    string jsonMeta = BuildJsonMetadata(
                        "schemaName", schemaName,
                        "logicalName", logicalName,
                        "displayName", displayName,
                        "description", description ?? "",
                        "ownershipType", ownershipType ?? "",
                        "isActivity", (meta.IsActivity ?? false).ToString(),
                        "isCustomEntity", (meta.IsCustomEntity ?? false).ToString(),
                        "primaryIdAttribute", meta.PrimaryIdAttribute ?? "",
                        "primaryNameAttribute", meta.PrimaryNameAttribute ?? ""
                    );

                    // The lookup key is the metadata id as a string, so a stored record matches
                    // only if it was saved with the same id text.
                    if (existing.TryGetValue(sourceComponentId, out var existingRecord))
                    {
                        // A new Entity with only the listed columns is sent, so Update changes
                        // just these columns and leaves the record's other fields as they were.
                        var update = new Entity("vb_component", existingRecord.Id);
                        update["vb_name"] = CrawlHelper.TruncateName(displayName);
                        // The logical name fills both columns, cut to 450 characters for the
                        // unique name and 200 for the table name.
                        update["vb_unique_name"] = CrawlHelper.Truncate(logicalName, 450);
                        update["vb_entity_logical_name"] = CrawlHelper.Truncate(logicalName, 200);
                        update["vb_raw_metadata"] = jsonMeta;
                        // Refreshed records get the Crawled status and a new UTC crawl time. New
                        // records get theirs from CreateComponentRecord.
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        var newRecord = CrawlHelper.CreateComponentRecord(displayName, sourceComponentId, Constants.ComponentType.TableEntity, crawlConfigId);
                        newRecord["vb_unique_name"] = CrawlHelper.Truncate(logicalName, 450);
                        newRecord["vb_entity_logical_name"] = CrawlHelper.Truncate(logicalName, 200);
                        newRecord["vb_raw_metadata"] = jsonMeta;
                        // Passing null as the stored record means the helper is not given a record
                        // to update. A false return is counted as Skipped, not Created.
                        if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one table is traced and counted as Skipped, and the loop goes
                    // on with the next id. So one bad component never ends the pass.
                    trace.Trace("CrawlSchemaHandler: Error processing entity {0}: {1}", metadataId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Handles one column component per metadata id, in the same way as the table pass. Its
        /// record name combines the owning table and the column, and its JSON adds type, required
        /// level and length details.
        /// </summary>
        private static void ProcessAttributes(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId,
            Dictionary<string, Entity> existing,
            HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.Attribute);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSchemaHandler: Found {0} attribute (column) components.", componentIds.Count);

            foreach (var metadataId in componentIds)
            {
                try
                {
                    string sourceComponentId = metadataId.ToString();
                    foundSourceIds.Add(sourceComponentId);

                    var req = new RetrieveAttributeRequest { MetadataId = metadataId };
                    var resp = (RetrieveAttributeResponse)service.Execute(req);
                    var meta = resp.AttributeMetadata;

                    string schemaName = meta.SchemaName;
                    string logicalName = meta.LogicalName;
                    string entityLogicalName = meta.EntityLogicalName;
                    string displayName = meta.DisplayName?.UserLocalizedLabel?.Label ?? schemaName;
                    string description = meta.Description?.UserLocalizedLabel?.Label;
                    // The type name is preferred. If it is missing, the AttributeType enum name is
                    // used, and "Unknown" when both are null.
                    string attributeType = meta.AttributeTypeName?.Value ?? meta.AttributeType?.ToString() ?? "Unknown";

                    // RequiredLevel is a managed property whose Value is an enum. When the
                    // property itself is null, the text is "None".
                    string requiredLevel = meta.RequiredLevel?.Value.ToString() ?? "None";
                    string maxLength = "";
                    // Only string and memo columns carry a maximum length. For every other column
                    // type, maxLength stays an empty string in the JSON.
                    if (meta is Microsoft.Xrm.Sdk.Metadata.StringAttributeMetadata strMeta)
                        maxLength = strMeta.MaxLength?.ToString() ?? "";
                    else if (meta is Microsoft.Xrm.Sdk.Metadata.MemoAttributeMetadata memoMeta)
                        maxLength = memoMeta.MaxLength?.ToString() ?? "";

                    // For example, column "name" on table "account" gives the record name
                    // "account.name". This keeps columns with the same logical name on different
                    // tables apart in vb_name.
                    string componentName = $"{entityLogicalName}.{logicalName}";
                    string jsonMeta = BuildJsonMetadata(
                        "schemaName", schemaName,
                        "logicalName", logicalName,
                        "entityLogicalName", entityLogicalName ?? "",
                        "displayName", displayName,
                        "description", description ?? "",
                        "attributeType", attributeType,
                        "requiredLevel", requiredLevel,
                        "maxLength", maxLength,
                        "isCustomAttribute", (meta.IsCustomAttribute ?? false).ToString()
                    );

                    if (existing.TryGetValue(sourceComponentId, out var existingRecord))
                    {
                        var update = new Entity("vb_component", existingRecord.Id);
                        update["vb_name"] = CrawlHelper.TruncateName(componentName);
                        update["vb_unique_name"] = CrawlHelper.Truncate(logicalName, 450);
                        // Unlike the table pass, vb_unique_name holds only the column's logical
                        // name. The owning table goes into vb_entity_logical_name.
                        update["vb_entity_logical_name"] = CrawlHelper.Truncate(entityLogicalName, 200);
                        update["vb_raw_metadata"] = jsonMeta;
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        var newRecord = CrawlHelper.CreateComponentRecord(componentName, sourceComponentId, Constants.ComponentType.ColumnField, crawlConfigId);
                        newRecord["vb_unique_name"] = CrawlHelper.Truncate(logicalName, 450);
                        newRecord["vb_entity_logical_name"] = CrawlHelper.Truncate(entityLogicalName, 200);
                        newRecord["vb_raw_metadata"] = jsonMeta;
                        if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSchemaHandler: Error processing attribute {0}: {1}", metadataId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Handles one relationship component per metadata id. It pulls the two tables, and for
        /// one-to-many also the two columns, from whichever metadata subtype comes back.
        /// </summary>
        private static void ProcessRelationships(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId,
            Dictionary<string, Entity> existing,
            HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            // Type code 10 (entity relationship) is the one a solution lists relationships under.
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, 10);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSchemaHandler: Found {0} relationship components.", componentIds.Count);

            foreach (var metadataId in componentIds)
            {
                try
                {
                    string sourceComponentId = metadataId.ToString();
                    foundSourceIds.Add(sourceComponentId);

                    var req = new RetrieveRelationshipRequest { MetadataId = metadataId };
                    var resp = (RetrieveRelationshipResponse)service.Execute(req);
                    var meta = resp.RelationshipMetadata;

                    string schemaName = meta.SchemaName;
                    string relType = meta.RelationshipType.ToString();
                    string refEntity = "";
                    string refAttr = "";
                    string refdEntity = "";
                    string refdAttr = "";

                    // For a one-to-many relationship such as account to contact, account is the
                    // referenced table and contact the referencing one, each with its own column.
                    // Many-to-many gives only the two table names, so both attribute strings stay
                    // empty.
                    if (meta is Microsoft.Xrm.Sdk.Metadata.OneToManyRelationshipMetadata o2m)
                    {
                        refEntity = o2m.ReferencedEntity;
                        refAttr = o2m.ReferencedAttribute;
                        refdEntity = o2m.ReferencingEntity;
                        refdAttr = o2m.ReferencingAttribute;
                    }
                    else if (meta is Microsoft.Xrm.Sdk.Metadata.ManyToManyRelationshipMetadata m2m)
                    {
                        refEntity = m2m.Entity1LogicalName;
                        refdEntity = m2m.Entity2LogicalName;
                    }

                    // The referenced side (or Entity1 for many-to-many) is preferred as the
                    // relationship's table, with the other side as fallback. If the metadata is
                    // neither subtype, all four values and primaryEntity stay empty.
                    string primaryEntity = !string.IsNullOrEmpty(refEntity) ? refEntity : refdEntity;

                    string jsonMeta = BuildJsonMetadata(
                        "schemaName", schemaName,
                        "relationshipType", relType,
                        "referencedEntity", refEntity,
                        "referencingEntity", refdEntity,
                        "referencedAttribute", refAttr,
                        "referencingAttribute", refdAttr
                    );

                    if (existing.TryGetValue(sourceComponentId, out var existingRecord))
                    {
                        var update = new Entity("vb_component", existingRecord.Id);
                        // Relationships have no display label here, so the schema name fills both
                        // the name and the unique name.
                        update["vb_name"] = CrawlHelper.TruncateName(schemaName);
                        update["vb_unique_name"] = CrawlHelper.Truncate(schemaName, 450);
                        update["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        update["vb_raw_metadata"] = jsonMeta;
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        var newRecord = CrawlHelper.CreateComponentRecord(schemaName, sourceComponentId, Constants.ComponentType.Relationship, crawlConfigId);
                        newRecord["vb_unique_name"] = CrawlHelper.Truncate(schemaName, 450);
                        newRecord["vb_entity_logical_name"] = CrawlHelper.Truncate(primaryEntity, 200);
                        newRecord["vb_raw_metadata"] = jsonMeta;
                        if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSchemaHandler: Error processing relationship {0}: {1}", metadataId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Handles one global option set per metadata id. Its JSON holds the option set's flags and
        /// a flat text list of its options.
        /// </summary>
        private static void ProcessOptionSets(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId,
            Dictionary<string, Entity> existing,
            HashSet<string> foundSourceIds,
            CrawlResult result)
        {
            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.OptionSet);
            result.Found += componentIds.Count;
            trace.Trace("CrawlSchemaHandler: Found {0} global option set components.", componentIds.Count);

            foreach (var metadataId in componentIds)
            {
                try
                {
                    string sourceComponentId = metadataId.ToString();
                    foundSourceIds.Add(sourceComponentId);

                    var req = new RetrieveOptionSetRequest { MetadataId = metadataId };
                    var resp = (RetrieveOptionSetResponse)service.Execute(req);
                    var meta = resp.OptionSetMetadata;

                    // The display label is used for the record name, falling back to the option
                    // set's name. That name is also kept separately as schemaName.
                    string name = meta.DisplayName?.UserLocalizedLabel?.Label ?? meta.Name;
                    string schemaName = meta.Name;
                    string description = meta.Description?.UserLocalizedLabel?.Label;
                    string optionSetType = meta.OptionSetType?.ToString() ?? "Unknown";

                    string options = "";
                    // Only OptionSetMetadata exposes an Options list. Any other metadata subtype,
                    // or a null list, leaves options as an empty string.
                    var optionSetMeta = meta as Microsoft.Xrm.Sdk.Metadata.OptionSetMetadata;
                    if (optionSetMeta != null && optionSetMeta.Options != null)
                    {
                        var optionEntries = new List<string>();
                        foreach (var option in optionSetMeta.Options)
                        {
                            string label = option.Label?.UserLocalizedLabel?.Label ?? "";
                            // Each option becomes "value=label", for example "1=Open", and entries
                            // are joined with "; ", giving "1=Open; 2=Closed". A missing label
                            // leaves just "1=".
                            optionEntries.Add(string.Format("{0}={1}", option.Value, label));
                        }
                        options = string.Join("; ", optionEntries);
                    }

                    string jsonMeta = BuildJsonMetadata(
                        "name", schemaName,
                        "displayName", name,
                        "description", description ?? "",
                        "optionSetType", optionSetType,
                        "isGlobal", (meta.IsGlobal ?? false).ToString(),
                        "isCustomOptionSet", (meta.IsCustomOptionSet ?? false).ToString(),
                        "options", options
                    );

                    if (existing.TryGetValue(sourceComponentId, out var existingRecord))
                    {
                        var update = new Entity("vb_component", existingRecord.Id);
                        // This pass writes no vb_entity_logical_name, because a global option set
                        // is not tied to one table.
                        update["vb_name"] = CrawlHelper.TruncateName(name);
                        update["vb_unique_name"] = CrawlHelper.Truncate(schemaName, 450);
                        update["vb_raw_metadata"] = jsonMeta;
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        var newRecord = CrawlHelper.CreateComponentRecord(name, sourceComponentId, Constants.ComponentType.OptionSetGlobal, crawlConfigId);
                        newRecord["vb_unique_name"] = CrawlHelper.Truncate(schemaName, 450);
                        newRecord["vb_raw_metadata"] = jsonMeta;
                        if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlSchemaHandler: Error processing option set {0}: {1}", metadataId, ex.Message);
                    result.Skipped++;
                }
            }
        }

        /// <summary>
        /// Takes arguments as alternating key and value and returns one JSON object whose values
        /// are all strings. For example ("isActivity", "True") gives {"isActivity":"True"}, so
        /// booleans are stored as quoted text.
        /// </summary>
        private static string BuildJsonMetadata(params string[] keyValuePairs)
        {
            var entries = new List<string>();
            // The loop stops at Length - 1, so a trailing key without a value is dropped. For
            // example, ["a","b","c"] runs only for i = 0 and yields {"a":"b"}.
            for (int i = 0; i < keyValuePairs.Length - 1; i += 2)
            {
                var key = keyValuePairs[i];
                // A null value becomes "". Keys are written as given and are not passed through
                // EscapeJson.
                var val = keyValuePairs[i + 1] ?? "";
                // Simple JSON escaping
                val = EscapeJson(val);
                entries.Add($"\"{key}\":\"{val}\"");
            }
            return "{" + string.Join(",", entries) + "}";
        }

        /// <summary>
        /// Escapes backslash, double quote, newline, carriage return and tab so a value can sit
        /// inside a JSON string. Null and empty input both give "".
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Backslashes are doubled first. Otherwise the backslashes added for quotes and
            // control characters would be doubled as well: a"b would become a\\"b instead of a\"b.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }
    }
}
