/*
 * Holds the fixed names and numbers the plugins use with Dataverse: table logical names, column
 * logical names grouped by table, integer choice values grouped by choice column, solution
 * component type codes, tier limits and a few shared settings. Nothing here runs or keeps state,
 * and every member is a compile-time constant read through a nested static class, such as
 * Constants.Comp.Name. C# inlines const values into the calling assembly at build time, so a
 * changed value reaches callers only after they are rebuilt. The same integers repeat across
 * choice groups, so a raw number means something only together with the column it was read from.
 */
using System;

namespace TELSANIA.Cartographer.Plugins {
    /// <summary>
    /// The nested static classes serve only as naming groups. Some list one table's columns, some
    /// list one choice column's values, and the rest hold platform codes or plain limits.
    /// </summary>
    public static class Constants {
        // Dataverse table logical names (existing)
        public static class Tables {
            /// <summary>
            /// Every table logical name starts with the same vb_ text that Prefix holds, so
            /// changing the schema prefix means editing these strings as well as Prefix.
            /// </summary>
            public const string Configuration     = "vb_configuration";
            /// <summary>
            /// The same vb_crawlconfiguration string is also the column name in Comp, Diagram,
            /// Guide, Log and BPIssue, so it appears six times and all copies must change together.
            /// </summary>
            public const string CrawlConfiguration = "vb_crawlconfiguration";
            public const string Component         = "vb_component";
            public const string EntityDiagram     = "vb_entitydiagram";
            public const string UserGuide         = "vb_userguide";
            public const string CrawlLog          = "vb_crawllog";
            public const string BestPracticeIssue = "vb_bestpracticeissue";
        }

        // ── Component Types (vb_component_type) ─────────────────────────────
        public static class ComponentType {
            /// <summary>
            /// These are the values of the component type column. The sequence starts at 10001001,
            /// not the 10001000 used by most other choice groups, so PluginStep shares its integer
            /// with CrawlFrequency.Hourly and LastCrawlStatus.Running.
            /// </summary>
            public const int PluginStep              = 10001001;
            public const int CloudFlowAutomated      = 10001002;
            public const int CloudFlowScheduled      = 10001003;
            public const int CloudFlowInstant        = 10001004;
            public const int BusinessRule            = 10001005;
            public const int ClassicWorkflow         = 10001006;
            public const int CustomAction            = 10001007;
            public const int CustomApi               = 10001008;
            public const int JavaScriptWebResource   = 10001009;
            public const int HtmlWebResource         = 10001010;
            public const int CssWebResource          = 10001011;
            public const int EntityFormMain          = 10001012;
            public const int EntityFormQuickCreate   = 10001013;
            public const int EntityFormQuickView     = 10001014;
            public const int EntityViewSystem        = 10001015;
            public const int DashboardSystem         = 10001016;
            public const int Chart                   = 10001017;
            public const int CustomPage              = 10001018;
            public const int CanvasApp               = 10001019;
            public const int ModelDrivenApp          = 10001020;
            public const int SiteMap                 = 10001021;
            public const int SecurityRole            = 10001022;
            public const int BusinessProcessFlow     = 10001023;
            public const int DesktopFlow             = 10001024;
            public const int ConnectionReference     = 10001025;
            public const int EnvironmentVariable     = 10001026;
            public const int CustomConnector         = 10001027;
            public const int TableEntity             = 10001028;
            public const int ColumnField             = 10001029;
            public const int Relationship            = 10001030;
            public const int OptionSetGlobal         = 10001031;
            public const int RibbonCommandBar        = 10001032;
            /// <summary>
            /// Other closes the sequence at 10001033. The stored integer, not the position in this
            /// list, identifies a type, so a new entry needs the same value in the choice column.
            /// </summary>
            public const int Other                   = 10001033;
        }

