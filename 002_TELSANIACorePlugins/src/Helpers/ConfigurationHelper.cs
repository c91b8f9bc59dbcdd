/*
 * Reads the single configuration row that the licensing and AI code depend on, and offers
 * accessors for its license status, AI mode and AI service settings. GetConfiguration fetches the
 * row once. The accessors then take that Entity and throw ArgumentNullException when handed null,
 * so callers must check for a missing row before using them.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TELSANIA.Core.Plugins.Helpers
{
    /// <summary>
    /// Helper class to read vb_configuration table for plugins.
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Retrieves the Cartographer configuration record
        /// from the vb_configuration table. Returns null if none exists.
        /// </summary>
        public static Entity GetConfiguration(IOrganizationService service)
        {
            // TopCount 1 with no ordering means that if several rows exist, the query does not fix
            // which one comes back. Only the listed columns are loaded, so any other attribute
            // read from the result is absent.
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
                    // AI configuration
                    "vb_ai_mode",
                    "vb_openai_api_key",
                    "vb_openai_endpoint",
                    "vb_openai_model",
                    // Optional overrides
                    "vb_features_json",
                    // Registration details (stored at activation)
                    "vb_contact_name",
                    "vb_company_name",
                    "vb_contact_email"
                )
            };

            var results = service.RetrieveMultiple(query);
            return results.Entities.Count > 0 ? results.Entities[0] : null;
        }

        public static bool IsLicenseActive(Entity config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            var status = config.GetAttributeValue<OptionSetValue>("vb_license_status");
            // A missing status reads as inactive, and so does any value other than 10001001.
            return status != null && status.Value == 10001001; // Active
        }

        public static int GetAiMode(Entity config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            var aiMode = config.GetAttributeValue<OptionSetValue>("vb_ai_mode");
            // An unset AI mode falls back to 10001003, the same value MapAiModeToChoiceValue
            // returns for a blank string.
            return aiMode != null ? aiMode.Value : 10001003; // None
        }

        public static string GetOpenAiApiKey(Entity config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Like the endpoint and model getters below, returns null when the column is empty.
            return config.GetAttributeValue<string>("vb_openai_api_key");
        }

        public static string GetOpenAiEndpoint(Entity config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            return config.GetAttributeValue<string>("vb_openai_endpoint");
        }

        public static string GetOpenAiModel(Entity config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            return config.GetAttributeValue<string>("vb_openai_model");
        }
    }
}
