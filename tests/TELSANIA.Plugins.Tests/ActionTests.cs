using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;
using TELSANIA.Cartographer.Plugins.Actions;
using Xunit;

namespace TELSANIA.Plugins.Tests
{
    /// <summary>The custom actions on the catalogue, each run through Execute on the stand-in host.</summary>
    public class ActionTests
    {
        /// <summary>
        /// The first five values are component types and go to Component's type argument. Removed
        /// goes only to its status argument, so it shares a number with CloudFlowInstant without
        /// clashing in these tests.
        /// </summary>
        private const int PluginStep = 10001001, CloudFlowInstant = 10001004, JavaScript = 10001009,
            ModelDrivenApp = 10001020, EnvironmentVariable = 10001026, Removed = 10001004;

        [Fact]
        public void Export_returns_the_catalogue_as_a_base64_csv_with_a_file_name_and_logs_an_event()
        {
            var t = new TestOrganization();
            // The summary holds both quotes and a comma, so the export must quote the whole field
            // and double each inner quote, as row 1 below shows.
            t.Component("Validate account", PluginStep, "account", "Create", summary: "Checks the \"name\", then stops.");
            t.Component("form.js", JavaScript);

            var outputs = t.Run(new ExportComponentsPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "Format", "csv");

            Assert.True((bool)outputs["Success"]);
            // The name is built from the configuration's name and a timestamp of eight date digits
            // and six time digits, so only its shape can be checked.
            Assert.Matches(@"^Cartographer-Contoso-Core-\d{8}-\d{6}\.csv$", (string)outputs["FileName"]);
            var bytes = Convert.FromBase64String((string)outputs["FileBase64"]);
            // The file must start with the three UTF-8 byte-order-mark bytes, which spreadsheet
            // programs use to detect the encoding.
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
            // Skipping the three BOM bytes, splitting on \n and trimming \r accepts both CRLF and
            // LF endings. Dropping empty lines keeps a trailing newline from counting as a row.
            var rows = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split('\n').Select(r => r.TrimEnd('\r')).Where(r => r.Length > 0).ToList();
            Assert.Equal("Component Type,Name,Unique Name,Entity,Trigger Event,Execution Stage,Managed,AI Summary", rows[0]);
            // Unique Name and Execution Stage are not set by Component, so they stay empty.
            // Managed reads No, and the summary Checks the "name", then stops. becomes "Checks the
            // ""name"", then stops.".
            Assert.Equal("Plugin Step,Validate account,,account,Create,,No,\"Checks the \"\"name\"\", then stops.\"", rows[1]);
            Assert.Equal("JavaScript,form.js,,,,,No,", rows[2]);
            Assert.Equal(3, rows.Count);
            var exportEvent = Assert.Single(t.Events());
            Assert.Equal("export", exportEvent["eventType"]);
            // JavaScriptSerializer turns a small JSON number into a boxed int, so comparing it
            // with the int literal 2 succeeds.
            Assert.Equal(2, exportEvent["componentCount"]);
            Assert.Equal("csv", exportEvent["details"]);
        }

        [Fact]
        public void FlowRunHistory_returns_the_newest_runs_first_with_status_and_duration()
        {
            var t = new TestOrganization();
            var flowId = Guid.NewGuid();
            var start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            // The two runs of flowId last 90 s and 2.5 s. The second run starts an hour later and
            // fails with an error text. The third row belongs to another flow and must not appear.
            FlowSession(t, flowId, 4, start, start.AddSeconds(90), null);
            FlowSession(t, flowId, 5, start.AddHours(1), start.AddHours(1).AddSeconds(2.5), "Connector timed out");
            FlowSession(t, Guid.NewGuid(), 4, start, start, null);

            var outputs = t.Run(new FlowRunHistoryPlugin(), "WorkflowId", flowId.ToString());

            Assert.True((bool)outputs["Success"]);
            var runs = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>((string)outputs["ResultJson"]);
            // Newest first puts the later, failed run ahead. The status codes 5 and 4 map to
            // Failed and Succeeded.
            Assert.Equal(new[] { "Failed", "Succeeded" }, runs.Select(r => r["status"]));
            // Durations keep one decimal: 2.5 s gives 2.5s and 90 s gives 90.0s.
            Assert.Equal(new[] { "2.5s", "90.0s" }, runs.Select(r => r["duration"]));
            Assert.Equal("Connector timed out", runs[0]["errorMessage"]);
        }