        // ── Crawl Config (vb_crawlconfiguration) ───────────────────────────
        public static class CrawlConfig {
            /// <summary>
            /// These are column names on the crawl configuration table, used in the same way as the
            /// Tables names.
            /// </summary>
            public const string SolutionUniqueName = "vb_solution_unique_name";
            public const string SolutionDisplayName = "vb_solution_display_name";
            public const string CrawlFrequency     = "vb_crawl_frequency";
            public const string IsActive            = "vb_is_active";
            /// <summary>
            /// The started and completed timestamps are separate columns, so a crawl in progress
            /// can have a newer start than completion.
            /// </summary>
            public const string LastCrawlStartedOn  = "vb_last_crawl_started_on";
            public const string LastCrawlCompletedOn = "vb_last_crawl_completed_on";
            /// <summary>
            /// This column holds values from the LastCrawlStatus group below, not from
            /// CrawlLogStatus, even though both describe a crawl's outcome.
            /// </summary>
            public const string LastCrawlStatus     = "vb_last_crawl_status";
            public const string ComponentCount      = "vb_component_count";
        }

        // ── Crawl Frequency choices ────────────────────────────────────────
        public static class CrawlFrequency {
            /// <summary>
            /// The frequencies run upward from 10001000 in steps of one. ManualOnly takes the
            /// lowest value.
            /// </summary>
            public const int ManualOnly  = 10001000;
            public const int Hourly      = 10001001;
            public const int Every6Hours = 10001002;
            public const int Daily       = 10001003;
            public const int Weekly      = 10001004;
        }

        // ── Last Crawl Status choices ──────────────────────────────────────
        public static class LastCrawlStatus {
            /// <summary>
            /// These values are numbered differently from CrawlLogStatus. Running is 10001001 here
            /// but 10001000 there, and Completed is 10001002 here but 10001001 there, so the two
            /// must never be copied across directly.
            /// </summary>
            public const int NotRun    = 10001000;
            public const int Running   = 10001001;
            public const int Completed = 10001002;
            public const int Failed    = 10001003;
        }

        // ── Component (vb_component) ───────────────────────────────────────
        public static class Comp {
            /// <summary>
            /// Comp.Name and BPIssue.Name are both vb_name, because each table declares its own
            /// primary name column under the same logical name.
            /// </summary>
            public const string Name                  = "vb_name";
            public const string UniqueName            = "vb_unique_name";
            /// <summary>
            /// Inside Comp, the name ComponentType refers to this string field. Code written in
            /// this class must therefore qualify Constants.ComponentType to reach the group of
            /// choice values.
            /// </summary>
            public const string ComponentType         = "vb_component_type";
            public const string SourceId              = "vb_source_id";
            public const string CrawlConfiguration    = "vb_crawlconfiguration";
            public const string EntityLogicalName     = "vb_entity_logical_name";
            public const string TriggerEvent          = "vb_trigger_event";
            public const string TriggerAttributes     = "vb_trigger_attributes";
            /// <summary>
            /// This column takes values from the ExecutionStage group. As with ComponentType, the
            /// field hides the group's simple name inside Comp.
            /// </summary>
            public const string ExecutionStage        = "vb_execution_stage";
            public const string ConnectorsUsed        = "vb_connectors_used";
            /// <summary>
            /// RawMetadata and AiSummary are separate columns, so the stored source data and the
            /// generated text can be refreshed independently.
            /// </summary>
            public const string RawMetadata           = "vb_raw_metadata";
            public const string AiSummary             = "vb_ai_summary";
            public const string AiSummaryGeneratedOn  = "vb_ai_summary_generated_on";
            public const string SourceModifiedOn      = "vb_source_modified_on";
            public const string CrawledOn             = "vb_crawled_on";
            /// <summary>
            /// This column takes CompCrawlStatus values. It is distinct from
            /// CrawlConfig.LastCrawlStatus, which tracks the whole crawl rather than one component.
            /// </summary>
            public const string CrawlStatus           = "vb_crawl_status";
            public const string IsManaged             = "vb_is_managed";
            public const string SolutionName          = "vb_solution_name";
            public const string ErrorDetails          = "vb_error_details";
        }

