/*
 * Builds one sample solution in the organization. Create makes the solution row and then each
 * component through Add or AddMetadata, which store the item and link it through a
 * solutioncomponent row carrying the solution, a component type number and the object id. The
 * table, column, relationship and global choice go to the metadata store and are found by
 * MetadataId; everything else is an ordinary record. Rows that a component points at, such as the
 * step's message, filter and plug-in type, are created first so the references resolve, and most
 * records carry the fixed ModifiedOn.
 */
using System;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using TELSANIA.StandIns;

namespace TELSANIA.Example
{
    /// <summary>
    /// A sample solution on the stand-in organization: one component of each kind that the crawl
    /// handlers read, with the records they look up (the step's message, filter and type, say).
    /// </summary>
    public static class SampleSolution
    {
        /// <summary>
        /// A fixed UTC time, so the stamped modifiedon values do not depend on when the sample
        /// runs.
        /// </summary>
        public static readonly DateTime ModifiedOn = new DateTime(2026, 11, 2, 9, 30, 0, DateTimeKind.Utc);

        public static Guid Create(StandInOrganization org, string uniqueName)
        {
            // The solution row comes first because every List call below needs its id.
            Guid solutionId = org.Create(new Entity("solution") { ["uniquename"] = uniqueName });

            // PrimaryIdAttribute has no public setter in the SDK, so SetPlatformValue sets it by
            // reflection on the named property.
            AddMetadata(org, solutionId, 1, StandInOrganization.SetPlatformValue(new EntityMetadata
            {
                MetadataId = Guid.NewGuid(), SchemaName = "contoso_Project", LogicalName = "contoso_project",
                DisplayName = Label("Project"), OwnershipType = OwnershipTypes.UserOwned
            }, "PrimaryIdAttribute", "contoso_projectid"));
            // EntityLogicalName ties the column to contoso_project and is also set by reflection;
            // MaxLength 20 and ApplicationRequired are the column's sample settings.
            AddMetadata(org, solutionId, 2, StandInOrganization.SetPlatformValue(new StringAttributeMetadata
            {
                MetadataId = Guid.NewGuid(), SchemaName = "contoso_Code", LogicalName = "contoso_code",
                DisplayName = Label("Code"), MaxLength = 20,
                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.ApplicationRequired)
            }, "EntityLogicalName", "contoso_project"));
            // Only the relationship metadata is created; no account table or contoso_accountid
            // column exists among these items.
            AddMetadata(org, solutionId, 10, new OneToManyRelationshipMetadata
            {
                MetadataId = Guid.NewGuid(), SchemaName = "contoso_account_project",
                ReferencedEntity = "account", ReferencedAttribute = "accountid",
                ReferencingEntity = "contoso_project", ReferencingAttribute = "contoso_accountid"
            });
            var priority = new OptionSetMetadata
            {
                MetadataId = Guid.NewGuid(), Name = "contoso_priority", DisplayName = Label("Priority"),
                IsGlobal = true, OptionSetType = OptionSetType.Picklist
            };
            // A global picklist with two options, High with value 1 and Low with value 2, each
            // with a 1033 label.
            priority.Options.Add(new OptionMetadata(Label("High"), 1));
            priority.Options.Add(new OptionMetadata(Label("Low"), 2));
            AddMetadata(org, solutionId, 9, priority);

