/*
 * Handles a request to reset an environment variable to its default by deleting the value record
 * linked to the given definition. Validation and the license check run first, and each problem is
 * reported through the Success and Message output parameters rather than thrown. The value record
 * is looked up with the query shared from UpdateEnvironmentVariablePlugin. Exceptions from the
 * lookup or delete are traced and also returned as a failed result.
 */
using System;
using Microsoft.Xrm.Sdk;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Plugin step for "Reset Environment Variable".
    /// Restores the environment variable value to its default by deleting the
    /// environmentvariablevalue record (if any).
    /// </summary>
    public class ResetEnvironmentVariablePlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string definitionId = ctx.GetInputParameter<string>("DefinitionId");

            // Checking the GUID first means a bad id is rejected before the configuration is read.
            if (string.IsNullOrWhiteSpace(definitionId) || !Guid.TryParse(definitionId, out Guid definitionGuid))
            {
                SetResult(ctx, false, "DefinitionId must be a valid GUID.");
                return;
            }

            if (!ConfigurationHelper.IsLicenseActive(ConfigurationHelper.GetConfiguration(ctx.Service)))
            {
                SetResult(ctx, false, "A valid Cartographer license is required to reset environment variables.");
                return;
            }

            ctx.Trace("ResetEnvironmentVariablePlugin: DefinitionId={0}", definitionGuid);

            try
            {
                // The query returns at most one record, so if several matched, only the first
                // returned is deleted.
                Entity existing = UpdateEnvironmentVariablePlugin.QueryExistingValue(ctx.Service, definitionGuid);
                if (existing != null)
                {
                    ctx.Service.Delete("environmentvariablevalue", existing.Id);
                    ctx.Trace("Deleted environment variable value record {0}.", existing.Id);

                    // The analytics event is logged only when a record was actually deleted.
                    AnalyticsHelper.LogEvent(ctx.Service, ctx.TracingService, "compass_env_reset");

                    SetResult(ctx, true, "Environment variable reset to default value.");
                }
                else
                {
                    ctx.Trace("No environment variable value record found; already at default.");
                    // Having no value record still counts as success, so repeated resets report
                    // Success true.
                    SetResult(ctx, true, "Environment variable is already at its default value.");
                }
            }
            catch (Exception ex)
            {
                ctx.Trace("Error resetting environment variable: {0}", ex.ToString());
                SetResult(ctx, false, "Failed to reset environment variable: " + ex.Message);
            }
        }

        private static void SetResult(PluginContext ctx, bool success, string message)
        {
            ctx.SetOutputParameter("Success", success);
            ctx.SetOutputParameter("Message", message);
        }
    }
}