        // ── Execution Stage choices (vb_execution_stage) ───────────────────
        public static class ExecutionStage {
            /// <summary>
            /// NA is its own stored value, 10001004, so it is distinct from an empty stage column.
            /// </summary>
            public const int PreValidation = 10001000;
            public const int PreOperation  = 10001001;
            public const int PostOperation = 10001002;
            public const int Async         = 10001003;
            public const int NA            = 10001004;
        }

        // ── Crawl Status choices (vb_crawl_status) ─────────────────────────
        public static class CompCrawlStatus {
            /// <summary>
            /// Removed, 10001004, is a status value rather than a deleted row, so components marked
            /// this way still exist in the table.
            /// </summary>
            public const int Pending      = 10001000;
            public const int Crawled      = 10001001;
            public const int AiSummarized = 10001002;
            public const int Error        = 10001003;
            public const int Removed      = 10001004;
        }

        // ── Entity Diagram ─────────────────────────────────────────────────
        public static class Diagram {
            /// <summary>
            /// These are the diagram table's columns. The entity logical name together with the
            /// crawl configuration column identifies which table a diagram describes.
            /// </summary>
            public const string CrawlConfiguration     = "vb_crawlconfiguration";
            public const string EntityLogicalName       = "vb_entity_logical_name";
            /// <summary>
            /// This column holds diagram definition text, with GeneratedOn recording when that text
            /// was produced.
            /// </summary>
            public const string MermaidDefinition       = "vb_mermaid_definition";
            public const string GeneratedOn             = "vb_generated_on";
        }

        // ── User Guide ─────────────────────────────────────────────────────
        public static class Guide {
            /// <summary>
            /// AppModuleId and AppName are separate columns for the app a guide belongs to, and
            /// GenerationStatus takes values from the GenerationStatus group.
            /// </summary>
            public const string CrawlConfiguration = "vb_crawlconfiguration";
            public const string AppModuleId        = "vb_app_module_id";
            public const string AppName            = "vb_app_name";
            public const string GuideContent       = "vb_guide_content";
            public const string GuideGeneratedOn   = "vb_guide_generated_on";
            public const string GenerationStatus   = "vb_generation_status";
        }

        // ── Generation Status choices ──────────────────────────────────────
        public static class GenerationStatus {
            /// <summary>
            /// The generation states follow the usual 10001000 start. Error shares its integer,
            /// 10001003, with CompCrawlStatus.Error and LastCrawlStatus.Failed.
            /// </summary>
            public const int Pending    = 10001000;
            public const int Generating = 10001001;
            public const int Complete   = 10001002;
            public const int Error      = 10001003;
        }

        // ── Crawl Log ──────────────────────────────────────────────────────
        public static class Log {
            /// <summary>
            /// Each crawl log row records one crawl's timing, its per-outcome component counts and
            /// its result.
            /// </summary>
            public const string CrawlConfiguration     = "vb_crawlconfiguration";
            public const string CrawlStartedOn         = "vb_crawl_started_on";
            public const string CrawlCompletedOn       = "vb_crawl_completed_on";
            /// <summary>
            /// The found, created, updated, skipped and removed counts are separate columns, so
            /// their sum is not enforced by anything here.
            /// </summary>
            public const string TotalComponentsFound   = "vb_total_components_found";
            public const string ComponentsCreated      = "vb_components_created";
            public const string ComponentsUpdated      = "vb_components_updated";
            public const string ComponentsSkipped      = "vb_components_skipped";
            public const string ComponentsRemoved      = "vb_components_removed";
            public const string AiSummariesGenerated   = "vb_ai_summaries_generated";
            /// <summary>
            /// Status takes CrawlLogStatus values, which differ numerically from LastCrawlStatus.
            /// </summary>
            public const string Status                  = "vb_status";
            public const string ErrorDetails           = "vb_error_details";
        }

