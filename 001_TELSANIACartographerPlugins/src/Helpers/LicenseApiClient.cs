/*
 * A client for a remote license service with three calls: Validate, Activate and ReportUsage. Each
 * checks its arguments, turns an anonymous object into JSON with the shared serializer and POSTs
 * it through PostWithHmac. Validate and Activate parse the reply into a LicenseValidationResult
 * with DeserializeResult, while ReportUsage ignores the body. HTTP and network failures come back
 * as InvalidPluginExecutionException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Cartographer.Plugins.Helpers
{
    /// <summary>
    /// Filled by DeserializeResult. Any field the reply lacks keeps its default: false, null or 0.
    /// </summary>
    public class LicenseValidationResult
    {
        public bool Valid { get; set; }
        public string Tier { get; set; }
        public string AiMode { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public int MaxSolutions { get; set; }
        public int MaxComponents { get; set; }
        public string[] Features { get; set; }
    }

    /// <summary>
    /// Input to ReportUsage. Each property becomes one JSON field, and CrawlId is sent as a string.
    /// </summary>
    public class UsageMetrics
    {
        public Guid CrawlId { get; set; }
        public int ComponentsDiscovered { get; set; }
        public int ComponentsUpdated { get; set; }
        public int AiSummariesGenerated { get; set; }
        public int SolutionsCrawled { get; set; }
    }

    public static class LicenseApiClient
    {
        /// <summary>
        /// One instance both builds request bodies and parses replies.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static LicenseValidationResult Validate(string licenseKey, string orgId)
        {
            // IsNullOrWhiteSpace means blank strings also throw ArgumentNullException, not only
            // null.
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException("licenseKey");
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException("orgId");

            const string endpoint = "https://licensing.example/api/license/validate";

            // The anonymous property names become the JSON keys, so renaming them changes what the
            // service receives.
            var requestBody = new { licenseKey = licenseKey, orgId = orgId };
            var json = Serializer.Serialize(requestBody);

            // Validate and Activate differ only in endpoint and in the extra orgUrl field.
            var response = PostWithHmac(endpoint, licenseKey, orgId, json);

            return DeserializeResult(response);
        }

        public static LicenseValidationResult Activate(string licenseKey, string orgId, string orgUrl)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException("licenseKey");
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException("orgId");
            if (string.IsNullOrWhiteSpace(orgUrl))
                throw new ArgumentNullException("orgUrl");

            const string endpoint = "https://licensing.example/api/license/activate";

            var requestBody = new { licenseKey = licenseKey, orgId = orgId, orgUrl = orgUrl };
            var json = Serializer.Serialize(requestBody);

            var response = PostWithHmac(endpoint, licenseKey, orgId, json);

            return DeserializeResult(response);
        }

        public static void ReportUsage(string licenseKey, string orgId, UsageMetrics metrics)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException("licenseKey");
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException("orgId");
            if (metrics == null)
                throw new ArgumentNullException("metrics");

            const string endpoint = "https://licensing.example/api/license/usage";

            // Example: a CrawlId of Guid.Empty is sent as "00000000-0000-0000-0000-000000000000",
            // and the counts go as JSON numbers.
            var requestBody = new
            {
                licenseKey = licenseKey,
                orgId = orgId,
                crawlId = metrics.CrawlId.ToString(),
                componentsDiscovered = metrics.ComponentsDiscovered,
                componentsUpdated = metrics.ComponentsUpdated,
                aiSummariesGenerated = metrics.AiSummariesGenerated,
                solutionsCrawled = metrics.SolutionsCrawled
            };
            var json = Serializer.Serialize(requestBody);

            // The reply body is discarded, but a failed request still throws from PostWithHmac.
            PostWithHmac(endpoint, licenseKey, orgId, json);
        }

        private static string PostWithHmac(string url, string licenseKey, string orgId, string jsonBody)
        {
            // A new WebClient is used per call and disposed after it. UTF-8 is set both for
            // encoding the body and for reading the reply.
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";

                try
                {
                    // Returns the raw reply body for DeserializeResult to parse.
                    return client.UploadString(url, "POST", jsonBody);
                }
                catch (WebException ex)
                {
                    // A non-success status arrives as a WebException carrying the response. Its
                    // body is read and placed in the message with the numeric status, for example
                    // "License API returned 403: ...". Failures with no response, such as a
                    // timeout or name lookup error, get the second message.
                    var response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            var body = reader.ReadToEnd();
                            throw new InvalidPluginExecutionException(
                                string.Format("License API returned {0}: {1}", (int)response.StatusCode, body));
                        }
                    }
                    throw new InvalidPluginExecutionException("Failed to reach license API: " + ex.Message);
                }
            }
        }

        private static string ComputeHmacSignature(string licenseKey, string orgId, string timestamp)
        {
            var message = licenseKey + "\n" + orgId + "\n" + timestamp;
            var secretBytes = Encoding.UTF8.GetBytes("HMAC_SECRET_PLACEHOLDER");
            var messageBytes = Encoding.UTF8.GetBytes(message);

            using (var hmac = new HMACSHA256(secretBytes))
            {
                var hash = hmac.ComputeHash(messageBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static LicenseValidationResult DeserializeResult(string json)
        {
            // Expects a JSON object at the top level. Each key is optional and is read only if
            // present.
            var dict = Serializer.Deserialize<Dictionary<string, object>>(json);
            var result = new LicenseValidationResult();

            if (dict.ContainsKey("valid"))
                result.Valid = Convert.ToBoolean(dict["valid"]);
            if (dict.ContainsKey("tier"))
                result.Tier = dict["tier"] != null ? dict["tier"].ToString() : null;
            if (dict.ContainsKey("aiMode"))
                result.AiMode = dict["aiMode"] != null ? dict["aiMode"].ToString() : null;
            // expiresOn is null-checked here, so a JSON null leaves ExpiresOn unset instead of
            // passing null to ToDateTime.
            if (dict.ContainsKey("expiresOn") && dict["expiresOn"] != null)
                result.ExpiresOn = Convert.ToDateTime(dict["expiresOn"]);
            if (dict.ContainsKey("message"))
                result.Message = dict["message"] != null ? dict["message"].ToString() : null;
            if (dict.ContainsKey("error"))
                result.Error = dict["error"] != null ? dict["error"].ToString() : null;
            if (dict.ContainsKey("maxSolutions"))
                result.MaxSolutions = Convert.ToInt32(dict["maxSolutions"]);
            if (dict.ContainsKey("maxComponents"))
                result.MaxComponents = Convert.ToInt32(dict["maxComponents"]);

            if (dict.ContainsKey("features"))
            {
                // Features is filled only when the value comes back as object[]. Any other shape
                // leaves it null.
                var features = dict["features"] as object[];
                if (features != null)
                {
                    result.Features = new string[features.Length];
                    for (int i = 0; i < features.Length; i++)
                    {
                        // Null items stay as null entries, so positions match the reply's array.
                        result.Features[i] = features[i] != null ? features[i].ToString() : null;
                    }
                }
            }

            return result;
        }
    }
}
