/*
 * Sends license validation, activation and crawl usage reports to the hosted license API, and
 * turns validation and activation replies into LicenseValidationResult objects. Each public method
 * checks its arguments, builds an anonymous object that the shared JavaScriptSerializer turns into
 * the JSON body, and posts it through PostWithHmac. Validate and Activate then parse the reply
 * with DeserializeResult, while ReportUsage discards it. HTTP failures leave as
 * InvalidPluginExecutionException, carrying either the status and body or the network error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Core.Plugins.Helpers
{
    /// <summary>
    /// Lightweight DTOs for the License API.
    /// </summary>
    public class LicenseValidationResult
    {
        public bool Valid { get; set; }
        public string Tier { get; set; }
        public string AiMode { get; set; }
        /// <summary>
        /// Null when the reply has no expiry or an explicit null one.
        /// </summary>
        public DateTime? ExpiresOn { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public int MaxSolutions { get; set; }
        public int MaxComponents { get; set; }
        public string[] Features { get; set; }
    }

    /// <summary>
    /// Summary of a single crawl's component/solution counts, reported back to
    /// the License API so usage can be tracked server-side.
    /// </summary>
    public class UsageMetrics
    {
        public Guid CrawlId { get; set; }
        public int ComponentsDiscovered { get; set; }
        public int ComponentsUpdated { get; set; }
        public int AiSummariesGenerated { get; set; }
        public int SolutionsCrawled { get; set; }
    }

    /// <summary>
    /// HTTP client for the Cartographer License API.
    /// </summary>
    public static class LicenseApiClient
    {
        /// <summary>
        /// Validates a license key by calling POST /api/license/validate.
        /// </summary>
        public static LicenseValidationResult Validate(string licenseKey, string orgId)
        {
            // Blank strings, not only null ones, raise ArgumentNullException, so "  " is rejected
            // before any request is made.
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException(nameof(licenseKey));
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException(nameof(orgId));

            var baseUrl = "https://licensing.example/api/license/validate";

            // Anonymous-type property names become the JSON keys, e.g.
            // {"licenseKey":"K","orgId":"O"}.
            var body = new { licenseKey = licenseKey, orgId = orgId };
            var json = Serializer.Serialize(body);
            // Only the url and jsonBody arguments shape the request; the key and org id reach the
            // server inside the body.
            var responseText = PostWithHmac(baseUrl, licenseKey, orgId, json);
            return DeserializeResult(responseText);
        }

        /// <summary>
        /// Activates a license key (binding it to the org) by calling POST /api/license/activate.
        /// </summary>
        public static LicenseValidationResult Activate(string licenseKey, string orgId, string orgUrl)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException(nameof(licenseKey));
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException(nameof(orgId));
            if (string.IsNullOrWhiteSpace(orgUrl))
                throw new ArgumentNullException(nameof(orgUrl));

            var baseUrl = "https://licensing.example/api/license/activate";

            // Activate sends the same body as Validate with orgUrl added.
            var body = new { licenseKey = licenseKey, orgId = orgId, orgUrl = orgUrl };
            var json = Serializer.Serialize(body);
            var responseText = PostWithHmac(baseUrl, licenseKey, orgId, json);
            return DeserializeResult(responseText);
        }

        /// <summary>
        /// Reports crawl usage metrics for a completed crawl
        /// by calling POST /api/license/usage.
        /// </summary>
        public static void ReportUsage(string licenseKey, string orgId, UsageMetrics metrics)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new ArgumentNullException(nameof(licenseKey));
            if (string.IsNullOrWhiteSpace(orgId))
                throw new ArgumentNullException(nameof(orgId));
            if (metrics == null)
                throw new ArgumentNullException(nameof(metrics));

            var baseUrl = "https://licensing.example/api/license/usage";

            // The crawl Guid is sent in its hyphenated string form, and the counts go as JSON
            // numbers.
            var payload = new
            {
                licenseKey = licenseKey,
                orgId = orgId,
                crawlId = metrics.CrawlId.ToString(),
                componentsDiscovered = metrics.ComponentsDiscovered,
                componentsUpdated = metrics.ComponentsUpdated,
                aiSummariesGenerated = metrics.AiSummariesGenerated,
                solutionsCrawled = metrics.SolutionsCrawled
            };

            var json = Serializer.Serialize(payload);
            // The reply body is ignored, so success simply means that no exception was thrown.
            PostWithHmac(baseUrl, licenseKey, orgId, json);
        }

        /// <summary>
        /// POSTs a JSON body to the license API.
        /// </summary>
        private static string PostWithHmac(string url, string licenseKey, string orgId, string jsonBody)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";

                try
                {
                    // UploadString returns the reply body on a 2xx status and throws WebException
                    // otherwise.
                    return client.UploadString(url, "POST", jsonBody);
                }
                catch (WebException ex)
                {
                    var resp = ex.Response as HttpWebResponse;
                    // When there is an HTTP response, the status and full error body go into the
                    // message, e.g. "License API returned 403: ...". Without one, as on a timeout
                    // or DNS failure, only the network error text is used.
                    if (resp != null)
                    {
                        using (var reader = new StreamReader(resp.GetResponseStream()))
                        {
                            var errorBody = reader.ReadToEnd();
                            throw new InvalidPluginExecutionException(
                                $"License API returned {(int)resp.StatusCode}: {errorBody}");
                        }
                    }
                    throw new InvalidPluginExecutionException(
                        $"Failed to reach license API: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Shared by all calls, both for serializing bodies and for parsing replies.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private static LicenseValidationResult DeserializeResult(string json)
        {
            // Parsing into a loose dictionary makes every field optional, and absent keys leave
            // their defaults of false, null or 0.
            var dict = Serializer.Deserialize<Dictionary<string, object>>(json);
            var result = new LicenseValidationResult();

            if (dict.ContainsKey("valid"))
                result.Valid = Convert.ToBoolean(dict["valid"]);
            if (dict.ContainsKey("tier"))
                result.Tier = dict["tier"]?.ToString();
            if (dict.ContainsKey("aiMode"))
                result.AiMode = dict["aiMode"]?.ToString();
            // A null expiry is skipped. A string is parsed with the current culture and throws
            // FormatException if it cannot be read.
            if (dict.ContainsKey("expiresOn") && dict["expiresOn"] != null)
                result.ExpiresOn = Convert.ToDateTime(dict["expiresOn"]);
            if (dict.ContainsKey("message"))
                result.Message = dict["message"]?.ToString();
            if (dict.ContainsKey("error"))
                result.Error = dict["error"]?.ToString();
            if (dict.ContainsKey("maxSolutions"))
                result.MaxSolutions = Convert.ToInt32(dict["maxSolutions"]);
            if (dict.ContainsKey("maxComponents"))
                result.MaxComponents = Convert.ToInt32(dict["maxComponents"]);
            if (dict.ContainsKey("features"))
            {
                // Features is filled only when the array parsed as object[]; any other shape
                // leaves it null, and null items stay null.
                var features = dict["features"] as object[];
                if (features != null)
                {
                    result.Features = new string[features.Length];
                    for (int i = 0; i < features.Length; i++)
                        result.Features[i] = features[i]?.ToString();
                }
            }

            return result;
        }
    }
}