        // ── Crawl Log Status choices ───────────────────────────────────────
        public static class CrawlLogStatus {
            /// <summary>
            /// In this group, Running is 10001000. A status read from CrawlConfig.LastCrawlStatus
            /// that equals 10001000 means NotRun instead, which is why the groups stay apart.
            /// </summary>
            public const int Running   = 10001000;
            public const int Completed = 10001001;
            public const int Failed    = 10001002;
        }

        // ── Dataverse solution component type codes ────────────────────────
        // https://learn.microsoft.com/dynamics365/customerengagement/on-premises/developer/entities/solutioncomponent
        public static class SolutionComponentType {
            /// <summary>
            /// These codes come from the platform, not from this solution's choice columns. They
            /// are not sequential and are not listed in numeric order (SavedQuery 26 follows
            /// SiteMap 62), so any matching must be done by value.
            /// </summary>
            public const int Entity              = 1;   // Table
            public const int Attribute           = 2;   // Column / Field
            public const int Relationship        = 3;   // Relationship
            public const int OptionSet           = 9;   // Option Set (Global)
            public const int Role                = 20;  // Security Role
            public const int Workflow            = 29;  // Cloud Flow / Classic Workflow / Process (BPF, Business Rule)
            public const int WebResource         = 61;  // Web Resource (JS, HTML, CSS, Image)
            public const int SiteMap             = 62;  // Site Map
            public const int SavedQuery          = 26;  // Saved View
            public const int SystemForm          = 60;  // Entity Form
            public const int PluginAssembly      = 91;  // Assembly
            /// <summary>
            /// PluginAssembly, 91, and SdkMessageProcessingStep, 92, are adjacent codes for
            /// different things, so the two are easy to mix up when filtering components.
            /// </summary>
            public const int SdkMessageProcessingStep = 92;  // Plugin Step
            public const int SavedQueryVisualization  = 59;  // Chart
            public const int AppModule           = 80;  // App Module (Model-Driven App)
            public const int CanvasApp           = 300; // Canvas App
            public const int Connector           = 371; // Custom Connector
            /// <summary>
            /// ConnectionReference, 10067, and CustomAPI, 10090, sit far above the other codes, so
            /// range checks on small numbers would miss them.
            /// </summary>
            public const int ConnectionReference = 10067; // Connection Reference
            public const int EnvironmentVariableDefinition = 380; // Environment Variable
            public const int CustomAPI           = 10090; // Custom API
        }

        // ── License Status choices ─────────────────────────────────────────
        public static class LicenseStatus {
            /// <summary>
            /// These are values for Config.LicenseStatus. NotActivated, the lowest at 10001000, is
            /// the first state in the list.
            /// </summary>
            public const int NotActivated = 10001000;
            public const int Active       = 10001001;
            public const int PaymentFailed = 10001002;
            public const int Suspended    = 10001003;
            public const int Expired      = 10001004;
            public const int Invalid      = 10001005;
        }

        // ── License Tier choices ───────────────────────────────────────────
        public static class LicenseTier {
            /// <summary>
            /// These are values for Config.LicenseTier, increasing from Free, 10001000, to
            /// Enterprise, 10001002.
            /// </summary>
            public const int Free         = 10001000;
            public const int Professional = 10001001;
            public const int Enterprise   = 10001002;
        }

        // ── AI Mode choices ────────────────────────────────────────────────
        public static class AiMode {
            /// <summary>
            /// These are values for Config.AiMode. Only two modes exist in this group.
            /// </summary>
            public const int HostedAi    = 10001000;
            public const int BringYourOwnKey = 10001001;
        }

        // ── Tier Limits ────────────────────────────────────────────────────
        public static class TierLimits {
            /// <summary>
            /// These are plain counts, not choice values. A Free tier allows 20 components and 0
            /// user guides, while Professional allows 200 and 1, and this group gives no figure for
            /// Enterprise.
            /// </summary>
            public const int FreeMaxComponents        = 20;
            public const int ProfessionalMaxComponents = 200;
            public const int FreeMaxUserGuides        = 0;
            public const int ProfessionalMaxUserGuides = 1;
        }

