/*
 * Tests licence activation through LicenseActivationPlugin, the mapping and write helpers of
 * LicenseActivationHelper, and the licence API clients of the Core and Cartographer assemblies,
 * told apart by the using aliases. API calls go to StandInWebServer.Shared, which the assertions
 * show answering with status 403 and the Refusal body. The activation tests snapshot
 * vb_configuration before a call and compare it afterwards, to check that a refusal changes
 * nothing.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TELSANIA.Core.Plugins;
using TELSANIA.Core.Plugins.Helpers;
using TELSANIA.StandIns;
using Xunit;
using CartographerLicenseApi = TELSANIA.Cartographer.Plugins.Helpers.LicenseApiClient;
using CartographerUsage = TELSANIA.Cartographer.Plugins.Helpers.UsageMetrics;
using CoreLicenseApi = TELSANIA.Core.Plugins.Helpers.LicenseApiClient;
using CoreUsage = TELSANIA.Core.Plugins.Helpers.UsageMetrics;

namespace TELSANIA.Plugins.Tests
{
    /// <summary>Licence activation in 002, and the licence API clients of both assemblies.</summary>
    public class LicenseActivationTests
    {
        /// <summary>
        /// The refusal body: activation reports its message field, while the clients report the
        /// whole text.
        /// </summary>
        private const string Refusal = "{\"valid\":false,\"error\":\"LICENSE_INVALID\",\"message\":\"This licence key is not valid for this organization.\"}";

        [Fact]
        public void Activation_returns_the_licence_servers_refusal_and_leaves_the_configuration_as_it_was()
        {
            // An Expired configuration still holds a stored key, and its attributes are copied so
            // they can be compared after the calls.
            var t = new TestOrganization(status: TestOrganization.Expired);
            var before = t.Record("vb_configuration", t.ConfigurationId).Attributes.ToDictionary(a => a.Key, a => a.Value);

            var typed = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new LicenseActivationPlugin(),
                "LicenseKey", "CARTO-1234", "ContactName", "Ana", "CompanyName", "Contoso", "ContactEmail", "ana@contoso.example"));
            // A whitespace-only key makes the plug-in fall back to the stored key, which reaches
            // the same refusal.
            var stored = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new LicenseActivationPlugin(), "LicenseKey", " "));

            // Activation prefixes the refusal's message field with "License API error: ", rather
            // than reporting the client's status and body.
            Assert.Equal("License API error: This licence key is not valid for this organization.", typed.Message);
            Assert.Equal(typed.Message, stored.Message);
            Assert.Equal(before, t.Record("vb_configuration", t.ConfigurationId).Attributes.ToDictionary(a => a.Key, a => a.Value));
        }

        [Fact]
        public void Activation_without_a_key_typed_or_stored_fails_without_a_call()
        {
            // With no configuration record there is no stored key to fall back on.
            var t = new TestOrganization(withConfiguration: false);

            var outputs = t.Run(new LicenseActivationPlugin(), "LicenseKey", "");

            Assert.False((bool)outputs["Success"]);
            Assert.Equal("A license key is required to activate Cartographer.", outputs["Message"]);
            // No "Calling API" trace line on the last host shows that validation stopped before
            // any request.
            Assert.DoesNotContain(t.LastHost.TraceLines, l => l.StartsWith("Calling API"));
            Assert.Empty(t.Org.Records("vb_configuration"));
        }

        [Theory]
        [InlineData(" Enterprise ", 10001002)]
        [InlineData("professional", 10001001)]
        [InlineData("trial", 10001000)]
        [InlineData(null, 10001000)]
        public void MapTierToChoiceValue_maps_known_tiers_and_falls_back_to_free(string tier, int expected)
        {
            // Tiers are trimmed and matched without regard to case. Unknown values and null fall
            // back to 10001000, matching TestOrganization's Free, Professional and Enterprise
            // values.
            Assert.Equal(expected, LicenseActivationHelper.MapTierToChoiceValue(tier));
        }

        [Theory]
        [InlineData("BYOK", 10001001)]
        [InlineData("aibuilder", 10001002)]
        [InlineData("hosted", 10001003)]
        [InlineData("", 10001003)]
        public void MapAiModeToChoiceValue_maps_byok_and_aibuilder_and_all_else_to_none(string mode, int expected)
        {
            // "BYOK" in capitals still maps, so the match ignores case; "hosted" and the empty
            // mode share the fallback value.
            Assert.Equal(expected, LicenseActivationHelper.MapAiModeToChoiceValue(mode));
        }

        [Fact]
        public void WriteConfiguration_writes_nothing_for_an_invalid_result_and_creates_or_updates_for_a_valid_one()
        {
            var org = new StandInOrganization();

            // An invalid result writes no record at all.
            LicenseActivationHelper.WriteConfiguration(org, null, "KEY-1", "org", false, "enterprise", "2027-06-30", "byok");
            Assert.Empty(org.Records("vb_configuration"));

            // A whitespace-only company name is not written, as the missing vb_company_name below
            // shows.
            LicenseActivationHelper.WriteConfiguration(org, null, "KEY-1", "org", true, "professional", "2027-06-30", "byok", "Ana", " ", null);
            var created = Assert.Single(org.Records("vb_configuration"));
            Assert.Equal(10001001, created.GetAttributeValue<OptionSetValue>("vb_license_status").Value);
            Assert.Equal(10001001, created.GetAttributeValue<OptionSetValue>("vb_license_tier").Value);
            Assert.Equal(10001001, created.GetAttributeValue<OptionSetValue>("vb_ai_mode").Value);
            // The expiry text is parsed to a DateTime.
            Assert.Equal(new DateTime(2027, 6, 30), created["vb_license_expires_on"]);
            Assert.Equal("Ana", created["vb_contact_name"]);
            Assert.False(created.Contains("vb_company_name"));

            // A second valid call updates the single existing record instead of creating another.
            LicenseActivationHelper.WriteConfiguration(org, null, "KEY-2", "org", true, "enterprise", "", "hosted", "", "Contoso", null);
            var updated = Assert.Single(org.Records("vb_configuration"));
            Assert.Equal("KEY-2", updated["vb_license_key"]);
            Assert.Equal(10001002, updated.GetAttributeValue<OptionSetValue>("vb_license_tier").Value);
            // The blank expiry, the blank contact name and the "hosted" mode of this call leave
            // the stored values in place, while the key, tier and company change.
            Assert.Equal(10001001, updated.GetAttributeValue<OptionSetValue>("vb_ai_mode").Value);
            Assert.Equal(new DateTime(2027, 6, 30), updated["vb_license_expires_on"]);
            Assert.Equal("Ana", updated["vb_contact_name"]);
            Assert.Equal("Contoso", updated["vb_company_name"]);
        }

        [Fact]
        public void The_licence_api_clients_reject_blank_arguments_and_return_the_refusal_with_status_and_body()
        {
            var server = StandInWebServer.Shared;
            // Every client call below needs the shared server running.
            Assert.NotNull(server);
            var calls = new Action[]
            {
                () => CoreLicenseApi.Validate("KEY", "org"),
                () => CoreLicenseApi.Activate("KEY", "org", "https://contoso.example"),
                () => CoreLicenseApi.ReportUsage("KEY", "org", new CoreUsage { ComponentsDiscovered = 3 }),
                () => CartographerLicenseApi.Validate("KEY", "org"),
                () => CartographerLicenseApi.Activate("KEY", "org", "https://contoso.example"),
                () => CartographerLicenseApi.ReportUsage("KEY", "org", new CartographerUsage { ComponentsDiscovered = 3 })
            };
            // All six calls, in both assemblies, surface the same 403 status and body.
            foreach (var call in calls)
                Assert.Equal("License API returned 403: " + Refusal, Assert.Throws<InvalidPluginExecutionException>(call).Message);

            // Whitespace, empty and null arguments are all rejected, and ParamName names the
            // argument that failed.
            Assert.Equal("licenseKey", Assert.Throws<ArgumentNullException>(() => CoreLicenseApi.Validate(" ", "org")).ParamName);
            Assert.Equal("orgUrl", Assert.Throws<ArgumentNullException>(() => CoreLicenseApi.Activate("KEY", "org", "")).ParamName);
            Assert.Equal("metrics", Assert.Throws<ArgumentNullException>(() => CoreLicenseApi.ReportUsage("KEY", "org", null)).ParamName);
            Assert.Equal("orgId", Assert.Throws<ArgumentNullException>(() => CartographerLicenseApi.Validate("KEY", null)).ParamName);
            Assert.Equal("orgUrl", Assert.Throws<ArgumentNullException>(() => CartographerLicenseApi.Activate("KEY", "org", null)).ParamName);
            Assert.Equal("metrics", Assert.Throws<ArgumentNullException>(() => CartographerLicenseApi.ReportUsage("KEY", "org", null)).ParamName);
        }
    }
}
