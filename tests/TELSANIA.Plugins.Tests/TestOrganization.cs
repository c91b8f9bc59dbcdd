/*
 * Builds an in-memory organization for each test: a configuration record with licence status, tier
 * and AI mode (unless told not to), and one crawl configuration for contoso_core. Run wraps the
 * inputs in a new StandInPluginHost, executes the plug-in, keeps the host in LastHost for trace
 * checks and returns its outputs. Component seeds vb_component records already linked to the crawl
 * configuration. Events picks this instance's analytics events off the shared web server by its
 * licence key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TELSANIA.StandIns;

namespace TELSANIA.Plugins.Tests
{
    /// <summary>
    /// A stand-in organization with a configuration record and one crawl configuration, and the
    /// way a test runs a plug-in on it, as Dataverse would.
    /// </summary>
    internal class TestOrganization
    {
        /// <summary>
        /// Option values for licence status, tier and AI mode; the same number, such as 10001001,
        /// belongs to a different option set in each line.
        /// </summary>
        public const int Active = 10001001, Expired = 10001004;
        public const int Free = 10001000, Professional = 10001001, Enterprise = 10001002;
        public const int Hosted = 10001000, Byok = 10001001;

        public readonly StandInOrganization Org = new StandInOrganization();
        /// <summary>
        /// A new GUID makes each instance's key unique, which Events relies on to tell this
        /// organization's events apart on the shared server.
        /// </summary>
        public readonly string LicenseKey = "TEST-" + Guid.NewGuid();
        public readonly Guid ConfigurationId;
        public readonly Guid CrawlConfigId;
        public StandInPluginHost LastHost;

        public TestOrganization(int status = Active, int tier = Professional, int aiMode = Hosted, bool withConfiguration = true)
        {
            // Passing false leaves the organization with no configuration record, as the
            // activation test without a key needs.
            if (withConfiguration)
            {
                ConfigurationId = Org.Create(new Entity("vb_configuration")
                {
                    ["vb_license_key"] = LicenseKey,
                    ["vb_org_id"] = Org.OrganizationId.ToString(),
                    ["vb_license_status"] = new OptionSetValue(status),
                    ["vb_license_tier"] = new OptionSetValue(tier),
                    ["vb_ai_mode"] = new OptionSetValue(aiMode),
                    ["vb_openai_api_key"] = "sk-test",
                    ["vb_openai_endpoint"] = StandInWebServer.Shared.BaseUrl + "v1",
                    ["vb_openai_model"] = "test-model"
                });
            }
            // The crawl configuration always targets contoso_core, the unique name that
            // SampleSolution.Create and the crawl helper use.
            CrawlConfigId = Org.Create(new Entity("vb_crawlconfiguration")
            {
                ["vb_solution_unique_name"] = "contoso_core",
                ["vb_solution_display_name"] = "Contoso Core!"
            });
        }

        /// <summary>
        /// Seeds a component directly. By default it is status 10001001, has a random source id and
        /// was modified 30 days ago.
        /// </summary>
        public Guid Component(string name, int type, string entity = null, string trigger = null,
            int status = 10001001, string sourceId = null, string summary = null, DateTime? sourceModifiedOn = null)
        {
            var component = new Entity("vb_component")
            {
                ["vb_name"] = name,
                ["vb_component_type"] = new OptionSetValue(type),
                ["vb_crawlconfiguration"] = new EntityReference("vb_crawlconfiguration", CrawlConfigId),
                ["vb_crawl_status"] = new OptionSetValue(status),
                ["vb_source_id"] = sourceId ?? Guid.NewGuid().ToString(),
                ["vb_raw_metadata"] = "{\"name\":\"" + name + "\"}",
                ["vb_source_modified_on"] = sourceModifiedOn ?? DateTime.UtcNow.AddDays(-30)
            };
            // Optional attributes are set only when given, so absent ones are missing from the
            // record rather than null.
            if (entity != null) component["vb_entity_logical_name"] = entity;
            if (trigger != null) component["vb_trigger_event"] = trigger;
            if (summary != null) component["vb_ai_summary"] = summary;
            return Org.Create(component);
        }

        /// <summary>Runs the plug-in through Execute with inputs given as name, value pairs.</summary>
        public ParameterCollection Run(IPlugin plugin, params object[] inputs)
        {
            // Each run gets a fresh host that replaces the previous LastHost.
            LastHost = new StandInPluginHost(Org, inputs);
            plugin.Execute(LastHost);
            return LastHost.Outputs;
        }

        public Entity Record(string table, Guid id)
        {
            // Single throws when no record of the table has the id.
            return Org.Records(table).Single(e => e.Id == id);
        }

        /// <summary>Analytics events that this organization's licence key sent.</summary>
        public List<Dictionary<string, object>> Events()
        {
            // Keeps only events whose licenseKey equals this instance's key.
            return StandInWebServer.Shared.AnalyticsEvents()
                .Where(e => e.TryGetValue("licenseKey", out var key) && (string)key == LicenseKey).ToList();
        }
    }
}
