/*
 * Posts a usage event to the hosted analytics endpoint, tagged with the license key and org id
 * from the configuration record. The event carries its type, the component and AI call counts,
 * optional details and a UTC timestamp. It returns without sending when no license key is set.
 * Every exception is swallowed, so a logging failure never reaches the calling plugin.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Cartographer.Plugins.Helpers
{
    public static class AnalyticsHelper
    {
        public static void LogEvent(
            IOrganizationService service,
            ITracingService trace,
            string eventType,
            int componentCount = 0,
            int aiCallCount = 0,
            string details = null)
        {
            try
            {
                // GetConfiguration throws when no record exists; the catch below turns that into a
                // trace line instead of an error.
                var config = ConfigurationHelper.GetConfiguration(service);
                string licenseKey = config?.GetAttributeValue<string>("vb_license_key");
                string orgId = config?.GetAttributeValue<string>("vb_org_id");

                if (string.IsNullOrEmpty(licenseKey))
                    return;

                string endpoint = "https://cartographer-api.example/api/analytics/event";
                var body = new
                {
                    licenseKey = licenseKey,
                    orgId = orgId ?? "",
                    eventType = eventType,
                    componentCount = componentCount,
                    aiCallCount = aiCallCount,
                    details = details,
                    timestamp = DateTimeOffset.UtcNow.ToString("o")
                };

                // A new serializer is created on each call. A null details value is serialized as
                // JSON null rather than omitted.
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(body);

                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    client.UploadString(endpoint, "POST", json);
                }
            }
            catch (Exception ex)
            {
                // Analytics must never break the plugin
                trace?.Trace("Analytics log failed (non-fatal): {0}", ex.Message);
            }
        }
    }
}
