using TELSANIA.Core.Plugins.Helpers;

namespace TELSANIA.Core.Plugins
{
    /// <summary>
    /// Custom Action Plugin: activates a Cartographer license key for this organization through
    /// LicenseActivationHelper and stores the result in vb_configuration.
    /// Input:  LicenseKey, ContactName, CompanyName, ContactEmail (string)
    /// Output: Success (bool), Message (string)
    /// </summary>
    public class LicenseActivationPlugin : BasePlugin
    {
        /// <summary>
        /// A blank key falls back to the stored one. What ActivateThenValidate throws goes on to
        /// BasePlugin unchanged, so the user sees the license server's own message.
        /// </summary>
        protected override void ExecutePlugin(PluginContext ctx)
        {
            string licenseKey = ctx.GetInputParameter<string>("LicenseKey");
            if (string.IsNullOrWhiteSpace(licenseKey))
                licenseKey = LicenseActivationHelper.GetStoredLicenseKey(ctx.Service, ctx.TracingService);

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ctx.SetOutputParameter("Success", false);
                ctx.SetOutputParameter("Message", "A license key is required to activate Cartographer.");
                return;
            }

            string orgId = LicenseActivationHelper.GetOrgId(ctx.Service);
            var result = LicenseActivationHelper.ActivateThenValidate(ctx.Service, ctx.TracingService, licenseKey, orgId);

            LicenseActivationHelper.WriteConfiguration(
                ctx.Service, ctx.TracingService, licenseKey, orgId,
                result.Valid, result.Tier, result.ExpiresOn, result.AiMode,
                ctx.GetInputParameter<string>("ContactName"),
                ctx.GetInputParameter<string>("CompanyName"),
                ctx.GetInputParameter<string>("ContactEmail"));

            LicenseActivationHelper.FireAnalyticsEvent("license_activation", licenseKey, orgId,
                new { valid = result.Valid, tier = result.Tier });

            ctx.SetOutputParameter("Success", result.Valid);
            ctx.SetOutputParameter("Message", result.Message);
        }
    }
}
