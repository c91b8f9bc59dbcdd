/*
 * Runs a pre-migration health check for one crawl configuration and returns Success plus a JSON
 * string holding a score and a list of issues. After the GUID and license checks, ExecutePlugin
 * runs four checks in a fixed order. Each check reads the vb_component rows of the configuration
 * and returns either an empty dictionary, meaning it passed, or one issue dictionary with
 * severity, category, message, count and componentIds. The first three checks look up each
 * component's source record by its vb_source_id, one query per component. The fourth filters
 * vb_component by modification date in a single query. Every exit path sets its outputs through
 * SetResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Pre-flight health check that evaluates a solution for potential issues before migration.
    /// Returns a score (0-100) and a list of issues found.
    /// </summary>
    public class SolutionHealthPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            // Validate input
            string crawlConfigId = ctx.GetInputParameter<string>("CrawlConfigurationId");
            // A blank value or one that does not parse as a GUID stops here with Success false and
            // HealthJson "{}"; the message is only written to the trace.
            if (string.IsNullOrWhiteSpace(crawlConfigId) || !Guid.TryParse(crawlConfigId, out Guid crawlConfigGuid))
            {
                SetResult(ctx, false, null, "CrawlConfigurationId must be a valid GUID.");
                return;
            }

            // License check
            var licenseConfig = ConfigurationHelper.GetConfiguration(ctx.Service);
            // The license is checked after input validation, so a malformed id is reported even
            // without a license; neither early return is inside the try block below.
            if (!ConfigurationHelper.IsLicenseActive(licenseConfig))
            {
                SetResult(ctx, false, null, "A valid Cartographer license is required to run health checks.");
                return;
            }

            ctx.Trace("SolutionHealthPlugin: CrawlConfigurationId={0}", crawlConfigGuid);

            try
            {
                var issues = new List<Dictionary<string, object>>();
                // Must equal the number of checks run below because the score divides by it; a
                // fifth check added without raising this would push the score above 100.
                int totalChecks = 4;
                int passedChecks = 0;

                // ─── Check 1: Flow failures in last 24 hours ─────
                var flowFailures = CheckFlowFailures(ctx, crawlConfigGuid);
                // An empty dictionary is the pass signal used by all four checks; a non-empty one
                // is added to issues as a whole, so issues holds at most one entry per check, not
                // one per component.
                if (flowFailures.Count == 0)
                    passedChecks++;
                else
                    issues.Add(flowFailures);

                // ─── Check 2: Disabled plugin steps ──────────────
                var disabledPlugins = CheckDisabledPluginSteps(ctx, crawlConfigGuid);
                if (disabledPlugins.Count == 0)
                    passedChecks++;
                else
                    issues.Add(disabledPlugins);

                // ─── Check 3: Empty environment variables ───────
                var emptyEnvVars = CheckEmptyEnvironmentVariables(ctx, crawlConfigGuid);
                if (emptyEnvVars.Count == 0)
                    passedChecks++;
                else
                    issues.Add(emptyEnvVars);

                // ─── Check 4: Recently modified components ───────
                var recentlyModified = CheckRecentlyModifiedComponents(ctx, crawlConfigGuid);
                if (recentlyModified.Count == 0)
                    passedChecks++;
                else
                    issues.Add(recentlyModified);

                // ─── Score and return ────────────────────────────
                int score = (int)Math.Round((double)passedChecks / totalChecks * 100);

                var healthData = new Dictionary<string, object>
                {
                    { "score", score },
                    { "issues", issues }
                };

                // Produces for example
                // {"score":75,"issues":[{"severity":"Critical","category":"FlowFailures",...}]},
                // with issues in the order the checks ran.
                var serializer = new JavaScriptSerializer();
                string healthJson = serializer.Serialize(healthData);

                // issues.Count here is the number of failed checks, not the number of affected
                // components.
                ctx.Trace("Health check complete. Score: {0}, Issues: {1}", score, issues.Count);
                SetResult(ctx, true, healthJson);
            }
            catch (Exception ex)
            {
                // Any exception from the checks or from serialization ends in Success false with
                // HealthJson "{}"; issues already gathered are discarded.
                ctx.Trace("Error running health checks: {0}", ex.ToString());
                SetResult(ctx, false, null, $"Failed to run health checks: {ex.Message}");
            }
        }

        /// <summary>
        /// Check 1: Find flow components (automated, scheduled and instant) with failed flow sessions in last 24h.
        /// </summary>
        private Dictionary<string, object> CheckFlowFailures(PluginContext ctx, Guid crawlConfigId)
        {
            ctx.Trace("Checking for flow failures in last 24 hours...");
            var components = QueryComponentsByType(ctx.Service, crawlConfigId, new[] { Constants.ComponentType.CloudFlowAutomated, Constants.ComponentType.CloudFlowScheduled, Constants.ComponentType.CloudFlowInstant });

            // With no flow components in the configuration the check passes without querying
            // flowsession at all.
            if (components.Count == 0)
                return new Dictionary<string, object>();

            var flowsWithFailures = new List<string>();
            // Computed once before the loop so every flow is compared against the same 24-hour UTC
            // cutoff.
            var oneDayAgo = DateTime.UtcNow.AddHours(-24);

            foreach (var component in components)
            {
                var sourceId = component.GetAttributeValue<string>("vb_source_id");
                // Components with a missing or non-GUID source id are skipped silently, so they
                // can never make this check fail.
                if (string.IsNullOrEmpty(sourceId) || !Guid.TryParse(sourceId, out Guid flowId))
                    continue;

                // Query flowsession for this flow with FAILED status
                var query = new QueryExpression("flowsession")
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet("flowsessionid"),
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("regardingobjectid", ConditionOperator.Equal, flowId),
                            new ConditionExpression("statuscode", ConditionOperator.Equal, 5), // FAILED
                            new ConditionExpression("createdon", ConditionOperator.GreaterEqual, oneDayAgo)
                        }
                    }
                };

                // TopCount 1 makes this an existence test: one failed session in the window is
                // enough to list the flow. One query is issued per flow component, matched on
                // regardingobjectid.
                var results = ctx.Service.RetrieveMultiple(query);
                if (results.Entities.Count > 0)
                    flowsWithFailures.Add(sourceId);
            }

            if (flowsWithFailures.Count == 0)
                return new Dictionary<string, object>();

            ctx.Trace("Found {0} flows with recent failures.", flowsWithFailures.Count);
            // componentIds carries the vb_source_id strings, not vb_component ids, and count
            // always equals their number.
            return new Dictionary<string, object>
            {
                { "severity", "Critical" },
                { "category", "FlowFailures" },
                { "message", $"{flowsWithFailures.Count} flow(s) have experienced failures in the last 24 hours." },
                { "count", flowsWithFailures.Count },
                { "componentIds", flowsWithFailures }
            };
        }

        /// <summary>
        /// Check 2: Find plugin steps that are disabled.
        /// </summary>
        private Dictionary<string, object> CheckDisabledPluginSteps(PluginContext ctx, Guid crawlConfigId)
        {
            ctx.Trace("Checking for disabled plugin steps...");
            var components = QueryComponentsByType(ctx.Service, crawlConfigId, new[] { Constants.ComponentType.PluginStep });

            // No plugin-step components means a pass without further queries.
            if (components.Count == 0)
                return new Dictionary<string, object>();

            var disabledSteps = new List<string>();

            foreach (var component in components)
            {
                var sourceId = component.GetAttributeValue<string>("vb_source_id");
                if (string.IsNullOrEmpty(sourceId) || !Guid.TryParse(sourceId, out Guid stepId))
                    continue;

                // The step is looked up by its own id together with statecode 1, so a step that
                // does not exist in this environment returns nothing and is not reported.
                var query = new QueryExpression("sdkmessageprocessingstep")
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet("sdkmessageprocessingstepid"),
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("sdkmessageprocessingstepid", ConditionOperator.Equal, stepId),
                            new ConditionExpression("statecode", ConditionOperator.Equal, 1) // Disabled
                        }
                    }
                };

                var results = ctx.Service.RetrieveMultiple(query);
                if (results.Entities.Count > 0)
                    disabledSteps.Add(sourceId);
            }

            if (disabledSteps.Count == 0)
                return new Dictionary<string, object>();

            ctx.Trace("Found {0} disabled plugin steps.", disabledSteps.Count);
            // Reported as Warning, between the Critical flow and variable checks and the Info
            // modification check.
            return new Dictionary<string, object>
            {
                { "severity", "Warning" },
                { "category", "DisabledPluginSteps" },
                { "message", $"{disabledSteps.Count} plugin step(s) are currently disabled." },
                { "count", disabledSteps.Count },
                { "componentIds", disabledSteps }
            };
        }

        /// <summary>
        /// Check 3: Find environment variables with no current value and no default value.
        /// </summary>
        private Dictionary<string, object> CheckEmptyEnvironmentVariables(PluginContext ctx, Guid crawlConfigId)
        {
            ctx.Trace("Checking for environment variables with no value...");
            var components = QueryComponentsByType(ctx.Service, crawlConfigId, new[] { Constants.ComponentType.EnvironmentVariable });

            if (components.Count == 0)
                return new Dictionary<string, object>();

            var emptyEnvVars = new List<string>();

            foreach (var component in components)
            {
                var sourceId = component.GetAttributeValue<string>("vb_source_id");
                if (string.IsNullOrEmpty(sourceId) || !Guid.TryParse(sourceId, out Guid envVarId))
                    continue;

                // Query environmentvariabledefinition for the default value
                var defQuery = new QueryExpression("environmentvariabledefinition")
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet("defaultvalue"),
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("environmentvariabledefinitionid", ConditionOperator.Equal, envVarId)
                        }
                    }
                };

                // The definition row supplies the default; if no definition matches the source id,
                // hasDefault is simply false and no error is raised.
                var defResults = ctx.Service.RetrieveMultiple(defQuery);
                bool hasDefault = defResults.Entities.Count > 0 &&
                    !string.IsNullOrEmpty(defResults.Entities[0].GetAttributeValue<string>("defaultvalue"));

                // Query environmentvariablevalue for the current value
                var valueQuery = new QueryExpression("environmentvariablevalue")
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet("value"),
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("environmentvariabledefinitionid", ConditionOperator.Equal, envVarId)
                        }
                    }
                };

                // Only the first value row returned is inspected, because of TopCount 1.
                var valueResults = ctx.Service.RetrieveMultiple(valueQuery);
                bool hasValue = valueResults.Entities.Count > 0 &&
                    !string.IsNullOrEmpty(valueResults.Entities[0].GetAttributeValue<string>("value"));

                // A variable passes if either a non-empty default or a non-empty current value
                // exists. For example, an empty default with value "x" passes, while a source id
                // with neither a definition nor a value row is reported as empty.
                if (!hasDefault && !hasValue)
                    emptyEnvVars.Add(sourceId);
            }

            if (emptyEnvVars.Count == 0)
                return new Dictionary<string, object>();

            ctx.Trace("Found {0} environment variables with no value or default.", emptyEnvVars.Count);
            return new Dictionary<string, object>
            {
                { "severity", "Critical" },
                { "category", "EmptyEnvironmentVariables" },
                { "message", $"{emptyEnvVars.Count} environment variable(s) have no current value and no default value." },
                { "count", emptyEnvVars.Count },
                { "componentIds", emptyEnvVars }
            };
        }

        /// <summary>
        /// Check 4: Find components whose source was modified within the last 7 days (informational).
        /// </summary>
        private Dictionary<string, object> CheckRecentlyModifiedComponents(PluginContext ctx, Guid crawlConfigId)
        {
            ctx.Trace("Checking for recently modified components...");

            // Unlike the other checks this one does not call QueryComponentsByType: it covers
            // every component type of the configuration and filters on vb_source_modified_on in
            // one query.
            var sevenDaysAgo = DateTime.UtcNow.AddDays(-7);

            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_source_id"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_source_modified_on", ConditionOperator.GreaterEqual, sevenDaysAgo)
                    }
                }
            };

            var results = ctx.Service.RetrieveMultiple(query);
            // Rows whose vb_source_id is null or empty are dropped, so they neither count toward
            // the issue nor appear in componentIds.
            var modifiedIds = results.Entities
                .Select(e => e.GetAttributeValue<string>("vb_source_id"))
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            if (modifiedIds.Count == 0)
                return new Dictionary<string, object>();

            ctx.Trace("Found {0} recently modified components.", modifiedIds.Count);
            // Severity Info still counts as a failed check in ExecutePlugin and costs 25 points of
            // the score.
            return new Dictionary<string, object>
            {
                { "severity", "Info" },
                { "category", "RecentlyModified" },
                { "message", $"{modifiedIds.Count} component(s) have been modified in the last 7 days." },
                { "count", modifiedIds.Count },
                { "componentIds", modifiedIds }
            };
        }

        /// <summary>
        /// Helper: query vb_component records by type(s) for a given crawl configuration.
        /// </summary>
        private static List<Entity> QueryComponentsByType(IOrganizationService service, Guid crawlConfigId, int[] componentTypes)
        {
            // The In condition needs each type code as a separate value. ConditionExpression takes
            // a params object[], and an int[] is not an object[], so without Cast<object>() the
            // whole array would be passed as one single value.
            var query = new QueryExpression("vb_component")
            {
                ColumnSet = new ColumnSet("vb_source_id", "vb_component_type"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("vb_crawlconfiguration", ConditionOperator.Equal, crawlConfigId),
                        new ConditionExpression("vb_component_type", ConditionOperator.In, componentTypes.Cast<object>().ToArray())
                    }
                }
            };

            var results = service.RetrieveMultiple(query);
            // Returns an empty list, not null, when nothing matches, which the callers test with
            // Count.
            return results.Entities.ToList();
        }

        /// <summary>Set both output parameters in one call.</summary>
        private static void SetResult(PluginContext ctx, bool success, string healthJson, string message = null)
        {
            ctx.SetOutputParameter("Success", success);
            // A null healthJson, as on every failure path, is written as "{}" so HealthJson always
            // holds parseable JSON.
            ctx.SetOutputParameter("HealthJson", healthJson ?? "{}");
            // The message goes only to the trace log; it is not set as an output parameter here.
            if (message != null) ctx.Trace(message);
        }
    }
}
