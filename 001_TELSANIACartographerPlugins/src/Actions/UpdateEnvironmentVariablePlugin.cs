/*
 * Handles a request to set an environment variable's current value. If a value record already
 * exists for the given definition, it is updated; otherwise a new one is created and linked to
 * that definition. As in the reset action, the GUID is validated first, then the license is
 * checked. Each outcome, including caught exceptions, is reported through the Success and Message
 * output parameters. QueryExistingValue is internal so the reset action can find the same record
 * that this action writes.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Plugin step for "Update Environment Variable".
    /// Overwrites the current value of an existing environmentvariablevalue record,
    /// or creates one for the definition when none exists.
    /// </summary>
    public class UpdateEnvironmentVariablePlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string definitionId = ctx.GetInputParameter<string>("DefinitionId");
            // NewValue is not checked here; the string that arrives is written unchanged as the
            // value on either path.
            string newValue = ctx.GetInputParameter<string>("NewValue");

            if (string.IsNullOrWhiteSpace(definitionId) || !Guid.TryParse(definitionId, out Guid definitionGuid))
            {
                SetResult(ctx, false, "DefinitionId must be a valid GUID.");
                return;
            }

            if (!ConfigurationHelper.IsLicenseActive(ConfigurationHelper.GetConfiguration(ctx.Service)))
            {
                SetResult(ctx, false, "A valid Cartographer license is required to update environment variables.");
                return;
            }

            ctx.Trace("UpdateEnvironmentVariablePlugin: DefinitionId={0}", definitionGuid);

            try
            {
                Entity existing = QueryExistingValue(ctx.Service, definitionGuid);
                if (existing != null)
                {
                    // This entity holds only the id and the value column, so the update changes
                    // only that column.
                    var update = new Entity("environmentvariablevalue", existing.Id);
                    update["value"] = newValue;
                    ctx.Service.Update(update);
                    ctx.Trace("Updated existing environment variable value record {0}.", existing.Id);
                }
                else
                {
                    var create = new Entity("environmentvariablevalue");
                    // A new value record has to reference its definition, so later calls to
                    // QueryExistingValue can find it by this id.
                    create["environmentvariabledefinitionid"] = new EntityReference("environmentvariabledefinition", definitionGuid);
                    create["value"] = newValue;
                    Guid newId = ctx.Service.Create(create);
                    ctx.Trace("Created new environment variable value record {0}.", newId);
                }

                // This call runs inside the try, so if it throws, a failure is reported even
                // though the update or create above has already been committed.
                AnalyticsHelper.LogEvent(ctx.Service, ctx.TracingService, "compass_env_update");

                SetResult(ctx, true, "Environment variable value updated successfully.");
            }
            catch (Exception ex)
            {
                ctx.Trace("Error updating environment variable: {0}", ex.ToString());
                SetResult(ctx, false, "Failed to update environment variable: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first value record whose definition matches, or null when there is none.
        /// Callers use null to choose between creating and deleting.
        /// </summary>
        internal static Entity QueryExistingValue(IOrganizationService service, Guid definitionId)
        {
            // TopCount 1 limits the result to one row, and the two columns are all that either
            // caller reads.
            var query = new QueryExpression("environmentvariablevalue")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet("environmentvariablevalueid", "value"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("environmentvariabledefinitionid", ConditionOperator.Equal, definitionId),
                    }
                }
            };

            return service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        /// <summary>
        /// Both output parameters are always set together, so callers get a message alongside every
        /// Success flag.
        /// </summary>
        private static void SetResult(PluginContext ctx, bool success, string message)
        {
            ctx.SetOutputParameter("Success", success);
            ctx.SetOutputParameter("Message", message);
        }
    }
}
