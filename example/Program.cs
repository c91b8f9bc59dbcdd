/*
 * Seeds an in-memory organization with a configuration row, a crawl configuration, the sample
 * solution and two flow sessions, then runs each plug-in once through IPlugin.Execute and prints
 * its outputs. The crawl runs first, because later calls take their ids from the vb_component rows
 * it creates. Each Run builds a fresh host over the shared Org, so rows written by one plug-in are
 * seen by the next. Only the license activation is guarded, since it reports a refusal by throwing
 * InvalidPluginExecutionException.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using TELSANIA.Cartographer.Plugins.Actions;
using TELSANIA.Core.Plugins;
using TELSANIA.StandIns;

namespace TELSANIA.Example
{
    /// <summary>
    /// Plays Dataverse's part: builds one sample organization on the stand-in, then runs each
    /// plug-in once through Execute, as Dataverse would on a user's request, and prints its outputs.
    /// </summary>
    public static class Program
    {
        private static readonly StandInOrganization Org = new StandInOrganization();

        public static int Main()
        {
            var web = StandInWebServer.Shared;
            // The configured endpoint is built from the shared web server's base URL, so plug-ins
            // that read it reach that local server.
            Org.Create(new Entity("vb_configuration")
            {
                ["vb_license_key"] = "SAMPLE-KEY", ["vb_org_id"] = Org.OrganizationId.ToString(),
                ["vb_license_status"] = new OptionSetValue(10001001), ["vb_license_tier"] = new OptionSetValue(10001001),
                ["vb_ai_mode"] = new OptionSetValue(10001001), ["vb_openai_endpoint"] = web.BaseUrl + "v1",
                ["vb_openai_api_key"] = "sample-api-key", ["vb_openai_model"] = "sample-model"
            });
            // The new id is passed on as a string because the plug-ins read CrawlConfigurationId
            // as a string and parse it themselves.
            string crawlConfigId = Org.Create(new Entity("vb_crawlconfiguration")
            {
                ["vb_solution_unique_name"] = "contoso_projects", ["vb_solution_display_name"] = "Contoso Projects"
            }).ToString();
            // The name must match vb_solution_unique_name above, because the crawl resolves its
            // solution from that column.
            SampleSolution.Create(Org, "contoso_projects");
            // Single throws unless exactly one workflow has this name, and SampleSolution creates
            // exactly one.
            Guid flowId = Org.Records("workflow").Single(w => (string)w["name"] == "Notify owner of new project").Id;
            // Two sessions on the same flow: status 4 started five hours ago and ran 42 s, and
            // status 5 started an hour ago, ran 3.5 s and carries an error text.
            FlowSession(flowId, 4, DateTime.UtcNow.AddHours(-5), 42, null);
            FlowSession(flowId, 5, DateTime.UtcNow.AddHours(-1), 3.5, "The mailbox was not found.");

            // Must come first: Component() reads the rows this crawl creates, and First throws if
            // none has the requested type.
            Run(new RunCrawlPlugin(), "CrawlConfigurationId", crawlConfigId);
            Run(new GenerateAISummaryPlugin(), "ComponentId", Component(10001001).Id.ToString());
            Run(new GenerateEntityDiagramPlugin(), "CrawlConfigurationId", crawlConfigId, "EntityLogicalName", "contoso_project");
            Run(new GenerateUserGuidePlugin(), "CrawlConfigurationId", crawlConfigId, "AppModuleId", Component(10001020).Id.ToString());
            var export = Run(new ExportComponentsPlugin(), "CrawlConfigurationId", crawlConfigId, "Format", "csv");
            // FileBase64 holds the export's bytes; they are decoded as UTF-8, and a leading
            // byte-order mark U+FEFF is trimmed before printing.
            Console.WriteLine("Decoded CSV:\n" + Encoding.UTF8.GetString(Convert.FromBase64String((string)export["FileBase64"])).TrimStart('\uFEFF'));
            Run(new SolutionHealthPlugin(), "CrawlConfigurationId", crawlConfigId);
            // vb_source_id from the catalogue row, not the row's own Id, is what the flow plug-ins
            // receive as WorkflowId and ComponentId.
            string flowSourceId = (string)Component(10001002)["vb_source_id"];
            Run(new FlowRunHistoryPlugin(), "WorkflowId", flowSourceId);
            Run(new ToggleComponentPlugin(), "ComponentType", "CloudFlow", "ComponentId", flowSourceId, "Enable", false);
            string definitionId = (string)Component(10001026)["vb_source_id"];
            // Update and Reset act on the same definition in this order, so the reset follows the
            // change to 14.
            Run(new UpdateEnvironmentVariablePlugin(), "DefinitionId", definitionId, "NewValue", "14");
            Run(new ResetEnvironmentVariablePlugin(), "DefinitionId", definitionId);
            try
            {
                Run(new LicenseActivationPlugin(), "LicenseKey", "CARTO-TRIAL-0001", "ContactName", "Ana Silva",
                    "CompanyName", "Contoso", "ContactEmail", "ana@contoso.example");
            }
            catch (InvalidPluginExecutionException refused)
            {
                Console.WriteLine("Refused: " + refused.Message);
            }
            return 0;
        }

        /// <summary>Runs the plug-in through Execute with inputs given as name, value pairs, and prints its outputs.</summary>
        private static ParameterCollection Run(IPlugin plugin, params object[] inputs)
        {
            Console.WriteLine();
            Console.WriteLine("== " + plugin.GetType().Name + " ==");
            var host = new StandInPluginHost(Org, inputs);
            plugin.Execute(host);
            // FileBase64 is skipped here; Main decodes and prints it itself.
            foreach (var output in host.Outputs.Where(o => o.Key != "FileBase64"))
                Console.WriteLine(output.Key + ": " + output.Value);
            return host.Outputs;
        }

        /// <summary>The catalogue row a user would pick on a form: the first of the given type.</summary>
        private static Entity Component(int componentType)
        {
            // First throws when no component has the given type, so this works only after the
            // crawl has run.
            return Org.Records("vb_component").First(c => c.GetAttributeValue<OptionSetValue>("vb_component_type").Value == componentType);
        }

        private static void FlowSession(Guid flowId, int status, DateTime createdOn, double seconds, string error)
        {
            // completedon is createdon plus the given seconds, and a null error stores a null
            // errordetails.
            Org.Create(new Entity("flowsession")
            {
                ["regardingobjectid"] = new EntityReference("workflow", flowId), ["statuscode"] = new OptionSetValue(status),
                ["createdon"] = createdOn, ["completedon"] = createdOn.AddSeconds(seconds), ["errordetails"] = error
            });
        }
    }
}
