/*
 * Binds a license key to the current Dataverse organization through a hosted license API and
 * records the outcome in the configuration row. GetOrgId supplies the org id, and
 * ActivateThenValidate posts the key and org id to the activate endpoint, retrying with validate
 * when the server answers KEY_ALREADY_BOUND. Its result carries the tier, expiry and AI mode that
 * WriteConfiguration takes as parameters. CallLicenseApi does the HTTP work and turns failures
 * into InvalidPluginExecutionException, except the already-bound code, which it raises as a
 * private exception that ActivateThenValidate catches. The Map methods turn the API's text values
 * into the choice numbers stored on the row, and FireAnalyticsEvent posts a separate event while
 * discarding any failure.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;

namespace TELSANIA.Core.Plugins.Helpers
{
    /// <summary>
    /// Helper for License Activation Plugin.
    /// Handles Cartographer License API communication and dataverse configuration updates.
    /// </summary>
    public static class LicenseActivationHelper
    {
        /// <summary>
        /// Returns the Dataverse Organization ID that serves as the license binding identifier.
        /// </summary>
        public static string GetOrgId(IOrganizationService service)
        {
            // WhoAmI returns the organization's Guid, and ToString gives its 36-character
            // hyphenated form.
            var whoAmIRequest = new WhoAmIRequest();
            var response = (WhoAmIResponse)service.Execute(whoAmIRequest);
            return response.OrganizationId.ToString();
        }

        /// <summary>
        /// Retrieves the currently stored license key from vb_configuration (may be null).
        /// </summary>
        public static string GetStoredLicenseKey(IOrganizationService service, ITracingService tracing)
        {
            try
            {
                // Any failure while reading the row is traced and turned into null. A null result
                // therefore means no row, no stored key or a read error, without distinguishing
                // them.
                var config = ConfigurationHelper.GetConfiguration(service);
                return config?.GetAttributeValue<string>("vb_license_key");
            }
            catch (Exception ex)
            {
                if (tracing != null)
                    tracing.Trace("Could not read the stored licence key: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Attempts to activate a license key up-front via POST /api/license/activate.
        /// The activate endpoint returns full tier/aiMode/expiry info in
        /// the same payload as a validate call, so we need only one round-trip.
        /// If the server reports the key is already bound we fall back
        /// to a plain validate call.
        /// </summary>
        public static LicenseActivationResult ActivateThenValidate(
            IOrganizationService service,
            ITracingService tracing,
            string licenseKey,
            string orgId)
        {
            if (tracing != null)
                tracing.Trace("LicenseActivationHelper: calling activate for org {0}.", orgId);

            LicenseApiResponse response;
            try
            {
                // Errors other than KEY_ALREADY_BOUND are not caught here, so they reach the
                // caller as InvalidPluginExecutionException from CallLicenseApi.
                response = CallLicenseApi("activate", licenseKey, orgId, tracing);
            }
            catch (LicenseApiException ex) when (ex.ErrorCode == "KEY_ALREADY_BOUND")
            {
                // Key was already activated. Fall back to validate so
                // tier / expiry / aiMode are filled in without failing the plugin.
                if (tracing != null)
                    tracing.Trace("Key already bound, falling back to validate.");
                // The fallback call is not guarded, so any exception it throws propagates as is.
                response = CallLicenseApi("validate", licenseKey, orgId, tracing);
            }

            // Normalizes the response so that no string in the result is null. A missing tier,
            // expiry or AI mode becomes an empty string, and a missing message is filled in from
            // Valid; for example, {"valid":true} alone yields the message "License is valid.".
            return new LicenseActivationResult
            {
                Valid = response.Valid,
                Tier = response.Tier ?? string.Empty,
                ExpiresOn = response.ExpiresOn ?? string.Empty,
                AiMode = response.AiMode ?? string.Empty,
                Message = response.Message ?? (response.Valid ? "License is valid." : "License validation failed.")
            };
        }

        /// <summary>
        /// Creates or updates the vb_configuration row with the result of a
        /// license activation/validation call.
        /// </summary>
        public static void WriteConfiguration(
            IOrganizationService service,
            ITracingService tracing,
            string licenseKey,
            string orgId,
            bool isValid,
            string tier,
            string expiresOn,
            string aiMode,
            string contactName = null,
            string companyName = null,
            string contactEmail = null)
        {
            // An invalid result writes nothing, so an existing row keeps its previous key, status
            // and tier.
            if (!isValid)
            {
                if (tracing != null)
                    tracing.Trace("Activation/validation failed; leaving configuration untouched.");
                return;
            }

            var existing = ConfigurationHelper.GetConfiguration(service);

            // Tier and expiry are derived once for both branches. For example, "Professional" maps
            // to 10001001, while a blank or unknown tier maps to 10001000.
            int tierValue = MapTierToChoiceValue(tier);
            DateTime? expires = null;
            // TryParse uses the current culture. An empty or unparseable expiry, such as the empty
            // string ActivateThenValidate substitutes for a missing one, leaves expires null, and
            // the column is then not written, so an update keeps the stored expiry.
            if (DateTime.TryParse(expiresOn, out var parsedDate))
                expires = parsedDate;

            if (existing == null)
            {
                // Only the create path sets vb_name and vb_ai_mode. Status is always written as
                // 10001001 here because invalid results have already returned.
                var config = new Entity("vb_configuration");
                config["vb_name"] = "GarviTo Configuration";
                config["vb_license_key"] = licenseKey;
                config["vb_org_id"] = orgId;
                config["vb_license_validated_on"] = DateTime.UtcNow;
                config["vb_license_status"] = new OptionSetValue(10001001); // Active
                config["vb_license_tier"] = new OptionSetValue(tierValue);
                config["vb_ai_mode"] = new OptionSetValue(MapAiModeToChoiceValue(aiMode));
                if (expires.HasValue)
                    config["vb_license_expires_on"] = expires.Value;
                // Registration details (optional).
                if (!string.IsNullOrWhiteSpace(contactName))
                    config["vb_contact_name"] = contactName;
                if (!string.IsNullOrWhiteSpace(companyName))
                    config["vb_company_name"] = companyName;
                if (!string.IsNullOrWhiteSpace(contactEmail))
                    config["vb_contact_email"] = contactEmail;

                service.Create(config);
                if (tracing != null)
                    tracing.Trace("Configuration record created.");
            }
            else
            {
                // An Entity holding only the existing row's Id carries just the attributes set
                // below. Update therefore changes only those columns and leaves the rest as
                // stored, including vb_name and vb_ai_mode; the aiMode argument is not written on
                // this path.
                var config = new Entity("vb_configuration", existing.Id);
                config["vb_license_key"] = licenseKey;
                config["vb_org_id"] = orgId;
                config["vb_license_validated_on"] = DateTime.UtcNow;
                config["vb_license_status"] = new OptionSetValue(10001001); // Active
                config["vb_license_tier"] = new OptionSetValue(tierValue);
                if (expires.HasValue)
                    config["vb_license_expires_on"] = expires.Value;
                // Registration details (optional).
                if (!string.IsNullOrWhiteSpace(contactName))
                    config["vb_contact_name"] = contactName;
                if (!string.IsNullOrWhiteSpace(companyName))
                    config["vb_company_name"] = companyName;
                if (!string.IsNullOrWhiteSpace(contactEmail))
                    config["vb_contact_email"] = contactEmail;

                service.Update(config);
                if (tracing != null)
                    tracing.Trace("Configuration record updated.");
            }
        }

        /// <summary>
        /// Fires a fire-and-forget analytics event to the hosted backend.
        /// Swallows every exception — must never block or surface a user error.
        /// </summary>
        public static void FireAnalyticsEvent(string eventType, string licenseKey, string orgId, object details)
        {
            try
            {
                // details is serialized on its own and placed in the payload as a string, so the
                // outer JSON carries it as nested JSON text rather than as an object.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var url = "https://licensing.example/api/analytics/event";
                // The "o" format produces a round-trip ISO 8601 timestamp with a +00:00 offset.
                var payload = new { licenseKey = licenseKey, orgId = orgId, eventType = eventType, details = serializer.Serialize(details), clientTimestamp = DateTimeOffset.UtcNow.ToString("o") };
                var json = serializer.Serialize((object)payload);
                using (var wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    // The upload is synchronous, so the caller waits until it finishes or fails.
                    // The catch below discards any exception, including an HTTP error status.
                    wc.UploadString(url, "POST", json);
                }
            }
            catch (Exception)
            {
                // Fire-and-forget: never surface analytics failures.
            }
        }

        public static int MapTierToChoiceValue(string tier)
        {
            // Matching trims and lower-cases first, so " Enterprise " gives 10001002. Null, blank,
            // "free" and any unrecognized tier all give 10001000.
            if (string.IsNullOrWhiteSpace(tier))
                return 10001000; // Free (default)

            switch (tier.Trim().ToLowerInvariant())
            {
                case "enterprise":
                    return 10001002;
                case "professional":
                    return 10001001;
                case "free":
                default:
                    return 10001000;
            }
        }

        public static int MapAiModeToChoiceValue(string aiMode)
        {
            // Uses the same scheme as the tier mapping: "BYOK" gives 10001001 and "aibuilder"
            // gives 10001002. "hosted", "none", blank and unknown text all give 10001003.
            if (string.IsNullOrWhiteSpace(aiMode))
                return 10001003; // None (default)

            switch (aiMode.Trim().ToLowerInvariant())
            {
                case "aibuilder":
                    return 10001002;
                case "byok":
                    return 10001001;
                case "hosted":
                case "none":
                default:
                    return 10001003;
            }
        }

        private static LicenseApiResponse CallLicenseApi(
            string action,
            string licenseKey,
            string orgId,
            ITracingService tracing)
        {
            // action becomes the last path segment, so activate and validate reach different
            // endpoints with the same body.
            var hostedUrl = $"https://licensing.example/api/license/{action}";
            
            if (tracing != null)
                tracing.Trace("Calling API: {0}", hostedUrl);

            // The DataContract names shape the body as {"licenseKey":...,"orgId":...}.
            string requestBody = SerializeJson(new LicenseApiRequest
            {
                Key = licenseKey,
                OrgId = orgId
            });

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(hostedUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            // The timeout is in milliseconds, so 30000 allows 30 seconds each for getting the
            // request stream and the response. When it expires, the result is a WebException with
            // no response, which the last catch handles.
            request.Timeout = 30000;

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(requestBody);
                // ContentLength counts UTF-8 bytes, not characters, and must be set before the
                // request stream is opened.
                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string responseText = reader.ReadToEnd();
                        if (tracing != null)
                            tracing.Trace("API response received.");

                        // A 2xx reply is deserialized as is, so a body with "valid":false still
                        // returns normally. A body that is not valid JSON throws a serialization
                        // exception that neither catch below handles.
                        return DeserializeJson<LicenseApiResponse>(responseText);
                    }
                }
            }
            catch (WebException webEx) when (webEx.Response is HttpWebResponse errorResponse)
            {
                // Reached only for WebExceptions that carry an HTTP response, such as a 4xx or 5xx
                // status.
                using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8))
                {
                    string errorBody = reader.ReadToEnd();
                    if (tracing != null)
                        tracing.Trace("API error response received (HTTP {0}).", (int)errorResponse.StatusCode);

                    // Try to parse the structured error JSON.
                    LicenseApiResponse parsed;
                    // The error body is first parsed as the normal response shape. If it is not
                    // JSON, the status code and raw body go into the message instead.
                    try { parsed = DeserializeJson<LicenseApiResponse>(errorBody); }
                    catch
                    {
                        throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(
                            $"License API returned HTTP {(int)errorResponse.StatusCode}: {errorBody}");
                    }

                    // KEY_ALREADY_BOUND is an internal control signal (ActivateThenValidate falls back to validate).
                    if (!string.IsNullOrEmpty(parsed.ErrorCode) && parsed.ErrorCode == "KEY_ALREADY_BOUND")
                        throw new LicenseApiException(parsed.ErrorCode, parsed.Message);

                    // All other error codes become InvalidPluginExecutionException, which
                    // BasePlugin rethrows untouched. The API's message reaches the user, or the
                    // raw body when the API sent no message.
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(
                        $"License API error: {(parsed.Message ?? errorBody)}");
                }
            }
            catch (WebException webEx)
            {
                // Covers failures with no HTTP response, such as timeouts or unreachable hosts.
                // Exceptions thrown inside the catch above are not caught here, because sibling
                // catch clauses do not see each other's throws.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException($"License API call failed: {webEx.Message}");
            }
        }

        /// <summary>
        /// Thrown when the License API returns a structured {"error":"CODE",...} response.
        /// </summary>
        private class LicenseApiException : Exception
        {
            /// <summary>
            /// Carries the API's code so that ActivateThenValidate's exception filter can match
            /// KEY_ALREADY_BOUND without parsing the message.
            /// </summary>
            public string ErrorCode { get; }
            public LicenseApiException(string errorCode, string message)
                : base(message)
            {
                ErrorCode = errorCode;
            }
        }

        [System.Runtime.Serialization.DataContract]
        private class LicenseApiRequest
        {
            /// <summary>
            /// Only DataMember properties are serialized, under the given JSON names rather than
            /// the property names.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "licenseKey")]
            public string Key { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "orgId")]
            public string OrgId { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private class LicenseApiResponse
        {
            /// <summary>
            /// Fields absent from the JSON keep their defaults, so a reply without "valid" reads as
            /// false and missing strings read as null.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "valid")]
            public bool Valid { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "tier")]
            public string Tier { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "expiresOn")]
            public string ExpiresOn { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "message")]
            public string Message { get; set; }

            /// <summary>Structured API error code, e.g. "KEY_ALREADY_BOUND".</summary>
            [System.Runtime.Serialization.DataMember(Name = "error")]
            public string ErrorCode { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "aiMode")]
            public string AiMode { get; set; }
        }

        private static string SerializeJson<T>(T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static T DeserializeJson<T>(string json)
        {
            // Throws on malformed JSON, and CallLicenseApi's error path relies on that to fall
            // back to the raw body.
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }

    /// <summary>
    /// Value object returned by ActivateThenValidate so callers
    /// don't need to juggle four separate out-parameters.
    /// </summary>
    public class LicenseActivationResult
    {
        /// <summary>
        /// When built by ActivateThenValidate, every string property is non-null.
        /// </summary>
        public bool   Valid     { get; set; }
        public string Tier      { get; set; }
        public string ExpiresOn { get; set; }
        public string AiMode    { get; set; }
        public string Message   { get; set; }
    }
}
