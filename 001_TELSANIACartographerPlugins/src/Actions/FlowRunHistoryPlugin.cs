/*
 * Returns the most recent run records of one workflow as a JSON array, newest first. ExecutePlugin
 * checks the id, clamps the requested count, checks the license and queries the flowsession table.
 * It shapes each row into a dictionary, with the status mapped by MapFlowSessionStatus and a
 * computed duration, then serializes the list. Invalid input, license failure and query errors all
 * go through SetResult, so the caller gets Success false and an empty array rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Web.Script.Serialization;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Plugin: vb_vbcCartographerGetFlowRunHistory
    /// Retrieves recent FlowSession (run) records for a given Workflow.
    /// Input:  WorkflowId    (string, required)
    /// Input:  Count         (string, optional, default "10")
    /// Output: Success       (bool)
    /// Output: ResultJson    (string) - JSON array of run objects
    /// </summary>
    public class FlowRunHistoryPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string workflowIdStr = ctx.GetInputParameter<string>("WorkflowId");
            string countStr      = ctx.GetInputParameter<string>("Count") ?? "10";

            if (string.IsNullOrWhiteSpace(workflowIdStr) || !Guid.TryParse(workflowIdStr, out Guid workflowId))
            {
                SetResult(ctx, false, "[]", "WorkflowId must be a valid GUID.");
                return;
            }

            // Count is clamped to 1..100: "abc" or "0" become 10, "250" becomes 100, and "25"
            // stays 25.
            if (!int.TryParse(countStr, out int count) || count < 1) count = 10;
            if (count > 100) count = 100;

            var config = ConfigurationHelper.GetConfiguration(ctx.Service);
            // Unlike the export and summary actions, an inactive license is reported here as
            // Success false with an empty array instead of a thrown error.
            if (!ConfigurationHelper.IsLicenseActive(config))
            {
                SetResult(ctx, false, "[]", "A valid Cartographer license is required to view flow run history.");
                return;
            }

            ctx.Trace($"FlowRunHistoryPlugin: WorkflowId={workflowId}, Count={count}");

            try
            {
                // Query flowsession table for runs belonging to this workflow
                var query = new QueryExpression("flowsession")
                {
                    TopCount = count,
                    ColumnSet = new ColumnSet(
                        "flowsessionid",
                        "statuscode",
                        "createdon",
                        "completedon",
                        "errordetails"
                    ),
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("regardingobjectid", ConditionOperator.Equal, workflowId)
                        }
                    },
                    Orders =
                    {
                        new OrderExpression("createdon", OrderType.Descending)
                    }
                };

                // TopCount with descending createdon returns the newest runs whose
                // regardingobjectid equals the workflow id; no paging is done because count never
                // exceeds 100.
                var response = ctx.Service.RetrieveMultiple(query);
                ctx.Trace($"Retrieved {response.Entities.Count} flow session records.");

                var runs = new List<Dictionary<string, object>>();
                foreach (var entity in response.Entities)
                {
                    var run = new Dictionary<string, object>();
                    run["runId"]      = entity.Id.ToString();

                    var statusCode = entity.GetAttributeValue<OptionSetValue>("statuscode");
                    run["status"] = MapFlowSessionStatus(statusCode);

                    var createdOn   = entity.GetAttributeValue<DateTime?>("createdon");
                    var completedOn = entity.GetAttributeValue<DateTime?>("completedon");

                    // Times use the round-trip "o" format, and a missing time becomes null in the
                    // JSON.
                    run["startedOn"]   = createdOn?.ToString("o");
                    run["completedOn"] = completedOn?.ToString("o");

                    // Duration is given only when both times exist, in seconds with one decimal in
                    // the current culture: a run from 10:00:00 to 10:01:30.4 gives 90.4s, while a
                    // run without a completion time gets null.
                    if (createdOn.HasValue && completedOn.HasValue)
                    {
                        var dur = (completedOn.Value - createdOn.Value);
                        run["duration"] = dur.TotalSeconds.ToString("F1") + "s";
                    }
                    else
                    {
                        run["duration"] = null;
                    }

                    run["errorMessage"] = entity.GetAttributeValue<string>("errordetails");
                    runs.Add(run);
                }

                // JavaScriptSerializer writes each dictionary as a JSON object whose keys become
                // property names, and null values are kept.
                var serializer = new JavaScriptSerializer();
                var resultJson = serializer.Serialize(runs);
                SetResult(ctx, true, resultJson);
            }
            catch (Exception ex)
            {
                ctx.Trace($"Error retrieving flow run history: {ex}");
                // Any failure in the query or in shaping the rows is traced in full and reduced to
                // Success false with an empty array.
                SetResult(ctx, false, "[]", $"Failed to retrieve flow run history: {ex.Message}");
            }
        }

        private static string MapFlowSessionStatus(OptionSetValue statusCode)
        {
            // A missing status gives Unknown, as does any value outside 0 to 8.
            if (statusCode == null) return "Unknown";
            switch (statusCode.Value)
            {
                case 0: return "NotSpecified";
                case 1: return "Paused";
                case 2: return "Running";
                case 3: return "Waiting";
                case 4: return "Succeeded";
                case 5: return "Failed";
                case 6: return "Cancelled";
                case 7: return "Skipped";
                case 8: return "Suspended";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// The message, when given, goes only to the trace log; callers see only Success and
        /// ResultJson.
        /// </summary>
        private static void SetResult(PluginContext ctx, bool success, string resultJson, string message = null)
        {
            ctx.SetOutputParameter("Success",    success);
            ctx.SetOutputParameter("ResultJson", resultJson);
            if (message != null) ctx.Trace(message);
        }
    }
}