        /// <summary>
        /// Each AI mode runs once, so both the hosted call and the chat-completions call must yield
        /// the same summary.
        /// </summary>
        [Theory]
        [InlineData(TestOrganization.Byok)]
        [InlineData(TestOrganization.Hosted)]
        public void AiSummary_saves_the_generated_summary_on_the_component(int aiMode)
        {
            var t = new TestOrganization(aiMode: aiMode);
            var id = t.Component("Validate account", PluginStep, "account", "Create");

            var outputs = t.Run(new GenerateAISummaryPlugin(), "ComponentId", id.ToString());

            Assert.True((bool)outputs["Success"]);
            // StartsWith is used because the text goes on with the length of the raw metadata,
            // which this test does not fix.
            Assert.StartsWith("The Plugin Step \"Validate account\" works on the account table when Create runs.", (string)outputs["Summary"]);
            var component = t.Record("vb_component", id);
            Assert.Equal(outputs["Summary"], component["vb_ai_summary"]);
            // Besides the summary, the run sets the component's vb_crawl_status to option
            // 10001002.
            Assert.Equal(10001002, component.GetAttributeValue<OptionSetValue>("vb_crawl_status").Value);
            // Exactly one ai_summary event is expected, and its aiCallCount must be 1.
            Assert.Equal(1, t.Events().Single(e => (string)e["eventType"] == "ai_summary")["aiCallCount"]);
        }

        [Fact]
        public void EntityDiagram_groups_the_automations_of_a_table_by_trigger_and_stores_the_diagram()
        {
            var t = new TestOrganization();
            t.Component("Validate account", PluginStep, "account", "Create");
            t.Component("Notify owner", CloudFlowInstant, "account", "manual (Request)");
            t.Component("Contact rule", PluginStep, "contact", "Update");

            var outputs = t.Run(new GenerateEntityDiagramPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "EntityLogicalName", "account");

            Assert.True((bool)outputs["Success"]);
            var mermaid = (string)outputs["MermaidDefinition"];
            Assert.StartsWith("flowchart LR", mermaid);
            // The table becomes a database-shaped node, and each trigger becomes a subgraph named
            // event_ plus the trigger.
            Assert.Contains("account[(\"account\")]", mermaid);
            Assert.Contains("subgraph event_Create[\"Create\"]", mermaid);
            Assert.Contains("[\"Validate account<br/><i>Plugin</i>\"]", mermaid);
            // Each label pairs the name with a type label. For the instant cloud flow type, that
            // label is Flow (Instant).
            Assert.Contains("[\"Notify owner<br/><i>Flow (Instant)</i>\"]", mermaid);
            // The node id for manual (Request) replaces the space and both parentheses with
            // underscores, giving event_manual__Request_.
            Assert.Contains("account --> event_manual__Request_", mermaid);
            // Only components of the requested table count, so the contact step must be absent.
            Assert.DoesNotContain("Contact rule", mermaid);
            // The diagram is stored as exactly one vb_entitydiagram row, holding the same text
            // that is returned.
            var diagram = Assert.Single(t.Org.Records("vb_entitydiagram"));
            Assert.Equal(mermaid, diagram["vb_mermaid_definition"]);
            Assert.Equal("account", diagram["vb_entity_logical_name"]);
        }

        [Fact]
        public void UserGuide_writes_a_guide_from_the_component_summaries_and_stores_it()
        {
            var t = new TestOrganization();
            var app = t.Component("Sales Hub", ModelDrivenApp);
            t.Component("Validate account", PluginStep, "account", "Create", summary: "Checks new accounts.");

            var outputs = t.Run(new GenerateUserGuidePlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "AppModuleId", app.ToString());

            Assert.True((bool)outputs["Success"]);
            var guide = (string)outputs["GuideContent"];
            // FromPrompt answers a free prompt with "# " plus the prompt's first non-blank line,
            // followed by its ### and - lines. These assertions therefore check the prompt the
            // plug-in built.
            Assert.StartsWith("# Generate a comprehensive user guide for the Model-Driven App named \"Sales Hub\".", guide);
            Assert.Contains("### Entity: account", guide);
            // The component's summary is listed under its table's heading in the form - **name**:
            // summary.
            Assert.Contains("- **Validate account**: Checks new accounts.", guide);
            var record = Assert.Single(t.Org.Records("vb_userguide"));
            Assert.Equal(guide, record["vb_guide_content"]);
            Assert.Equal("Sales Hub", record["vb_app_name"]);
            Assert.Equal(app.ToString(), record["vb_app_module_id"]);
            Assert.Equal(10001002, record.GetAttributeValue<OptionSetValue>("vb_generation_status").Value);
        }

