/*
 * Reads settings from the vb_configuration record and exposes typed accessors for license state,
 * AI mode and BYOK connection values. Callers fetch the entity once with GetConfiguration and pass
 * it to the other methods, each of which rejects a null entity.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TELSANIA.Cartographer.Plugins.Helpers
{
    public static class ConfigurationHelper
    {
        public static Entity GetConfiguration(IOrganizationService service)
        {
            // TopCount 1 with no sort order reads a single record even if several exist. Only the
            // listed columns are loaded, so any other attribute is absent from the result.
            var query = new QueryExpression("vb_configuration")
            {
                TopCount = 1,
                ColumnSet = new ColumnSet(
                    "vb_license_key",
                    "vb_license_status",
                    "vb_license_tier",
                    "vb_license_validated_on",
                    "vb_license_expires_on",
                    "vb_org_id",
                    "vb_ai_mode",
                    "vb_openai_api_key",
                    "vb_openai_endpoint",
                    "vb_openai_model",
                    "vb_hosted_ai_calls_used",
                    "vb_hosted_ai_calls_limit",
                    "vb_features_json"
                )
            };

            var configs = service.RetrieveMultiple(query);
            // A missing record is a hard error shown to the user; no default settings are used.
            if (configs.Entities.Count == 0)
                throw new InvalidPluginExecutionException("Cartographer configuration record not found. Please configure Cartographer before use.");

            return configs.Entities[0];
        }

        public static bool IsLicenseActive(Entity config)
        {
            if (config == null)
                throw new System.ArgumentNullException(nameof(config));

            var status = config.GetAttributeValue<OptionSetValue>("vb_license_status");
            // An unset status counts as inactive.
            return status != null && status.Value == 10001001; // Active in Dataverse
        }

        public static int GetAiMode(Entity config)
        {
            if (config == null)
                throw new System.ArgumentNullException(nameof(config));

            var modeAttr = config.GetAttributeValue<OptionSetValue>("vb_ai_mode");
            // An unset mode returns HostedAi, which GenerateSummary and GenerateContent route to
            // the hosted path.
            return modeAttr != null ? modeAttr.Value : Constants.AiMode.HostedAi;
        }

        /// <summary>
        /// These three getters return null for an unset attribute. The BYOK paths in AiClient
        /// reject a blank key or endpoint and replace a blank model with a default.
        /// </summary>
        public static string GetOpenAiApiKey(Entity config)
        {
            if (config == null)
                throw new System.ArgumentNullException(nameof(config));

            return config.GetAttributeValue<string>("vb_openai_api_key");
        }

        public static string GetOpenAiEndpoint(Entity config)
        {
            if (config == null)
                throw new System.ArgumentNullException(nameof(config));

            return config.GetAttributeValue<string>("vb_openai_endpoint");
        }

        public static string GetOpenAiModel(Entity config)
        {
            if (config == null)
                throw new System.ArgumentNullException(nameof(config));

            return config.GetAttributeValue<string>("vb_openai_model");
        }
    }
}
