/*
 * Switches one component of the target environment on or off and reports the outcome through the
 * Success and Message outputs. ExecutePlugin validates ComponentType and ComponentId and checks
 * the license. It then maps the type name to a SetStateRequest on either the workflow table or the
 * sdkmessageprocessingstep table and executes it. After a successful change it logs an analytics
 * event before setting the result. Any exception in that sequence is caught and turned into a
 * failed result carrying the exception message.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using TELSANIA.Cartographer.Plugins.Helpers;

namespace TELSANIA.Cartographer.Plugins.Actions
{
    /// <summary>
    /// Enables or disables a target-environment component (cloud flow, business rule, classic workflow, or plugin step).
    /// </summary>
    public class ToggleComponentPlugin : BasePlugin
    {
        protected override void ExecutePlugin(PluginContext ctx)
        {
            // ─── Validate inputs ─────────────────────────────────
            string componentType = ctx.GetInputParameter<string>("ComponentType");
            string componentId = ctx.GetInputParameter<string>("ComponentId");
            bool enable = ctx.GetInputParameter<bool>("Enable");

            // Validation runs before the license check, and each early return sets Message, which
            // is the caller's only explanation of the failure.
            if (string.IsNullOrWhiteSpace(componentType))
            {
                SetResult(ctx, false, "ComponentType is required.");
                return;
            }

            if (string.IsNullOrWhiteSpace(componentId) || !Guid.TryParse(componentId, out Guid componentGuid))
            {
                SetResult(ctx, false, "ComponentId must be a valid GUID.");
                return;
            }

            // ─── License check ───────────────────────────────────
            var licenseConfig = ConfigurationHelper.GetConfiguration(ctx.Service);
            if (!ConfigurationHelper.IsLicenseActive(licenseConfig))
            {
                SetResult(ctx, false, "A valid Cartographer license is required to toggle components.");
                return;
            }

            ctx.Trace("ToggleComponentPlugin: Type={0}, Id={1}, Enable={2}", componentType, componentGuid, enable);

            // ─── Execute toggle based on component type ──────────
            try
            {
                // Matching is exact and case-sensitive, so "cloudflow" falls to default; the three
                // workflow-backed names share one handler because all of them are records in the
                // workflow table.
                switch (componentType)
                {
                    case "CloudFlow":
                        ToggleWorkflow(ctx, componentGuid, enable);
                        break;

                    case "BusinessRule":
                        ToggleWorkflow(ctx, componentGuid, enable);
                        break;

                    case "ClassicWorkflow":
                        ToggleWorkflow(ctx, componentGuid, enable);
                        break;

                    case "PluginStep":
                        TogglePluginStep(ctx, componentGuid, enable);
                        break;

                    // Returns directly, so an unsupported type neither traces a success message
                    // nor logs analytics.
                    default:
                        SetResult(ctx, false, $"Unsupported ComponentType: {componentType}");
                        return;
                }

                string action = enable ? "enabled" : "disabled";
                string message = $"{componentType} {componentGuid} has been {action}.";
                // The analytics call that follows runs after the state change, so if it throws,
                // the catch below reports Success false even though the component was already
                // toggled. Its doubled braces yield a literal JSON payload such as
                // {"componentType": "PluginStep", "action": "disable"}.
                ctx.Trace(message);

                // ─── Analytics ───────────────────────────────────
                AnalyticsHelper.LogEvent(
                    ctx.Service,
                    ctx.TracingService,
                    "compass_toggle",
                    0,
                    0,
                    $"{{\"componentType\": \"{componentType}\", \"action\": \"{(enable ? "enable" : "disable")}\"}}");

                SetResult(ctx, true, message);
            }
            catch (Exception ex)
            {
                ctx.Trace("Error toggling component: {0}", ex.ToString());
                // The reported error names the requested type and carries only ex.Message; the
                // full exception with its stack goes to the trace.
                SetResult(ctx, false, $"Failed to toggle {componentType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Toggle a workflow (covers CloudFlow, BusinessRule, and ClassicWorkflow).
        /// State 1 = Activated, State 0 = Draft. Status 2 = Activated, Status 1 = Draft.
        /// </summary>
        private static void ToggleWorkflow(PluginContext ctx, Guid workflowId, bool enable)
        {
            // Used for all three workflow-backed types; state and status are switched together so
            // the pair sent always matches the mapping in the summary.
            var request = new SetStateRequest
            {
                EntityMoniker = new EntityReference("workflow", workflowId),
                State = new OptionSetValue(enable ? 1 : 0),
                Status = new OptionSetValue(enable ? 2 : 1)
            };

            ctx.Trace("Setting workflow {0} state to {1}.", workflowId, enable ? "Activated" : "Draft");
            // Any error from the platform propagates to the catch in ExecutePlugin.
            ctx.Service.Execute(request);
        }

        /// <summary>
        /// Toggle a plugin step. State 0 = Enabled, State 1 = Disabled.
        /// </summary>
        private static void TogglePluginStep(PluginContext ctx, Guid stepId, bool enable)
        {
            // The encoding is reversed compared with workflows: enabling sends state 0 and
            // disabling sends state 1, each with its paired status.
            var request = new SetStateRequest
            {
                EntityMoniker = new EntityReference("sdkmessageprocessingstep", stepId),
                State = new OptionSetValue(enable ? 0 : 1),
                Status = new OptionSetValue(enable ? 1 : 2)
            };

            ctx.Trace("Setting plugin step {0} state to {1}.", stepId, enable ? "Enabled" : "Disabled");
            ctx.Service.Execute(request);
        }

        /// <summary>Set both output parameters in one call.</summary>
        private static void SetResult(PluginContext ctx, bool success, string message)
        {
            // Message is set on every path, success or failure.
            ctx.SetOutputParameter("Success", success);
            ctx.SetOutputParameter("Message", message);
        }
    }
}