        // ── Plugin API Base URL ────────────────────────────────────────────
        public const string ApiBaseUrl = "https://plugin-api.example/api";

        // ── HMAC Secret for signing requests ───────────────────────────────
        public const string HmacSecret = "<HMAC_SECRET>";

        // ── Schema Prefix ──────────────────────────────────────────────────
        public const string Prefix = "vb_";

        // ── Best Practice Issue (vb_bestpracticeissue) ─────────────────────
        public static class BPIssue {
            /// <summary>
            /// These are the best practice issue table's columns. The component name, type name and
            /// id are stored on the issue row itself alongside the crawl configuration column.
            /// </summary>
            public const string Name               = "vb_name";
            public const string RuleId             = "vb_rule_id";
            public const string Severity           = "vb_severity";
            public const string Category           = "vb_category";
            public const string ComponentName      = "vb_component_name";
            public const string ComponentTypeName  = "vb_component_type_name";
            public const string ComponentId        = "vb_component_id";
            public const string EntityLogicalName  = "vb_entity_logical_name";
            public const string SolutionName       = "vb_solution_name";
            public const string Description        = "vb_description";
            public const string Recommendation     = "vb_recommendation";
            public const string Details            = "vb_details";
            public const string DetectedOn         = "vb_detected_on";
            /// <summary>
            /// IsResolved is a column on each issue, so resolving an issue changes this value
            /// instead of removing the row.
            /// </summary>
            public const string IsResolved         = "vb_is_resolved";
            public const string CrawlConfiguration = "vb_crawlconfiguration";
        }

        // ── BP Severity choices ────────────────────────────────────────────
        public static class BPSeverity {
            /// <summary>
            /// Severity values rise as severity falls: Critical is 10001000, Warning 10001001 and
            /// Info 10001002. An ascending sort on the raw value therefore puts Critical first.
            /// </summary>
            public const int Critical = 10001000;
            public const int Warning  = 10001001;
            public const int Info     = 10001002;
        }

        // ── BP Category choices ────────────────────────────────────────────
        public static class BPCategory {
            /// <summary>
            /// The categories run from 10001000 to 10001007 in steps of one, one value per
            /// category.
            /// </summary>
            public const int DeprecatedFeature = 10001000;
            public const int UnsupportedCode   = 10001001;
            public const int NamingConvention  = 10001002;
            public const int ErrorHandling     = 10001003;
            public const int Performance       = 10001004;
            public const int Security          = 10001005;
            public const int Maintainability   = 10001006;
            public const int Configuration     = 10001007;
        }

        // ── Configuration (vb_configuration) ──────────────────────────────
        public static class Config {
            /// <summary>
            /// These are the configuration table's columns, holding license state, AI mode and
            /// settings, usage counters and a features field.
            /// </summary>
            public const string LicenseKey         = "vb_license_key";
            /// <summary>
            /// LicenseStatus, LicenseTier and AiMode here are column names whose values come from
            /// the groups of the same names above.
            /// </summary>
            public const string LicenseStatus      = "vb_license_status";
            public const string LicenseTier        = "vb_license_tier";
            public const string LicenseValidatedOn = "vb_license_validated_on";
            public const string LicenseExpiresOn   = "vb_license_expires_on";
            public const string OrgId              = "vb_org_id";
            public const string AiMode             = "vb_ai_mode";
            public const string OpenAiApiKey       = "vb_openai_api_key";
            public const string OpenAiEndpoint     = "vb_openai_endpoint";
            public const string OpenAiModel        = "vb_openai_model";
            /// <summary>
            /// The calls-used and calls-limit counts are separate columns, so comparing usage
            /// against the limit means reading both.
            /// </summary>
            public const string HostedAiCallsUsed  = "vb_hosted_ai_calls_used";
            public const string HostedAiCallsLimit = "vb_hosted_ai_calls_limit";
            /// <summary>
            /// This column is named as holding JSON text. Nothing in this class defines its shape.
            /// </summary>
            public const string FeaturesJson       = "vb_features_json";
        }
    }
}
