/*
 * Runs RunCrawlPlugin against in-memory organizations built by TestOrganization. It then checks
 * the vb_component records, the crawl log and the crawl configuration that the crawl leaves
 * behind. The first three tests crawl the full sample solution from SampleSolution.Create. The
 * handler tests use the Crawl helper instead, which creates an empty solution, lets a setup lambda
 * add only the components under test, runs the crawl and returns the results keyed by vb_name.
 * Every run passes the crawl configuration id as the CrawlConfigurationId input. The last test
 * checks the inputs and licence states that stop a crawl before it writes anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using TELSANIA.Cartographer.Plugins.Actions;
using TELSANIA.Example;
using Xunit;

namespace TELSANIA.Plugins.Tests
{
    /// <summary>RunCrawlPlugin and the rules of the seven crawl handlers that it runs.</summary>
    public class CrawlTests
    {
        [Fact]
        public void A_crawl_catalogues_every_component_of_the_solution_and_completes_its_log()
        {
            var t = new TestOrganization();
            SampleSolution.Create(t.Org, "contoso_core");

            // The plug-in's Success and Message outputs come back through TestOrganization.Run as
            // the host's ParameterCollection.
            var outputs = t.Run(new RunCrawlPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());

            Assert.True((bool)outputs["Success"]);
            // On a first crawl all 18 sample components are new, so found and created are both 18
            // and nothing is updated, skipped or removed.
            Assert.Equal("Crawl completed: 18 found, 18 created, 0 updated, 0 skipped, 0 removed.", outputs["Message"]);
            // Keying by vb_name also checks that names are unique, because ToDictionary throws on
            // a duplicate key.
            var byName = t.Org.Records("vb_component").ToDictionary(c => c.GetAttributeValue<string>("vb_name"));
            var expected = new Dictionary<string, int>
            {
                ["Project"] = 10001028, ["contoso_project.contoso_code"] = 10001029, ["contoso_account_project"] = 10001030,
                ["Priority"] = 10001031, ["Contoso.Plugins.AccountValidation: Update of account"] = 10001001,
                ["Notify owner of new project"] = 10001002, ["Close stale projects"] = 10001006,
                ["Project form script"] = 10001009, ["contoso_project - Information"] = 10001012,
                ["contoso_project - Active Projects"] = 10001015, ["contoso_project - Projects by Owner"] = 10001017,
                ["Project Hub"] = 10001020, ["Timesheets"] = 10001019, ["Project Hub navigation"] = 10001021,
                ["Project Manager"] = 10001022, ["Office 365 Outlook"] = 10001025, ["Reminder days"] = 10001026,
                ["Contoso Billing"] = 10001027
            };
            // Comparing whole dictionaries fails on any extra, missing or retyped component, not
            // only on a wrong count.
            Assert.Equal(expected, byName.ToDictionary(c => c.Key, c => Type(c.Value)));

            var step = byName["Contoso.Plugins.AccountValidation: Update of account"];
            Assert.Equal("account", step["vb_entity_logical_name"]);
            Assert.Equal("Update", step["vb_trigger_event"]);
            Assert.Equal(10001001, step.GetAttributeValue<OptionSetValue>("vb_execution_stage").Value);
            Assert.Contains("\"pluginType\":\"Contoso.Plugins.AccountValidation\",\"assembly\":\"Contoso.Plugins\"", (string)step["vb_raw_metadata"]);
            // The stored source timestamp is the sample's ModifiedOn; the second-crawl test moves
            // it forward to make a step count as changed.
            Assert.Equal(SampleSolution.ModifiedOn, step["vb_source_modified_on"]);
            Assert.Equal("{\"logicalName\":\"contoso_office365\",\"connectorId\":\"/providers/Microsoft.PowerApps/apis/shared_office365\",\"connectorName\":\"shared_office365\",\"description\":\"\"}",
                byName["Office 365 Outlook"]["vb_raw_metadata"]);
            // Column metadata carries its required level and maximum length as JSON string values.
            Assert.Contains("\"requiredLevel\":\"ApplicationRequired\",\"maxLength\":\"20\"", (string)byName["contoso_project.contoso_code"]["vb_raw_metadata"]);
            Assert.Contains("\"options\":\"1=High; 2=Low\"", (string)byName["Priority"]["vb_raw_metadata"]);

            // Assert.Single also proves that one crawl writes exactly one log record.
            var log = Assert.Single(t.Org.Records("vb_crawllog"));
            Assert.Equal(10001001, log.GetAttributeValue<OptionSetValue>("vb_status").Value);
            Assert.Equal(18, log["vb_total_components_found"]);
            Assert.Equal(18, log["vb_components_created"]);
            // The crawl configuration itself receives the run's status, the component count and a
            // completion time.
            var crawlConfig = t.Record("vb_crawlconfiguration", t.CrawlConfigId);
            Assert.Equal(10001002, crawlConfig.GetAttributeValue<OptionSetValue>("vb_last_crawl_status").Value);
            Assert.Equal(18, crawlConfig["vb_component_count"]);
            Assert.True(crawlConfig.Contains("vb_last_crawl_completed_on"));
        }

        [Theory]
        [InlineData(TestOrganization.Free, 20)]
        [InlineData(TestOrganization.Enterprise, 21)]
        public void A_free_tier_crawl_writes_twenty_components_at_most_and_an_enterprise_crawl_writes_all(int tier, int written)
        {
            // The tier argument becomes vb_license_tier on the configuration record that the crawl
            // reads.
            var t = new TestOrganization(tier: tier);
            Guid solutionId = SampleSolution.Create(t.Org, "contoso_core");
            // Three scripts raise the sample's 18 components to 21, past the free cap of 20. Free
            // therefore gives 20 created and 1 skipped, and enterprise gives 21 created and 0
            // skipped.
            foreach (var name in new[] { "a.js", "b.js", "c.js" })
                SampleSolution.Add(t.Org, solutionId, 61, new Entity("webresource") { ["name"] = name, ["webresourcetype"] = new OptionSetValue(3) });

            var outputs = t.Run(new RunCrawlPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());

            Assert.Equal($"Crawl completed: 21 found, {written} created, 0 updated, {21 - written} skipped, 0 removed.", outputs["Message"]);
            Assert.Equal(written, t.Org.Records("vb_component").Count);
        }

        [Fact]
        public void A_second_crawl_updates_what_changed_skips_the_rest_and_marks_what_left_as_removed()
        {
            var t = new TestOrganization();
            SampleSolution.Create(t.Org, "contoso_core");
            // The first crawl creates the 18 components that the second crawl compares against.
            t.Run(new RunCrawlPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());
            var step = t.Org.Records("sdkmessageprocessingstep").Single();
            // Moving modifiedon one day later makes the step's source newer than its stored copy,
            // and the rank change shows up only if it is rewritten.
            t.Org.Update(new Entity("sdkmessageprocessingstep", step.Id) { ["modifiedon"] = SampleSolution.ModifiedOn.AddDays(1), ["rank"] = 2 });
            var view = t.Org.Records("savedquery").Single();
            // Only the solutioncomponent link is deleted, not the view, so the view drops out of
            // the solution and 17 components are found.
            t.Org.Delete("solutioncomponent", t.Org.Records("solutioncomponent").Single(c => (Guid)c["objectid"] == view.Id).Id);

            var outputs = t.Run(new RunCrawlPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());

            // Schema components are rewritten on every crawl; the others only when their source is newer.
            Assert.Equal("Crawl completed: 17 found, 0 created, 5 updated, 12 skipped, 1 removed.", outputs["Message"]);
            var components = t.Org.Records("vb_component");
            // The new rank in the raw metadata proves the step was rewritten from its source.
            Assert.Contains("\"rank\":2", (string)components.Single(c => c["vb_source_id"].Equals(step.Id.ToString()))["vb_raw_metadata"]);
            // The component that left the solution is still there, now with vb_crawl_status
            // 10001004.
            Assert.Equal(10001004, components.Single(c => c["vb_source_id"].Equals(view.Id.ToString())).GetAttributeValue<OptionSetValue>("vb_crawl_status").Value);
            // Each crawl adds its own log, so two runs give two records.
            Assert.Equal(2, t.Org.Records("vb_crawllog").Count);
        }

        [Fact]
        public void Plugin_step_stage_and_mode_map_to_the_execution_stage_with_async_first()
        {
            var stages = Crawl(t =>
            {
                // Each pair is a stage and a mode, and the step's name records both so the results
                // can be looked up by it.
                foreach (var pair in new[] { new[] { 10, 0 }, new[] { 20, 0 }, new[] { 40, 0 }, new[] { 40, 1 }, new[] { 30, 0 } })
                    SampleSolution.Add(t.Org, Solution(t), 92, new Entity("sdkmessageprocessingstep")
                    {
                        ["name"] = pair[0] + "/" + pair[1], ["stage"] = new OptionSetValue(pair[0]), ["mode"] = new OptionSetValue(pair[1])
                    });
            });

            // Stages 10, 20 and synchronous 40 take the first three values, asynchronous 40 the
            // fourth, and stage 30 the fifth.
            Assert.Equal(new[] { 10001000, 10001001, 10001002, 10001003, 10001004 },
                new[] { "10/0", "20/0", "40/0", "40/1", "30/0" }.Select(n => stages[n].GetAttributeValue<OptionSetValue>("vb_execution_stage").Value));
            // Mode 0 is written as "Synchronous" and the stage number is kept as text in the
            // metadata.
            Assert.Contains("\"stage\":\"30\",\"mode\":\"Synchronous\"", (string)stages["30/0"]["vb_raw_metadata"]);
        }

        [Fact]
        public void Cloud_flow_trigger_kinds_give_the_flow_type_and_connectors_are_collected()
        {
            // Builds the smallest flow definition the handler reads: one trigger named start of
            // the given type, plus the given actions.
            string Flow(string triggerType, string actions) =>
                "{\"properties\":{\"definition\":{\"triggers\":{\"start\":{\"type\":\"" + triggerType + "\"}},\"actions\":{" + actions + "}}}}";
            var flows = Crawl(t =>
            {
                // Category 5 workflows go through flow parsing; the category 2 one below carries
                // an entity and XAML instead of JSON.
                SampleSolution.Add(t.Org, Solution(t), 29, SampleSolution.Workflow("Nightly", 5, null, Flow("Recurrence", ""), null));
                // One connector comes from a connection name and the other from the last segment
                // of an apiId nested inside Loop's actions, so nested actions are searched too.
                SampleSolution.Add(t.Org, Solution(t), 29, SampleSolution.Workflow("Button", 5, null, Flow("Request",
                    "\"Post\":{\"inputs\":{\"host\":{\"connection\":{\"name\":\"shared_teams\"}}}},\"Loop\":{\"actions\":{\"Mail\":{\"inputs\":{\"host\":{\"apiId\":\"/apis/shared_office365\"}}}}}"), null));
                SampleSolution.Add(t.Org, Solution(t), 29, SampleSolution.Workflow("Broken", 5, null, "not json", null));
                SampleSolution.Add(t.Org, Solution(t), 29, SampleSolution.Workflow("Approve", 2, "account", null, "<Activity />"));
            });

            Assert.Equal(10001003, Type(flows["Nightly"]));
            // The trigger event is the trigger's key followed by its type in parentheses.
            Assert.Equal("start (Recurrence)", flows["Nightly"]["vb_trigger_event"]);
            Assert.Equal(10001004, Type(flows["Button"]));
            // Connectors are listed in the order found, joined with a comma and a space.
            Assert.Equal("shared_teams, shared_office365", flows["Button"]["vb_connectors_used"]);
            // Unparsable clientdata does not fail the crawl; the flow is still catalogued and its
            // text is kept verbatim.
            Assert.Equal(10001002, Type(flows["Broken"]));
            Assert.Equal("not json", flows["Broken"]["vb_raw_metadata"]);
            Assert.Equal(10001005, Type(flows["Approve"]));
        }

        [Fact]
        public void Web_resources_are_typed_by_kind_decoded_from_base64_and_images_skipped()
        {
            Entity Resource(string name, int type, string content) => new Entity("webresource")
            {
                ["name"] = name, ["webresourcetype"] = new OptionSetValue(type), ["content"] = content
            };
            var resources = Crawl(t =>
            {
                // The é checks that content is decoded as UTF-8 and not as ASCII.
                SampleSolution.Add(t.Org, Solution(t), 61, Resource("page.html", 1, Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>é</p>"))));
                // Content that is not valid base64 still yields a component, but its raw metadata
                // stays null.
                SampleSolution.Add(t.Org, Solution(t), 61, Resource("site.css", 2, "%%not base64%%"));
                // 13000 characters of content give a marker counting 2000 dropped characters.
                SampleSolution.Add(t.Org, Solution(t), 61, Resource("big.js", 3, Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('a', 13000)))));
                // Resource type 5 is never catalogued, as the missing key below shows.
                SampleSolution.Add(t.Org, Solution(t), 61, Resource("logo.png", 5, "iVBORw0KGgo="));
            });

            Assert.Equal(10001010, Type(resources["page.html"]));
            Assert.Equal("<p>é</p>", resources["page.html"]["vb_raw_metadata"]);
            Assert.Equal(10001011, Type(resources["site.css"]));
            Assert.Null(resources["site.css"]["vb_raw_metadata"]);
            Assert.Contains("... [truncated 2000 characters] ...", (string)resources["big.js"]["vb_raw_metadata"]);
            Assert.False(resources.ContainsKey("logo.png"));
        }

        [Fact]
        public void Form_types_map_to_their_component_types_and_other_forms_are_skipped()
        {
            var forms = Crawl(t =>
            {
                // Types 2, 7, 6 and 0 are catalogued and type 11 is skipped.
                foreach (var type in new[] { 2, 7, 6, 0, 11 })
                    SampleSolution.Add(t.Org, Solution(t), 60, new Entity("systemform") { ["name"] = "Form " + type, ["type"] = new OptionSetValue(type) }, "formid");
            });

            Assert.Equal(new[] { 10001012, 10001013, 10001014, 10001016 }, new[] { 2, 7, 6, 0 }.Select(n => Type(forms["Form " + n])));
            Assert.False(forms.ContainsKey("Form 11"));
        }

        [Fact]
        public void Canvas_app_type_two_is_a_custom_page_and_any_other_a_canvas_app()
        {
            var apps = Crawl(t =>
            {
                // canvasapptype is stored as a plain int, not an OptionSetValue, and the third app
                // has none at all.
                SampleSolution.Add(t.Org, Solution(t), 300, new Entity("canvasapp") { ["name"] = "contoso_page", ["canvasapptype"] = 2 });
                SampleSolution.Add(t.Org, Solution(t), 300, new Entity("canvasapp") { ["name"] = "contoso_library", ["canvasapptype"] = 1 });
                SampleSolution.Add(t.Org, Solution(t), 300, new Entity("canvasapp") { ["name"] = "contoso_app" });
            });

            Assert.Equal(10001018, Type(apps["contoso_page"]));
            Assert.Equal(10001019, Type(apps["contoso_library"]));
            // A missing canvasapptype is treated like any value other than 2.
            Assert.Equal(10001019, Type(apps["contoso_app"]));
        }

        [Fact]
        public void Environment_variable_types_are_named_and_unknown_ones_kept_as_numbers()
        {
            var variables = Crawl(t =>
            {
                // A type with a known name is written as that name, and an unknown one keeps its
                // number as digits.
                SampleSolution.Add(t.Org, Solution(t), 380, new Entity("environmentvariabledefinition") { ["schemaname"] = "contoso_Json", ["type"] = new OptionSetValue(100000003) });
                SampleSolution.Add(t.Org, Solution(t), 380, new Entity("environmentvariabledefinition") { ["schemaname"] = "contoso_New", ["type"] = new OptionSetValue(100000009) });
            });

            Assert.Contains("\"type\":\"JSON\"", (string)variables["contoso_Json"]["vb_raw_metadata"]);
            Assert.Contains("\"type\":\"100000009\"", (string)variables["contoso_New"]["vb_raw_metadata"]);
        }

        [Fact]
        public void An_unknown_solution_or_an_inactive_licence_stops_the_crawl_before_any_log()
        {
            // The first organization has no solution record; the second has one but an Expired
            // licence.
            var unknown = new TestOrganization();
            var inactive = new TestOrganization(status: TestOrganization.Expired);
            SampleSolution.Create(inactive.Org, "contoso_core");

            // An unknown solution throws instead of returning a failed output.
            var error = Assert.Throws<InvalidPluginExecutionException>(() => unknown.Run(new RunCrawlPlugin(), "CrawlConfigurationId", unknown.CrawlConfigId.ToString()));
            var refused = inactive.Run(new RunCrawlPlugin(), "CrawlConfigurationId", inactive.CrawlConfigId.ToString());
            // A bad GUID on the inactive organization still gets the GUID message, so the id is
            // checked before the licence.
            var invalid = inactive.Run(new RunCrawlPlugin(), "CrawlConfigurationId", "abc");

            Assert.Equal("Solution 'contoso_core' was not found in this environment.", error.Message);
            Assert.False((bool)refused["Success"]);
            Assert.Equal("A valid Cartographer license is required to run a crawl.", refused["Message"]);
            Assert.Equal("CrawlConfigurationId must be a valid GUID.", invalid["Message"]);
            // None of the three calls writes a log or a component.
            Assert.Empty(unknown.Org.Records("vb_crawllog"));
            Assert.Empty(inactive.Org.Records("vb_crawllog"));
            Assert.Empty(inactive.Org.Records("vb_component"));
        }

        /// <summary>Crawls a solution made by the setup alone, and returns its components by name.</summary>
        private static Dictionary<string, Entity> Crawl(Action<TestOrganization> setup)
        {
            // A bare solution record with no sample components, so the results hold only what
            // setup adds.
            var t = new TestOrganization();
            t.Org.Create(new Entity("solution") { ["uniquename"] = "contoso_core" });
            setup(t);
            var outputs = t.Run(new RunCrawlPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());
            Assert.True((bool)outputs["Success"]);
            // ToDictionary throws if two components share a name, so each setup must use distinct
            // names.
            return t.Org.Records("vb_component").ToDictionary(c => (string)c["vb_name"]);
        }

        private static Guid Solution(TestOrganization t)
        {
            // Single throws unless there is exactly one solution, the one Crawl created.
            return t.Org.Records("solution").Single().Id;
        }

        private static int Type(Entity component)
        {
            // Reads the option value of vb_component_type that the type assertions compare.
            return component.GetAttributeValue<OptionSetValue>("vb_component_type").Value;
        }
    }
}