        [Fact]
        public void SolutionHealth_scores_the_checks_that_pass_and_lists_the_issues()
        {
            var t = new TestOrganization();
            var flowId = Guid.NewGuid();
            t.Component("Notify owner", CloudFlowInstant, sourceId: flowId.ToString());
            // A failed run from two hours ago is set up to trigger the flow-failure issue for this
            // flow's source id.
            FlowSession(t, flowId, 5, DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-2), "failed");
            // A step row with statecode 1 is the one expected under DisabledPluginSteps. The
            // environment variable has a default value and is expected to raise no issue.
            var stepId = t.Org.Create(new Entity("sdkmessageprocessingstep") { ["statecode"] = new OptionSetValue(1) });
            t.Component("Validate account", PluginStep, sourceId: stepId.ToString());
            var definitionId = t.Org.Create(new Entity("environmentvariabledefinition") { ["defaultvalue"] = "10" });
            t.Component("Retry count", EnvironmentVariable, sourceId: definitionId.ToString());

            var outputs = t.Run(new SolutionHealthPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());

            Assert.True((bool)outputs["Success"]);
            var health = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)outputs["HealthJson"]);
            // The score of 50 is pinned as the plug-in computes it from the checks that pass.
            Assert.Equal(50, health["score"]);
            // JavaScriptSerializer gives JSON arrays as ArrayList when it deserializes into object
            // values, hence the casts.
            var issues = ((ArrayList)health["issues"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "FlowFailures", "DisabledPluginSteps" }, issues.Select(i => i["category"]));
            // The issue's componentIds hold the step's source id as a string, not the catalogue
            // row's id.
            Assert.Equal(new object[] { stepId.ToString() }, ((ArrayList)issues[1]["componentIds"]).ToArray());
        }

        [Fact]
        public void Toggle_sets_the_state_pair_of_a_flow_and_of_a_plugin_step()
        {
            var t = new TestOrganization();
            // Both rows start at state 1, status 2. The flow is then disabled and the step
            // enabled, and both are expected to end at 0, 1.
            var flowId = t.Org.Create(new Entity("workflow") { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
            var stepId = t.Org.Create(new Entity("sdkmessageprocessingstep") { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });

            var flowOutputs = t.Run(new ToggleComponentPlugin(), "ComponentType", "CloudFlow", "ComponentId", flowId.ToString(), "Enable", false);
            var stepOutputs = t.Run(new ToggleComponentPlugin(), "ComponentType", "PluginStep", "ComponentId", stepId.ToString(), "Enable", true);

            Assert.True((bool)flowOutputs["Success"]);
            // The message embeds the component type and the GUID as given, followed by the verb
            // disabled.
            Assert.Equal($"CloudFlow {flowId} has been disabled.", flowOutputs["Message"]);
            Assert.Equal(new[] { 0, 1 }, State(t.Record("workflow", flowId)));
            Assert.True((bool)stepOutputs["Success"]);
            Assert.Equal(new[] { 0, 1 }, State(t.Record("sdkmessageprocessingstep", stepId)));
        }

        [Fact]
        public void Environment_variable_value_is_written_then_overwritten_then_reset_by_deleting_it()
        {
            var t = new TestOrganization();
            var definitionId = t.Org.Create(new Entity("environmentvariabledefinition") { ["schemaname"] = "contoso_RetryCount" });

            var created = t.Run(new UpdateEnvironmentVariablePlugin(), "DefinitionId", definitionId.ToString(), "NewValue", "3");
            var updated = t.Run(new UpdateEnvironmentVariablePlugin(), "DefinitionId", definitionId.ToString(), "NewValue", "5");
            // Only one value row may exist after two writes, so the second run must update the
            // first row. The row is taken here, before the reset deletes it.
            var value = Assert.Single(t.Org.Records("environmentvariablevalue"));
            var reset = t.Run(new ResetEnvironmentVariablePlugin(), "DefinitionId", definitionId.ToString());
            // A second reset finds no value row and must report that with a message rather than
            // fail.
            var again = t.Run(new ResetEnvironmentVariablePlugin(), "DefinitionId", definitionId.ToString());

            Assert.True((bool)created["Success"] && (bool)updated["Success"]);
            Assert.Equal("5", value["value"]);
            // The value row links to its definition through environmentvariabledefinitionid.
            Assert.Equal(definitionId, value.GetAttributeValue<EntityReference>("environmentvariabledefinitionid").Id);
            Assert.Equal("Environment variable reset to default value.", reset["Message"]);
            Assert.Empty(t.Org.Records("environmentvariablevalue"));
            Assert.Equal("Environment variable is already at its default value.", again["Message"]);
        }

        [Fact]
        public void An_inactive_licence_stops_every_action_before_it_reads_or_writes()
        {
            // With an Expired licence status, no action may read or write. The assertions below
            // also pin which actions throw and which return outputs.
            var t = new TestOrganization(status: TestOrganization.Expired);
            var id = t.Component("Validate account", PluginStep, "account", "Create");

            // Export and AI summary throw with the shared licence message. Toggle, flow history,
            // health and environment-variable update return outputs instead.
            var export = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new ExportComponentsPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString()));
            var summary = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new GenerateAISummaryPlugin(), "ComponentId", id.ToString()));
            var toggle = t.Run(new ToggleComponentPlugin(), "ComponentType", "CloudFlow", "ComponentId", id.ToString(), "Enable", true);
            var history = t.Run(new FlowRunHistoryPlugin(), "WorkflowId", id.ToString());
            var health = t.Run(new SolutionHealthPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());
            var update = t.Run(new UpdateEnvironmentVariablePlugin(), "DefinitionId", id.ToString(), "NewValue", "1");

            Assert.Equal("License is not active. Please activate your Cartographer license.", export.Message);
            Assert.Equal(export.Message, summary.Message);
            Assert.Equal("A valid Cartographer license is required to toggle components.", toggle["Message"]);
            Assert.False((bool)history["Success"]);
            // The failed history still returns an empty JSON array, and health returns an empty
            // JSON object, so callers can parse them.
            Assert.Equal("[]", history["ResultJson"]);
            Assert.Equal("{}", health["HealthJson"]);
            Assert.Equal("A valid Cartographer license is required to update environment variables.", update["Message"]);
            // No value row and no summary may be written when the licence check stops the run.
            Assert.Empty(t.Org.Records("environmentvariablevalue"));
            Assert.False(t.Record("vb_component", id).Contains("vb_ai_summary"));
        }

        [Fact]
        public void The_free_tier_gates_the_diagram_and_the_user_guide_and_logs_the_gate()
        {
            var t = new TestOrganization(tier: TestOrganization.Free);
            var app = t.Component("Sales Hub", ModelDrivenApp);

            var diagram = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new GenerateEntityDiagramPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "EntityLogicalName", "account"));
            var guide = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new GenerateUserGuidePlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "AppModuleId", app.ToString()));

            Assert.StartsWith("Automation Map is available on Professional and Enterprise plans.", diagram.Message);
            Assert.StartsWith("User Guide generation is available on Professional and Enterprise plans.", guide.Message);
            // The gate events must keep this order, and their details must match exactly,
            // including the space after each colon and comma.
            Assert.Equal(new[] { "{\"feature\": \"automation_map\", \"tier\": \"free\"}", "{\"feature\": \"user_guide\", \"tier\": \"free\"}" },
                t.Events().Where(e => (string)e["eventType"] == "feature_gate_hit").Select(e => e["details"]));
            Assert.Empty(t.Org.Records("vb_entitydiagram"));
            Assert.Empty(t.Org.Records("vb_userguide"));
        }

        [Fact]
        public void An_invalid_id_fails_softly_before_the_configuration_is_read()
        {
            // No configuration row exists here. So each action must check its id input first and
            // return Success false, instead of failing on a missing configuration.
            var t = new TestOrganization(withConfiguration: false);

            var export = t.Run(new ExportComponentsPlugin(), "CrawlConfigurationId", "not-a-guid");
            var summary = t.Run(new GenerateAISummaryPlugin(), "ComponentId", "");
            // A valid configuration id is paired with a blank table name, which must be refused as
            // well.
            var diagram = t.Run(new GenerateEntityDiagramPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "EntityLogicalName", " ");
            var guide = t.Run(new GenerateUserGuidePlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "AppModuleId", "x");
            var toggle = t.Run(new ToggleComponentPlugin(), "ComponentType", "CloudFlow", "ComponentId", "x");
            // The text 12 is not a GUID, so the reset must refuse it.
            var reset = t.Run(new ResetEnvironmentVariablePlugin(), "DefinitionId", "12");

            // None of these calls may throw. Each must return Success false.
            Assert.All(new[] { export, summary, diagram, guide, toggle, reset }, o => Assert.False((bool)o["Success"]));
            // The failed export and diagram still set their text outputs to empty strings.
            Assert.Equal("", export["FileBase64"]);
            Assert.Equal("", diagram["MermaidDefinition"]);
            Assert.Equal("ComponentId must be a valid GUID.", toggle["Message"]);
            Assert.Equal("DefinitionId must be a valid GUID.", reset["Message"]);
        }

        [Fact]
        public void An_ai_failure_reaches_the_caller_leaves_the_component_and_logs_an_ai_error()
        {
            var t = new TestOrganization(aiMode: TestOrganization.Byok);
            // Removing the key of the BYOK configuration makes the AI call fail before any request
            // is sent.
            t.Org.Update(new Entity("vb_configuration", t.ConfigurationId) { ["vb_openai_api_key"] = null });
            var id = t.Component("Validate account", PluginStep, "account", "Create");

            var error = Assert.Throws<InvalidPluginExecutionException>(() => t.Run(new GenerateAISummaryPlugin(), "ComponentId", id.ToString()));

            Assert.StartsWith("OpenAI API key is required for BYOK mode.", error.Message);
            Assert.False(t.Record("vb_component", id).Contains("vb_ai_summary"));
            // The text of the ai_error event's details equals the exception message exactly.
            Assert.Equal(error.Message, t.Events().Single(e => (string)e["eventType"] == "ai_error")["details"]);
        }

        [Fact]
        public void Removed_components_are_left_out_of_export_diagram_and_guide()
        {
            var t = new TestOrganization();
            var app = t.Component("Sales Hub", ModelDrivenApp);
            // A component with the Removed status still has a summary, so its absence below comes
            // from the status filter and not from empty data.
            t.Component("Old step", PluginStep, "account", "Create", status: Removed, summary: "Gone.");
            t.Component("Validate account", PluginStep, "account", "Create", summary: "Checks new accounts.");

            var export = t.Run(new ExportComponentsPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString());
            var diagram = t.Run(new GenerateEntityDiagramPlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "EntityLogicalName", "account");
            var guide = t.Run(new GenerateUserGuidePlugin(), "CrawlConfigurationId", t.CrawlConfigId.ToString(), "AppModuleId", app.ToString());

            // The decoded text keeps the BOM character, which does not affect Contains.
            string csv = Encoding.UTF8.GetString(Convert.FromBase64String((string)export["FileBase64"]));
            Assert.Contains("Validate account", csv);
            Assert.DoesNotContain("Old step", csv);
            Assert.DoesNotContain("Old step", (string)diagram["MermaidDefinition"]);
            Assert.DoesNotContain("Old step", (string)guide["GuideContent"]);
        }

        /// <summary>
        /// Adds one flowsession row that points to flowId through regardingobjectid. error may be
        /// null for a run without error details.
        /// </summary>
        private static void FlowSession(TestOrganization t, Guid flowId, int status, DateTime created, DateTime completed, string error)
        {
            t.Org.Create(new Entity("flowsession")
            {
                ["regardingobjectid"] = new EntityReference("workflow", flowId),
                ["statuscode"] = new OptionSetValue(status),
                ["createdon"] = created,
                ["completedon"] = completed,
                ["errordetails"] = error
            });
        }

        /// <summary>
        /// Returns statecode and then statuscode, so a pair can be compared with a two-item array.
        /// </summary>
        private static int[] State(Entity record)
        {
            return new[] { record.GetAttributeValue<OptionSetValue>("statecode").Value, record.GetAttributeValue<OptionSetValue>("statuscode").Value };
        }
    }
}
