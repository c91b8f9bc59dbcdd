/*
 * Produces AI-generated text by posting either to a hosted summarize service or to a
 * customer-configured OpenAI-compatible chat-completions endpoint. GenerateSummary and
 * GenerateContent each load the configuration record, read the AI mode and route to a hosted or a
 * BYOK method. Summaries send component details with the metadata cleaned and cut to size by
 * TruncateMetadata, while GenerateContent forwards its prompt unchanged. BYOK bodies are built by
 * hand through BuildChatCompletionJson and JsonEscape and read back by
 * ParseChatCompletionResponse. Web failures become InvalidPluginExecutionException carrying text
 * from ExtractWebExceptionMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Cartographer.Plugins.Helpers
{
    public static class AiClient
    {
        /// <summary>
        /// Metadata at or below this length passes through whole. Longer text keeps
        /// TruncateHeadLength leading and TruncateTailLength trailing characters, so a cut result
        /// is 11000 characters plus the marker.
        /// </summary>
        private const int MaxMetadataLength = 12000;
        private const int TruncateHeadLength = 9000;
        private const int TruncateTailLength = 2000;

        /// <summary>
        /// Key for ComputeHmacSignature, used as its UTF-8 bytes.
        /// </summary>
        private const string HmacSecret = "<hmac-secret>";

        /// <summary>
        /// One serializer instance is shared by every method here that parses or serializes JSON.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string GenerateSummary(
            IOrganizationService service,
            string componentType,
            string componentName,
            string entityName,
            string triggerEvent,
            string rawMetadata,
            ITracingService trace)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));

            var config = ConfigurationHelper.GetConfiguration(service);
            int mode = ConfigurationHelper.GetAiMode(config);
            // Truncation happens before routing, so both paths and the trace line below see the
            // same cut text. Null or empty metadata passes through as is.
            string truncatedMetadata = TruncateMetadata(rawMetadata);

            trace.Trace("AI mode: {0}, Component: {1}, Metadata length: {2}",
                mode, componentName, truncatedMetadata?.Length ?? 0);

            // Only the exact value BringYourOwnKey selects BYOK. Any other value, including the
            // default from GetAiMode, goes to the hosted path.
            if (mode == Constants.AiMode.BringYourOwnKey)
            {
                return GenerateViaBYOK(config, componentType, componentName, entityName, triggerEvent, truncatedMetadata, trace);
            }
            else // Hosted
            {
                return GenerateViaHosted(config, componentType, componentName, entityName, triggerEvent, truncatedMetadata, trace);
            }
        }

        /// <summary>
        /// Generic chat-completion call. Mode-aware: uses the hosted service, or the
        /// customer's BYOK endpoint configured in vb_configuration. Returns empty
        /// string when prompt is null/empty.
        /// </summary>
        public static string GenerateContent(
            IOrganizationService service,
            string prompt,
            ITracingService trace)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            // Whitespace-only prompts also return empty here, before the configuration is read or
            // any network call is made.
            if (string.IsNullOrWhiteSpace(prompt)) return string.Empty;

            var config = ConfigurationHelper.GetConfiguration(service);
            int mode = ConfigurationHelper.GetAiMode(config);
            trace.Trace("AI GenerateContent mode: {0}, Prompt length: {1}", mode, prompt.Length);

            if (mode == Constants.AiMode.BringYourOwnKey)
                return GenerateContentViaBYOK(config, prompt, trace);

            // Unlike GenerateSummary, the prompt is not sanitised or truncated on either path.
            return GenerateContentViaHosted(config, prompt, trace);
        }

        /// <summary>
        /// Hosted path for free prompts. The JSON body carries only the prompt, while the license
        /// key, org id, a UTC timestamp and its HMAC signature travel as headers.
        /// </summary>
        private static string GenerateContentViaHosted(Entity config, string prompt, ITracingService trace)
        {
            string licenseKey = config.GetAttributeValue<string>("vb_license_key");
            string orgId = config.GetAttributeValue<string>("vb_org_id");

            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new InvalidPluginExecutionException("License key is required for hosted AI mode.");

            string endpoint = "https://cartographer-api.example/api/ai/summarize";

            var requestBody = new
            {
                prompt = prompt
            };

            // Round-trip ISO 8601 text. The same string is both signed and sent in
            // X-Carto-Timestamp, so the two must stay identical.
            string timestamp = DateTimeOffset.UtcNow.ToString("o");
            // orgId may be null; string concatenation in ComputeHmacSignature then contributes an
            // empty segment.
            string signature = ComputeHmacSignature(licenseKey, orgId, timestamp);

            string bodyJson = Serializer.Serialize(requestBody);
            trace.Trace("Calling hosted AI generate endpoint: {0}", endpoint);

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Headers["X-Carto-LicenseKey"] = licenseKey;
                client.Headers["X-Carto-OrgId"] = orgId;
                client.Headers["X-Carto-Timestamp"] = timestamp;
                client.Headers["X-Carto-Signature"] = signature;

                try
                {
                    string responseJson = client.UploadString(endpoint, "POST", bodyJson);
                    var response = Serializer.Deserialize<Dictionary<string, object>>(responseJson);

                    // The reply is accepted under content first, then under summary. A reply with
                    // neither key is an error.
                    if (response.ContainsKey("content"))
                        return response["content"]?.ToString();
                    if (response.ContainsKey("summary"))
                        return response["summary"]?.ToString();

                    // This is thrown inside the try but is not a WebException, so it passes
                    // through the catch unchanged. JSON parse errors escape the same way and are
                    // wrapped later by BasePlugin.
                    throw new InvalidPluginExecutionException("Hosted AI response did not contain content.");
                }
                catch (WebException ex)
                {
                    string detail = ExtractWebExceptionMessage(ex);
                    trace.Trace("Hosted AI generate call failed: {0}", detail);
                    throw new InvalidPluginExecutionException("Hosted AI call failed: " + detail);
                }
            }
        }

        /// <summary>
        /// BYOK path for free prompts. It uses the same URL normalisation and auth header choice as
        /// GenerateViaBYOK, but sends no system prompt and allows up to 4000 tokens.
        /// </summary>
        private static string GenerateContentViaBYOK(Entity config, string prompt, ITracingService trace)
        {
            string apiKey = ConfigurationHelper.GetOpenAiApiKey(config);
            string endpoint = ConfigurationHelper.GetOpenAiEndpoint(config);
            string model = ConfigurationHelper.GetOpenAiModel(config);

            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidPluginExecutionException("OpenAI API key is required for BYOK mode.");
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidPluginExecutionException("OpenAI endpoint is required for BYOK mode.");
            if (string.IsNullOrWhiteSpace(model))
                model = "gpt-4o-mini";

            string fullEndpoint = endpoint.TrimEnd('/');
            if (!fullEndpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                fullEndpoint += "/chat/completions";

            // A null system prompt makes BuildChatCompletionJson emit only the user message.
            string bodyJson = BuildChatCompletionJson(model, null, prompt, maxTokens: 4000);

            bool isAzure = fullEndpoint.Contains("cognitiveservices.azure.com") || fullEndpoint.Contains("openai.azure.com");
            if (isAzure && !fullEndpoint.Contains("api-version"))
                fullEndpoint += (fullEndpoint.Contains("?") ? "&" : "?") + "api-version=2024-06-01";

            trace.Trace("Calling BYOK generate endpoint: {0}, model: {1}, isAzure: {2}", fullEndpoint, model, isAzure);

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";

                if (isAzure)
                    client.Headers["api-key"] = apiKey;
                else
                    client.Headers["Authorization"] = "Bearer " + apiKey;

                try
                {
                    string responseJson = client.UploadString(fullEndpoint, "POST", bodyJson);
                    return ParseChatCompletionResponse(responseJson);
                }
                catch (WebException ex)
                {
                    string detail = ExtractWebExceptionMessage(ex);
                    trace.Trace("BYOK AI generate call failed: {0}", detail);
                    throw new InvalidPluginExecutionException("BYOK AI call failed: " + detail);
                }
            }
        }

        // ------------------------------------------------------------------
        // Hosted AI mode - calls the hosted API
        // ------------------------------------------------------------------
        private static string GenerateViaHosted(
            Entity config,
            string componentType,
            string componentName,
            string entityName,
            string triggerEvent,
            string rawMetadata,
            ITracingService trace)
        {
            // Summary hosted path. The license key and org id go inside the hand-built JSON body,
            // and no timestamp or signature headers are added, unlike GenerateContentViaHosted.
            string licenseKey = config.GetAttributeValue<string>("vb_license_key");
            string orgId = config.GetAttributeValue<string>("vb_org_id");

            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new InvalidPluginExecutionException("License key is required for hosted AI mode.");

            string endpoint = "https://cartographer-api.example/api/ai/summarize";

            // Each value is escaped with JsonEscape and nulls become empty strings, so every key
            // is always present as a string. For example, a null entityName is sent as
            // "entityName":"".
            var bodyBuilder = new StringBuilder(1024);
            bodyBuilder.Append("{\"licenseKey\":\"").Append(JsonEscape(licenseKey)).Append("\"");
            bodyBuilder.Append(",\"orgId\":\"").Append(JsonEscape(orgId ?? "")).Append("\"");
            bodyBuilder.Append(",\"componentType\":\"").Append(JsonEscape(componentType ?? "")).Append("\"");
            bodyBuilder.Append(",\"componentName\":\"").Append(JsonEscape(componentName ?? "")).Append("\"");
            bodyBuilder.Append(",\"entityName\":\"").Append(JsonEscape(entityName ?? "")).Append("\"");
            bodyBuilder.Append(",\"triggerEvent\":\"").Append(JsonEscape(triggerEvent ?? "")).Append("\"");
            bodyBuilder.Append(",\"rawMetadata\":\"").Append(JsonEscape(rawMetadata ?? "")).Append("\"");
            bodyBuilder.Append("}");
            string bodyJson = bodyBuilder.ToString();

            trace.Trace("Calling hosted AI endpoint: {0}", endpoint);

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";

                try
                {
                    string responseJson = client.UploadString(endpoint, "POST", bodyJson);
                    var response = Serializer.Deserialize<Dictionary<string, object>>(responseJson);

                    // Only summary is accepted on this path; a content key alone is treated as a
                    // missing summary.
                    if (response.ContainsKey("summary"))
                        return response["summary"]?.ToString();

                    throw new InvalidPluginExecutionException("Hosted AI response did not contain a summary.");
                }
                catch (WebException ex)
                {
                    string detail = ExtractWebExceptionMessage(ex);
                    trace.Trace("Hosted AI call failed: {0}", detail);
                    throw new InvalidPluginExecutionException("Hosted AI call failed: " + detail);
                }
            }
        }

        // ------------------------------------------------------------------
        // BYOK AI mode - calls customer's OpenAI-compatible endpoint
        // ------------------------------------------------------------------
        private static string GenerateViaBYOK(
            Entity config,
            string componentType,
            string componentName,
            string entityName,
            string triggerEvent,
            string rawMetadata,
            ITracingService trace)
        {
            // Summary BYOK path. It reads the key, endpoint and model from configuration,
            // normalises the URL, and builds system and user messages capped at 1000 tokens. It
            // then sends them with the auth header the host expects.
            string apiKey = ConfigurationHelper.GetOpenAiApiKey(config);
            string endpoint = ConfigurationHelper.GetOpenAiEndpoint(config);
            string model = ConfigurationHelper.GetOpenAiModel(config);

            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidPluginExecutionException("OpenAI API key is required for BYOK mode. Please configure it in Cartographer settings.");

            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidPluginExecutionException("OpenAI endpoint is required for BYOK mode. Please configure it in Cartographer settings.");

            if (string.IsNullOrWhiteSpace(model))
                model = "gpt-4o-mini";

            // Ensure endpoint ends with /chat/completions
            string fullEndpoint = endpoint.TrimEnd('/');
            // Trailing slashes are trimmed first, so a base ending in /v1/ or /v1 becomes
            // /v1/chat/completions. An endpoint already ending in /chat/completions, in any letter
            // case, is left as is.
            if (!fullEndpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                fullEndpoint += "/chat/completions";

            // Build chat completion request
            string systemPrompt = BuildSystemPrompt();
            string userPrompt = BuildUserPrompt(componentType, componentName, entityName, triggerEvent, rawMetadata);

            string bodyJson = BuildChatCompletionJson(model, systemPrompt, userPrompt, maxTokens: 1000);

            // Azure OpenAI (*.cognitiveservices.azure.com) uses `api-key` header.
            // Standard OpenAI uses `Authorization: Bearer ` header.
            bool isAzure = fullEndpoint.Contains("cognitiveservices.azure.com") || fullEndpoint.Contains("openai.azure.com");
            // An api-version query is added only for Azure hosts and only when none is present. It
            // is joined with & if the URL already has a query, otherwise with ?.
            if (isAzure && !fullEndpoint.Contains("api-version"))
                fullEndpoint += (fullEndpoint.Contains("?") ? "&" : "?") + "api-version=2024-06-01";

            trace.Trace("Calling BYOK endpoint: {0}, model: {1}, isAzure: {2}", fullEndpoint, model, isAzure);

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";

                if (isAzure)
                    client.Headers["api-key"] = apiKey;
                else
                    client.Headers["Authorization"] = "Bearer " + apiKey;

                try
                {
                    string responseJson = client.UploadString(fullEndpoint, "POST", bodyJson);
                    return ParseChatCompletionResponse(responseJson);
                }
                catch (WebException ex)
                {
                    string detail = ExtractWebExceptionMessage(ex);
                    trace.Trace("BYOK AI call failed: {0}", detail);
                    throw new InvalidPluginExecutionException("BYOK AI call failed: " + detail);
                }
            }
        }

        // ------------------------------------------------------------------
        // Prompt builders
        // ------------------------------------------------------------------
        private static string BuildSystemPrompt()
        {
            // Fixed system message, sent only on the summary BYOK path.
            return "You are a Power Platform documentation assistant. Given the metadata of a Dataverse/Power Platform component, " +
                   "produce a clear, concise summary that a business analyst or admin can understand. " +
                   "Focus on what the component does, what data it affects, and any important triggers or conditions. " +
                   "Keep the summary to 2-4 paragraphs maximum.";
        }

        /// <summary>
        /// Entity and trigger lines are omitted when blank. Null metadata prints (none), but an
        /// empty string prints an empty line under the heading.
        /// </summary>
        private static string BuildUserPrompt(string componentType, string componentName, string entityName, string triggerEvent, string rawMetadata)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Summarize the following Power Platform component:");
            sb.AppendLine();
            sb.AppendFormat("Component Type: {0}", componentType).AppendLine();
            sb.AppendFormat("Component Name: {0}", componentName).AppendLine();
            if (!string.IsNullOrWhiteSpace(entityName))
                sb.AppendFormat("Entity: {0}", entityName).AppendLine();
            if (!string.IsNullOrWhiteSpace(triggerEvent))
                sb.AppendFormat("Trigger Event: {0}", triggerEvent).AppendLine();
            sb.AppendLine();
            sb.AppendLine("Raw Metadata / Definition:");
            sb.AppendLine(rawMetadata ?? "(none)");
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Response parsing
        // ------------------------------------------------------------------
        private static string ParseChatCompletionResponse(string responseJson)
        {
            // Reads choices[0].message.content from a chat-completion reply and throws if any
            // level is missing. Later choices are ignored, and a null content returns null.
            var response = Serializer.Deserialize<Dictionary<string, object>>(responseJson);

            if (!response.ContainsKey("choices"))
                throw new InvalidPluginExecutionException("AI response did not contain choices.");

            // The serializer may deliver the array as ArrayList or as object[], so both are tried
            // before the count check.
            IList choices = (IList)(response["choices"] as ArrayList) ?? response["choices"] as object[];
            if (choices == null || choices.Count == 0)
                throw new InvalidPluginExecutionException("AI response contained no choices.");

            var choice = choices[0] as Dictionary<string, object>;
            if (choice == null || !choice.ContainsKey("message"))
                throw new InvalidPluginExecutionException("AI response choice did not contain a message.");

            var message = choice["message"] as Dictionary<string, object>;
            if (message == null || !message.ContainsKey("content"))
                throw new InvalidPluginExecutionException("AI response message did not contain content.");

            return message["content"]?.ToString();
        }

        // ------------------------------------------------------------------
        // JSON body builder
        // ------------------------------------------------------------------
        private static string BuildChatCompletionJson(string model, string systemPrompt, string userPrompt, int maxTokens)
        {
            // userPrompt must not be null, because its length sizes the buffer. For model m, no
            // system prompt, prompt hi and 4000 tokens, the output is
            // {"model":"m","messages":[{"role":"user","content":"hi"}],"temperature":0.3,"max_tokens":4000}.
            var sb = new StringBuilder(userPrompt.Length + 512);
            sb.Append("{\"model\":\"").Append(JsonEscape(model)).Append("\"");
            sb.Append(",\"messages\":[");
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                // The trailing comma belongs here because a user message always follows.
                sb.Append("{\"role\":\"system\",\"content\":\"").Append(JsonEscape(systemPrompt)).Append("\"},");
            }
            sb.Append("{\"role\":\"user\",\"content\":\"").Append(JsonEscape(userPrompt)).Append("\"}");
            sb.Append("],\"temperature\":0.3,\"max_tokens\":").Append(maxTokens).Append("}");
            return sb.ToString();
        }

        private static string JsonEscape(string s)
        {
            // Null and empty both yield an empty string, so the builders above never append null.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 64);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20)
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static string TruncateMetadata(string rawMetadata)
        {
            // Null stays null and empty stays empty; GenerateSummary's trace then reports a length
            // of 0.
            if (string.IsNullOrEmpty(rawMetadata))
                return rawMetadata;

            // Replace control characters other than newline, carriage return and tab.
            var sanitized = new StringBuilder(rawMetadata.Length);
            // Each character maps to exactly one output character, so sanitising never changes the
            // length used in the limit check below.
            foreach (char c in rawMetadata)
            {
                // Newline, carriage return and tab are kept. Other control characters and the only
                // two char values above 0xFFFD, 0xFFFE and 0xFFFF, become spaces.
                if (c == '\n' || c == '\r' || c == '\t')
                    sanitized.Append(c);
                else if (char.IsControl(c))
                    sanitized.Append(' ');
                else if (c > 0xFFFD) // strip non-characters
                    sanitized.Append(' ');
                else
                    sanitized.Append(c);
            }
            string cleaned = sanitized.ToString();

            // Text of exactly 12000 characters is returned uncut.
            if (cleaned.Length <= MaxMetadataLength)
                return cleaned;

            // Example: 15000 characters keep positions 0 to 8999 and the last 2000, joined by a
            // 23-character marker, for 11023 in total.
            string head = cleaned.Substring(0, TruncateHeadLength);
            string tail = cleaned.Substring(cleaned.Length - TruncateTailLength);
            return head + "\n\n[... truncated ...]\n\n" + tail;
        }
        /// <summary>
        /// Joins licenseKey, orgId and timestamp with newlines and signs the result with
        /// HMAC-SHA256, returning 64 lowercase hex characters.
        /// </summary>
        private static string ComputeHmacSignature(string licenseKey, string orgId, string timestamp)
        {
            string data = licenseKey + "\n" + orgId + "\n" + timestamp;
            byte[] keyBytes = Encoding.UTF8.GetBytes(HmacSecret);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(dataBytes);
                // BitConverter gives dash-separated uppercase pairs, so the dashes are removed and
                // the text lowered.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Prefers the server's reply. With an HTTP response it returns the status code and body,
        /// for example HTTP 401 followed by the body. If the body cannot be read, it returns the
        /// status code and the exception message instead.
        /// </summary>
        private static string ExtractWebExceptionMessage(WebException ex)
        {
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                try
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string body = reader.ReadToEnd();
                        return $"HTTP {(int)response.StatusCode}: {body}";
                    }
                }
                catch
                {
                    return $"HTTP {(int)response.StatusCode}: {ex.Message}";
                }
            }
            // Failures with no HTTP response, such as a refused connection or a timeout, carry
            // only the exception message.
            return ex.Message;
        }
    }
}