            // Plain rows made before the step so its three EntityReferences point at existing ids;
            // none of them is listed in the solution.
            Guid message = org.Create(new Entity("sdkmessage") { ["name"] = "Update" });
            Guid filter = org.Create(new Entity("sdkmessagefilter") { ["primaryobjecttypecode"] = "account" });
            Guid type = org.Create(new Entity("plugintype")
            {
                ["name"] = "AccountValidation", ["typename"] = "Contoso.Plugins.AccountValidation", ["assemblyname"] = "Contoso.Plugins"
            });
            // filteringattributes is a comma-separated column list, and the step refers to the
            // message, filter and plug-in type by the ids created just above.
            Add(org, solutionId, 92, new Entity("sdkmessageprocessingstep")
            {
                ["name"] = "Contoso.Plugins.AccountValidation: Update of account",
                ["stage"] = new OptionSetValue(20), ["mode"] = new OptionSetValue(0), ["rank"] = 1,
                ["filteringattributes"] = "name,creditlimit", ["modifiedon"] = ModifiedOn,
                ["sdkmessageid"] = new EntityReference("sdkmessage", message),
                ["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", filter),
                ["eventhandler"] = new EntityReference("plugintype", type),
                ["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(1)
            });

            // Category 5 with a clientdata JSON definition whose trigger and whose one action
            // inside a Scope each name a connector apiId; xaml is null. Program finds this flow by
            // its name.
            Add(org, solutionId, 29, Workflow("Notify owner of new project", 5, "contoso_project",
                "{\"properties\":{\"definition\":{\"triggers\":{\"When_a_row_is_added\":{\"type\":\"OpenApiConnectionWebhook\"," +
                "\"inputs\":{\"host\":{\"apiId\":\"/providers/Microsoft.PowerApps/apis/shared_commondataserviceforapps\"}}}}," +
                "\"actions\":{\"Scope\":{\"type\":\"Scope\",\"actions\":{\"Send_an_email\":{\"type\":\"OpenApiConnection\"," +
                "\"inputs\":{\"host\":{\"apiId\":\"/providers/Microsoft.PowerApps/apis/shared_office365\"}}}}}}}}}", null));
            // Category 0, which keeps its definition in xaml and has no clientdata, so the two
            // workflows use different columns.
            Add(org, solutionId, 29, Workflow("Close stale projects", 0, "contoso_project", null, "<Activity x:Class=\"CloseStale\" />"));

            // content is stored as Base64 of the UTF-8 script text.
            Add(org, solutionId, 61, new Entity("webresource")
            {
                ["name"] = "contoso_/scripts/project.js", ["displayname"] = "Project form script",
                ["webresourcetype"] = new OptionSetValue(3), ["modifiedon"] = ModifiedOn,
                ["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("function onLoad(context) { return context; }"))
            });
            // The systemform key column is formid, not the systemformid that Create fills, so Add
            // is told to copy the new id into formid.
            Add(org, solutionId, 60, new Entity("systemform")
            {
                ["name"] = "Information", ["objecttypecode"] = "contoso_project", ["type"] = new OptionSetValue(2),
                ["formxml"] = "<form><tabs /></form>", ["modifiedon"] = ModifiedOn
            }, "formid");
            // savedquery and savedqueryvisualization keys follow the table name plus id, so Add
            // needs no key column here.
            Add(org, solutionId, 26, new Entity("savedquery")
            {
                ["name"] = "Active Projects", ["returnedtypecode"] = "contoso_project", ["modifiedon"] = ModifiedOn,
                ["fetchxml"] = "<fetch><entity name=\"contoso_project\" /></fetch>", ["layoutxml"] = "<grid />"
            });
            Add(org, solutionId, 59, new Entity("savedqueryvisualization")
            {
                ["name"] = "Projects by Owner", ["primaryentitytypecode"] = "contoso_project", ["modifiedon"] = ModifiedOn,
                ["datadescription"] = "<datadefinition />", ["presentationdescription"] = "<Chart />"
            });

            Add(org, solutionId, 80, new Entity("appmodule")
            {
                ["name"] = "Project Hub", ["uniquename"] = "contoso_ProjectHub", ["description"] = "Tracks projects.", ["modifiedon"] = ModifiedOn
            });
            // canvasapptype is stored as a plain int, not an OptionSetValue.
            Add(org, solutionId, 300, new Entity("canvasapp")
            {
                ["name"] = "contoso_timesheets", ["displayname"] = "Timesheets", ["canvasapptype"] = 0, ["modifiedon"] = ModifiedOn
            });
            // sitemapnameunique equals the app module's uniquename, contoso_ProjectHub.
            Add(org, solutionId, 62, new Entity("sitemap")
            {
                ["sitemapname"] = "Project Hub navigation", ["sitemapnameunique"] = "contoso_ProjectHub", ["sitemapxml"] = "<SiteMap />", ["modifiedon"] = ModifiedOn
            });

            // The business unit reference carries a Name as well as the organization's
            // BusinessUnitId.
            Add(org, solutionId, 20, new Entity("role")
            {
                ["name"] = "Project Manager", ["ismanaged"] = false, ["modifiedon"] = ModifiedOn,
                ["businessunitid"] = new EntityReference("businessunit", org.BusinessUnitId) { Name = "Contoso" }
            });
            // connectorid is the same apiId path that the first workflow's Send_an_email action
            // names.
            Add(org, solutionId, 10067, new Entity("connectionreference")
            {
                ["connectionreferencelogicalname"] = "contoso_office365", ["connectionreferencedisplayname"] = "Office 365 Outlook",
                ["connectorid"] = "/providers/Microsoft.PowerApps/apis/shared_office365", ["modifiedon"] = ModifiedOn
            });
            // The default value is 7, and Program later sets 14 and then resets it.
            Add(org, solutionId, 380, new Entity("environmentvariabledefinition")
            {
                ["schemaname"] = "contoso_ReminderDays", ["displayname"] = "Reminder days",
                ["type"] = new OptionSetValue(100000001), ["defaultvalue"] = "7", ["modifiedon"] = ModifiedOn
            });
            Add(org, solutionId, 371, new Entity("connector")
            {
                ["name"] = "contoso_billing", ["displayname"] = "Contoso Billing", ["description"] = "Invoices API", ["modifiedon"] = ModifiedOn
            });
            // Program ignores this id and finds its flow by name instead.
            return solutionId;
        }

        /// <summary>Creates the record and lists it in the solution; a table whose key is not "tableid" names it.</summary>
        public static Guid Add(StandInOrganization org, Guid solutionId, int componentType, Entity record, string keyColumn = null)
        {
            // Create fills the id under table name plus "id"; for a table whose key is named
            // otherwise, the Update copies the same id into keyColumn so lookups by that column
            // find the row.
            Guid id = org.Create(record);
            if (keyColumn != null)
                org.Update(new Entity(record.LogicalName, id) { [keyColumn] = id });
            // Listed after creation because the solutioncomponent row holds the new id.
            List(org, solutionId, componentType, id);
            return id;
        }

        /// <summary>
        /// MetadataId must be set beforehand, because .Value throws on a null Guid?; every caller
        /// here sets it with Guid.NewGuid().
        /// </summary>
        public static Guid AddMetadata(StandInOrganization org, Guid solutionId, int componentType, MetadataBase item)
        {
            org.AddMetadata(item);
            List(org, solutionId, componentType, item.MetadataId.Value);
            return item.MetadataId.Value;
        }

        public static Entity Workflow(string name, int category, string primaryEntity, string clientData, string xaml)
        {
            // Every workflow gets type 1, statecode 1 and statuscode 2; callers choose only the
            // name, category, primary table and one of clientdata or xaml.
            return new Entity("workflow")
            {
                ["name"] = name, ["category"] = new OptionSetValue(category), ["type"] = new OptionSetValue(1),
                ["primaryentity"] = primaryEntity, ["clientdata"] = clientData, ["xaml"] = xaml, ["modifiedon"] = ModifiedOn,
                ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2)
            };
        }

        private static void List(StandInOrganization org, Guid solutionId, int componentType, Guid objectId)
        {
            // objectid is a plain Guid rather than an EntityReference, because it can point at a
            // record or at a metadata item.
            org.Create(new Entity("solutioncomponent")
            {
                ["solutionid"] = new EntityReference("solution", solutionId),
                ["componenttype"] = new OptionSetValue(componentType),
                ["objectid"] = objectId
            });
        }

        private static Label Label(string text)
        {
            // The same text under LCID 1033 serves as the user label and as the only localized
            // label.
            return new Label(new LocalizedLabel(text, 1033), new[] { new LocalizedLabel(text, 1033) });
        }
    }
}
