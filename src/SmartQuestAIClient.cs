/*
 * Sends a single-message chat completion request to the configured language model endpoint and
 * returns the JSON text found in the reply, or null on any failure. QueryAsync builds the request
 * body as nested dictionaries and turns it into JSON with the hand-written SerializeToJson and
 * ValueToJson. It posts the body with a bearer key if one is set, then looks for the model text in
 * an OpenAI-style choices field, a response field, or the raw body. ExtractJsonFromContent strips
 * markdown fences from that text, or cuts out the outermost braces or brackets.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Verse;
using System.Collections.Generic;

namespace SmartQuestGenerator
{
    public class SmartQuestAIClient
    {
        /// <summary>
        /// Read once in the constructor; QueryAsync treats a null value as disabled.
        /// </summary>
        private readonly SmartQuestGeneratorSettings _settings;

        public SmartQuestAIClient()
        {
            _settings = SmartQuestGeneratorSettings.Get();
        }

        /// <summary>
        /// 从消息内容中提取JSON
        /// </summary>
        private string ExtractJsonFromContent(string content)
        {
            // Null, empty or whitespace-only content gives null, which QueryAsync treats as
            // nothing extracted.
            if (string.IsNullOrWhiteSpace(content))
                return null;

            // 去除首尾空白
            content = content.Trim();

            string json = null;

            // 方法1: 查找 ```json ... ``` 代码块
            if (content.StartsWith("```json"))
            {
                // Skips the seven characters of the opening fence and takes the last ``` as the
                // closing fence. With only an opening fence, LastIndexOf finds position 0, which
                // is not past the start, so the code falls through.
                int jsonStart = content.IndexOf("```json") + 7;
                int jsonEnd = content.LastIndexOf("```");
                if (jsonEnd > jsonStart)
                {
                    json = content.Substring(jsonStart, jsonEnd - jsonStart).Trim();
                    Log.Message($"[SmartQuestGenerator] Extracted JSON from ```json block, length: {json.Length}");
                    return json;
                }
            }

            // 方法2: 查找 ``` ... ``` 代码块
            if (content.StartsWith("```"))
            {
                // A ```json block that failed above also starts with ```, so it reaches this
                // branch; with a single fence jsonEnd is 0 and this branch is skipped too.
                int jsonStart = content.IndexOf("```") + 3;
                int jsonEnd = content.LastIndexOf("```");
                if (jsonEnd > jsonStart)
                {
                    json = content.Substring(jsonStart, jsonEnd - jsonStart).Trim();
                    Log.Message($"[SmartQuestGenerator] Extracted JSON from ``` block, length: {json.Length}");
                    return json;
                }
            }

            // 方法3: 查找第一个 { 和最后一个 }
            int firstBrace = content.IndexOf('{');
            // For text such as Here: {"x":1} done, this step returns {"x":1}; everything before
            // the first { and after the last } is dropped.
            if (firstBrace >= 0)
            {
                int lastBrace = content.LastIndexOf('}');
                if (lastBrace > firstBrace)
                {
                    json = content.Substring(firstBrace, lastBrace - firstBrace + 1).Trim();
                    Log.Message($"[SmartQuestGenerator] Extracted JSON by finding braces, length: {json.Length}");
                    return json;
                }
            }

            // 方法4: 在消息内容中查找 JSON 数组开始
            int firstBracket = content.IndexOf('[');
            // Reached only when no { comes before a later }, for example with a bare array of
            // strings.
            if (firstBracket >= 0)
            {
                int lastBracket = content.LastIndexOf(']');
                if (lastBracket > firstBracket)
                {
                    json = content.Substring(firstBracket, lastBracket - firstBracket + 1).Trim();
                    Log.Message($"[SmartQuestGenerator] Extracted JSON by finding brackets, length: {json.Length}");
                    return json;
                }
            }

            Log.Warning($"[SmartQuestGenerator] Could not extract JSON from content, returning as-is");
            // Text without recognised JSON is returned unchanged rather than as null, so
            // QueryAsync still receives a non-empty string.
            return content;
        }

        public async Task<string> QueryAsync(string prompt, CancellationToken cancellationToken = default)
        {
            // A disabled provider or missing settings returns null without any network call.
            if (_settings == null || _settings.Provider == SQGAIProvider.None)
            {
                Log.Warning("[SmartQuestGenerator] LLM disabled or not configured");
                return null;
            }

            Log.Message($"[SmartQuestGenerator] Starting API request...");

            try
            {
                var messages = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "role", "user" }, { "content", prompt } }
                };

                // temperature and max_tokens are fixed here; only the model name comes from
                // settings.
                var requestBody = new Dictionary<string, object>
                {
                    { "model", _settings.GetModel() },
                    { "messages", messages },
                    { "temperature", 0.7 },
                    { "max_tokens", 4096 }
                };

                string json = SerializeToJson(requestBody);
                Log.Message($"[SmartQuestGenerator] Request JSON built, length: {json.Length}");

                // A new HttpClient is created and disposed for each request, so the timeout and
                // Authorization header set below apply only to this call.
                using (var httpClient = new HttpClient())
                {
                    // 使用设置中的超时时间
                    int timeoutSeconds = _settings?.TimeoutSeconds ?? 120;
                    // When this timeout expires, HttpClient cancels the request; that lands in the
                    // OperationCanceledException handler below and yields null.
                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                    if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
                    {
                        httpClient.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.ApiKey);
                    }

                    var requestContent = new StringContent(json, Encoding.UTF8, "application/json");

                    Log.Message($"[SmartQuestGenerator] Sending request to {_settings.BaseUrl}...");

                    var response = await httpClient.PostAsync(_settings.BaseUrl, requestContent, cancellationToken);
                    Log.Message($"[SmartQuestGenerator] Response received, status: {response.StatusCode}");

                    var responseBody = await response.Content.ReadAsStringAsync();
                    Log.Message($"[SmartQuestGenerator] Response body length: {responseBody.Length}");

                    // 调试：输出前500字符
                    if (responseBody.Length > 500)
                    {
                        Log.Message($"[SmartQuestGenerator] Response body preview: {responseBody.Substring(0, Math.Min(500, responseBody.Length))}");
                    }

                    // 检查是否是API错误响应
                    if (responseBody.Contains("\"error\"") || responseBody.Contains("\"code\""))
                    {
                        // Reached when the body contains the quoted text "error" or "code"
                        // anywhere, which is checked before the status code; the first 300
                        // characters are logged.
                        var errorPreview = responseBody.Substring(0, Math.Min(300, responseBody.Length));
                        Log.Error($"[SmartQuestGenerator] API returned error: {errorPreview}");
                        return null;
                    }

                    // Any remaining non-success status also returns null, logging the first 200
                    // characters.
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorPreview = responseBody.Substring(0, Math.Min(200, responseBody.Length));
                        Log.Error($"[SmartQuestGenerator] API request failed: {response.StatusCode}\n{errorPreview}");
                        return null;
                    }

                    // 尝试解析OpenAI格式的响应
                    try
                    {
                        using (var doc = JsonDocument.Parse(responseBody))
                        {
                            var root = doc.RootElement;

                            // 检查OpenAI格式: choices[0].message.content
                            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                            {
                                // OpenAI-style reply: the model text is taken from
                                // choices[0].message.content, and an empty extraction falls
                                // through to the next shapes.
                                var firstChoice = choices[0];
                                if (firstChoice.TryGetProperty("message", out var message) &&
                                    message.TryGetProperty("content", out var messageContent))
                                {
                                    var content = messageContent.GetString();
                                    Log.Message($"[SmartQuestGenerator] Got content from choices, length: {content?.Length ?? 0}");

                                    // 从内容中提取JSON（可能被包裹在markdown代码块中）
                                    var extracted = ExtractJsonFromContent(content);
                                    if (!string.IsNullOrWhiteSpace(extracted))
                                    {
                                        Log.Message($"[SmartQuestGenerator] Extracted JSON, length: {extracted.Length}");
                                        return extracted;
                                    }
                                }
                            }

                            // 如果不是OpenAI格式，检查是否直接返回了JSON
                            if (root.TryGetProperty("response", out var responseContent))
                            {
                                // Second shape: a top-level response string field.
                                var content = responseContent.GetString();
                                Log.Message($"[SmartQuestGenerator] Got content from response field, length: {content?.Length ?? 0}");

                                var extracted = ExtractJsonFromContent(content);
                                if (!string.IsNullOrWhiteSpace(extracted))
                                {
                                    return extracted;
                                }
                            }

                            // 最后尝试直接从响应体提取JSON
                            Log.Message($"[SmartQuestGenerator] Trying fallback JSON extraction from response body");
                            // Last resort: searches the whole response body. Because the body
                            // parsed as JSON, the brace search normally returns it from its first
                            // { to its last }. A body in either shape above carried no model text,
                            // so its envelope is not taken for the reply.
                            var fallback = root.TryGetProperty("choices", out _) || root.TryGetProperty("response", out _)
                                ? null
                                : ExtractJsonFromContent(responseBody);
                            if (!string.IsNullOrWhiteSpace(fallback))
                            {
                                Log.Message($"[SmartQuestGenerator] Fallback extraction successful, length: {fallback.Length}");
                                return fallback;
                            }
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        // Malformed JSON is logged and falls through to the warning and the null
                        // return below.
                        Log.Error($"[SmartQuestGenerator] JSON parse error: {jsonEx.Message}");
                    }

                    Log.Warning($"[SmartQuestGenerator] Failed to parse response: {responseBody.Substring(0, Math.Min(200, responseBody.Length))}");
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                // Covers caller cancellation through cancellationToken as well as the HttpClient
                // timeout.
                Log.Warning("[SmartQuestGenerator] Request was cancelled or timed out");
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error, is logged with its type and returns
                // null, so QueryAsync does not throw.
                Log.Error($"[SmartQuestGenerator] API request error: {ex.GetType().Name} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds JSON by hand from a string-keyed dictionary. Keys are written without escaping,
        /// so they must be plain JSON-safe names such as model or messages.
        /// </summary>
        private string SerializeToJson(Dictionary<string, object> dict)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            bool first = true;

            foreach (var kvp in dict)
            {
                if (!first) sb.Append(",");
                first = false;

                sb.Append("\"" + kvp.Key + "\":");

                sb.Append(ValueToJson(kvp.Value));
            }

            sb.Append("}");
            return sb.ToString();
        }

        private string ValueToJson(object value)
        {
            if (value == null) return "null";

            // Strings are escaped and quoted.
            if (value is string) return "\"" + EscapeJson(value.ToString()) + "\"";
            if (value is bool) return value.ToString().ToLower();
            // Numbers use the current culture's ToString, and the comma replacement turns a comma
            // decimal such as 0,7 into 0.7.
            if (value is int || value is long || value is float || value is double)
                return value.ToString().Replace(",", ".");

            // Matches the messages list; each entry becomes a JSON object, with each value
            // serialised recursively.
            if (value is List<Dictionary<string, object>> list)
            {
                var items = new List<string>();
                foreach (var item in list)
                {
                    var itemParts = new List<string>();
                    foreach (var kvp in item)
                    {
                        itemParts.Add("\"" + kvp.Key + "\":" + ValueToJson(kvp.Value));
                    }
                    items.Add("{" + string.Join(",", itemParts) + "}");
                }
                return "[" + string.Join(",", items) + "]";
            }

            if (value is List<object> objects)
            {
                var items = new List<string>();
                foreach (var item in objects)
                {
                    items.Add(ValueToJson(item));
                }
                return "[" + string.Join(",", items) + "]";
            }

            // Only Dictionary<object, object> matches here; other dictionary types reach the
            // quoted-string fallback.
            if (value is Dictionary<object, object> dict)
            {
                var items = new List<string>();
                foreach (var kvp in dict)
                {
                    items.Add($"\"{kvp.Key}\":{ValueToJson(kvp.Value)}");
                }
                return "{" + string.Join(",", items) + "}";
            }

            // Any unrecognised type is written as its ToString text in quotes.
            return "\"" + EscapeJson(value.ToString()) + "\"";
        }

        private string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so that the backslashes added by the later
            // replacements are not doubled again; for example, a"b becomes a\"b.
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r")
                    .Replace("\t", "\\t");
        }
    }
}
