/*
 * Indexes a solution's HTML, CSS and JavaScript web resources as vb_component records for one
 * crawl configuration, storing each resource's decoded text as its raw metadata. Execute lists the
 * web resource ids and loads existing records of the three component types. For each id it then
 * reads the row, maps its type with MapWebResourceType, decodes the content with DecodeContent,
 * and updates or creates the record, recording every visited id. MarkRemovedComponents runs after
 * the loop against that set of ids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    /// <summary>
    /// Crawls web resource solution components (type 61); indexes JS, CSS and HTML resources.
    /// </summary>
    public static class CrawlWebResourcesHandler
    {
        public static CrawlResult Execute(
            IOrganizationService service,
            ITracingService trace,
            Guid solutionId,
            Guid crawlConfigId)
        {
            var result = new CrawlResult();
            trace.Trace("CrawlWebResourcesHandler: Starting web resource crawl.");

            var componentIds = CrawlHelper.GetSolutionComponentIds(service, solutionId, Constants.SolutionComponentType.WebResource);
            result.Found = componentIds.Count;
            trace.Trace("CrawlWebResourcesHandler: Found {0} web resource components.", componentIds.Count);

            // With no listed ids the method returns before existing records are loaded.
            // MarkRemovedComponents is then not called and Removed is not set.
            if (componentIds.Count == 0) return result;

            int[] webResourceTypes = new int[]
            {
                Constants.ComponentType.JavaScriptWebResource,
                Constants.ComponentType.HtmlWebResource,
                Constants.ComponentType.CssWebResource
            };
            var existing = CrawlHelper.GetExistingComponents(service, crawlConfigId, webResourceTypes);
            var foundSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var componentId in componentIds)
            {
                try
                {
                    var sourceId = componentId.ToString();
                    // Added before the row is read, so ids that are missing, of an unindexed type,
                    // or that fail still count as found. Their records are not marked removed.
                    foundSourceIds.Add(sourceId);

                    var query = new QueryExpression("webresource")
                    {
                        ColumnSet = new ColumnSet("name", "displayname", "webresourcetype", "content", "modifiedon", "description"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("webresourceid", ConditionOperator.Equal, componentId)
                            }
                        }
                    };

                    var resources = service.RetrieveMultiple(query);
                    if (resources.Entities.Count == 0)
                    {
                        trace.Trace("CrawlWebResourcesHandler: Web resource {0} not found, skipping.", componentId);
                        result.Skipped++;
                        continue;
                    }

                    var wr = resources.Entities[0];
                    var name = wr.GetAttributeValue<string>("name") ?? "(Unnamed)";
                    var displayName = wr.GetAttributeValue<string>("displayname");
                    var wrType = wr.GetAttributeValue<OptionSetValue>("webresourcetype")?.Value ?? 0;
                    var content = wr.GetAttributeValue<string>("content");
                    var modifiedOn = wr.GetAttributeValue<DateTime?>("modifiedon");

                    // Map web resource type to our component type
                    int componentType = MapWebResourceType(wrType);
                    // -1 from MapWebResourceType means an unindexed type. The id stays in the
                    // found set and is counted as skipped.
                    if (componentType == -1)
                    {
                        result.Skipped++; // Other web resource types are not indexed
                        continue;
                    }

                    // Decode base64 content
                    string rawContent = DecodeContent(content, componentType);

                    // Use displayName if available, otherwise the unique name
                    string friendlyName = !string.IsNullOrEmpty(displayName) ? displayName : name;

                    // Upsert
                    Entity existingRecord;
                    // Unlike CreateOrUpdateComponent in CrawlSecurityHandler, this path writes no
                    // vb_is_managed field and always writes vb_unique_name from the name column.
                    if (existing.TryGetValue(sourceId, out existingRecord))
                    {
                        if (!CrawlHelper.NeedsUpdate(existingRecord, modifiedOn))
                        {
                            result.Skipped++;
                            continue;
                        }

                        var update = new Entity("vb_component", existingRecord.Id);
                        update["vb_name"] = CrawlHelper.TruncateName(friendlyName);
                        update["vb_unique_name"] = CrawlHelper.Truncate(name, 450);
                        update["vb_component_type"] = new OptionSetValue(componentType);
                        // rawContent is null when the content is empty or not valid base64, and
                        // that null is written as the metadata.
                        update["vb_raw_metadata"] = rawContent;
                        update["vb_crawl_status"] = new OptionSetValue(Constants.CompCrawlStatus.Crawled);
                        update["vb_crawled_on"] = DateTime.UtcNow;
                        if (modifiedOn.HasValue) update["vb_source_modified_on"] = modifiedOn.Value;
                        service.Update(update);
                        result.Updated++;
                    }
                    else
                    {
                        var newRecord = CrawlHelper.CreateComponentRecord(
                            friendlyName, sourceId, componentType, crawlConfigId, modifiedOn);
                        newRecord["vb_unique_name"] = CrawlHelper.Truncate(name, 450);
                        newRecord["vb_raw_metadata"] = rawContent;
                        // A false result from UpsertComponent counts as skipped.
                        if (CrawlHelper.UpsertComponent(service, null, newRecord, crawlConfigId)) result.Created++;
                        else result.Skipped++;
                    }
                }
                catch (Exception ex)
                {
                    trace.Trace("CrawlWebResourcesHandler: Error processing web resource {0}: {1}", componentId, ex.Message);
                    result.Skipped++;
                }
            }

            result.Removed = CrawlHelper.MarkRemovedComponents(service, existing, foundSourceIds);
            trace.Trace("CrawlWebResourcesHandler: Complete. Found={0}, Created={1}, Updated={2}, Skipped={3}, Removed={4}",
                result.Found, result.Created, result.Updated, result.Skipped, result.Removed);
            return result;
        }

        /// <summary>
        /// Maps the web resource type option values 3, 1 and 2 to the JavaScript, HTML and CSS
        /// component types; every other value gives -1.
        /// </summary>
        private static int MapWebResourceType(int wrType)
        {
            switch (wrType)
            {
                case 3: return Constants.ComponentType.JavaScriptWebResource;
                case 1: return Constants.ComponentType.HtmlWebResource;
                case 2: return Constants.ComponentType.CssWebResource;
                default: return -1; // not indexed
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for input that Convert.FromBase64String
        /// rejects, and otherwise UTF-8 text. JavaScript over 12000 characters keeps its first 9000
        /// and last 2000 characters around a marker giving the dropped count. A 15000-character
        /// file keeps 11000, and the marker says 4000. Other types are never shortened.
        /// </summary>
        private static string DecodeContent(string base64Content, int componentType)
        {
            if (string.IsNullOrEmpty(base64Content)) return null;

            try
            {
                byte[] bytes = Convert.FromBase64String(base64Content);
                // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so binary
                // content that is valid base64 still decodes to text.
                string text = Encoding.UTF8.GetString(bytes);

                // Truncate very large JS files to avoid storage/index issues
                if (componentType == Constants.ComponentType.JavaScriptWebResource && text.Length > 12000)
                {
                    text = text.Substring(0, 9000) + "\n\n... [truncated " + (text.Length - 11000) + " characters] ...\n\n"
                         + text.Substring(text.Length - 2000);
                }

                return text;
            }
            catch
            {
                return null; // Invalid base64 or binary content
            }
        }
    }
}
