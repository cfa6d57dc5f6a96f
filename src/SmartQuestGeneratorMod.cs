/*
 * Draws the mod's settings window and runs a one-off connection test against the configured chat
 * endpoint. DoSettingsWindowContents resizes the host dialog, measures the content by drawing it
 * once off-screen, then draws it again inside a scroll view. DrawContent stacks six sections, each
 * writing straight into the shared settings object. Retry and timeout values pass through text
 * buffers that are seeded once and copied into the settings only when they parse within range. The
 * test button builds a small JSON body with the hand-written serializer, posts it with HttpClient
 * and reports the outcome through in-game messages.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using UnityEngine;
using Verse;

namespace SmartQuestGenerator
{
    public class SmartQuestGeneratorMod : Mod
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// Set once InitializeCache has copied the numbers into the buffers. It stays true for the
        /// life of the mod instance, so the buffers are not reseeded when the window is opened
        /// again.
        /// </summary>
        private bool cacheInitialized;

        /// <summary>
        /// Kept between frames so the scroll view remembers its offset; it is clamped each frame
        /// against the measured content height.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;

        /// <summary>
        /// Raw text of the retry box, kept apart from MaxRetries so that empty or out-of-range
        /// input stays visible while typing without changing the setting.
        /// </summary>
        private string cachedRetryBuffer = "";

        private string cachedTimeoutBuffer = "";

        public SmartQuestGeneratorMod(ModContentPack content)
            : base(content)
        {
        }

        private void InitializeCache(SmartQuestGeneratorSettings settings)
        {
            if (!cacheInitialized) {
                cachedRetryBuffer = settings.MaxRetries.ToString();
                cachedTimeoutBuffer = settings.TimeoutSeconds.ToString();
                cacheInitialized = true;
            }
        }

        public override string SettingsCategory()
        {
            // Label shown in the mod list: the content pack's name, or the assembly name when
            // Content is null, followed by a fixed version suffix.
            return (Content?.Name ?? GetType().Assembly.GetName().Name) + " v" + Version;
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            SmartQuestGeneratorSettings settings = SmartQuestGeneratorSettings.Get();
            if (settings == null) {
                return;
            }
            InitializeCache(settings);
            // Reconfigures the host dialog on every frame: it closes with the X button, can be
            // dragged, ignores Accept and outside clicks, and leaves input and camera movement
            // free behind it.
            Dialog_ModSettings settingsDialog = Find.WindowStack.WindowOfType<Dialog_ModSettings>();
            if (settingsDialog != null) {
                settingsDialog.doCloseX = true;
                settingsDialog.draggable = true;
                settingsDialog.closeOnAccept = false;
                settingsDialog.absorbInputAroundWindow = false;
                settingsDialog.preventCameraMotion = false;
                settingsDialog.closeOnClickedOutside = false;
                float windowWidth = 650f;
                float windowHeight = 700f;
                // Resizes to 650×700 and centres only when the size is off by more than a pixel,
                // so a window the user has dragged keeps its position. On a 1920×1080 screen it
                // lands at x 635, y 190.
                if (Mathf.Abs(settingsDialog.windowRect.width - windowWidth) > 1f || Mathf.Abs(settingsDialog.windowRect.height - windowHeight) > 1f) {
                    settingsDialog.windowRect.width = windowWidth;
                    settingsDialog.windowRect.height = windowHeight;
                    settingsDialog.windowRect.x = (UI.screenWidth - windowWidth) / 2f;
                    settingsDialog.windowRect.y = (UI.screenHeight - windowHeight) / 2f;
                }
            }
            // 16 pixels are reserved for the vertical scrollbar.
            float contentWidth = inRect.width - 16f;
            // The first pass draws the whole content into a 1×1 group far off-screen only to read
            // CurHeight, because BeginScrollView needs the full content height before anything
            // visible is drawn.
            GUI.BeginGroup(new Rect(-9999f, -9999f, 1f, 1f));
            Listing_Standard measureListing = new Listing_Standard();
            measureListing.Begin(new Rect(0f, 0f, contentWidth, 9999f));
            DrawContent(measureListing, settings);
            float contentHeight = measureListing.CurHeight;
            measureListing.End();
            GUI.EndGroup();
            // Largest valid offset. With 1100 px of content in a 650 px area it is 450, so an
            // older offset of 600 from taller content is cut back to 450. Content shorter than the
            // area gives 0.
            float maxScrollY = Mathf.Max(0f, contentHeight - inRect.height);
            if (scrollPosition.y > maxScrollY) {
                scrollPosition.y = maxScrollY;
            }
            Rect viewRect = new Rect(0f, 0f, contentWidth, contentHeight);
            // The second pass draws the same content for real, at the measured height, inside the
            // scroll view.
            scrollPosition = GUI.BeginScrollView(inRect, scrollPosition, viewRect);
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);
            DrawContent(listing, settings);
            listing.End();
            GUI.EndScrollView();
        }

        /// <summary>
        /// Sections are stacked top to bottom with 10 px gaps. Both passes call this method, so
        /// they measure and draw the same layout.
        /// </summary>
        private void DrawContent(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            DrawApiKeySection(listing, settings);
            listing.Gap(10f);
            DrawPresetSection(listing, settings);
            listing.Gap(10f);
            DrawModelSection(listing, settings);
            listing.Gap(10f);
            DrawAdvancedSection(listing, settings);
            listing.Gap(10f);
            DrawGameSettingsSection(listing, settings);
            listing.Gap(10f);
            DrawPromptSection(listing, settings);
        }

        private void DrawApiKeySection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("API密钥");
            listing.Gap(5f);
            Rect rowRect = listing.GetRect(24f);
            Widgets.Label(new Rect(rowRect.x, rowRect.y, 80f, rowRect.height), "API Key:");
            Rect fieldRect = new Rect(rowRect.x + 80f, rowRect.y, rowRect.width - 80f, rowRect.height);
            // TextField returns the edited string every frame and it is assigned straight back, so
            // typing updates ApiKey immediately.
            settings.ApiKey = Widgets.TextField(fieldRect, settings.ApiKey);
            // Font and colour are global GUI state. Each change is reset to Small and white
            // afterwards so later widgets are not drawn tiny and grey.
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(listing.GetRect(Text.LineHeight), "从硅基流动官网获取API密钥: https://cloud.siliconflow.cn");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        private void DrawPresetSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("快速配置");
            listing.Gap(5f);
            // Three equal buttons with two 5 px gaps fill the column. A 610 px column gives 200 px
            // buttons at x 0, 205 and 410.
            float buttonWidth = (listing.ColumnWidth - 10f) / 3f;
            Rect buttonRowRect = listing.GetRect(30f);
            // The active provider's button is tinted green and the others grey. A click applies
            // the preset at once, so the highlight moves on the next frame.
            GUI.color = settings.Provider == SQGAIProvider.SiliconFlow ? Color.green : Color.gray;
            if (Widgets.ButtonText(new Rect(buttonRowRect.x, buttonRowRect.y, buttonWidth, buttonRowRect.height), "硅基流动")) {
                settings.ApplyPreset(SQGAIProvider.SiliconFlow);
            }
            GUI.color = settings.Provider == SQGAIProvider.Local ? Color.green : Color.gray;
            if (Widgets.ButtonText(new Rect(buttonRowRect.x + buttonWidth + 5f, buttonRowRect.y, buttonWidth, buttonRowRect.height), "Ollama (本地)")) {
                settings.ApplyPreset(SQGAIProvider.Local);
            }
            GUI.color = settings.Provider == SQGAIProvider.Custom ? Color.green : Color.gray;
            if (Widgets.ButtonText(new Rect(buttonRowRect.x + (buttonWidth + 5f) * 2f, buttonRowRect.y, buttonWidth, buttonRowRect.height), "自定义API")) {
                settings.ApplyPreset(SQGAIProvider.Custom);
            }
            GUI.color = Color.white;
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect statusRect = listing.GetRect(Text.LineHeight);
            string status;
            // The status line follows Provider rather than BaseUrl, so after the address is edited
            // by hand it still shows the preset's address.
            switch (settings.Provider) {
                case SQGAIProvider.SiliconFlow:
                    status = "当前: 硅基流动 | 地址: https://api.siliconflow.cn/v1/chat/completions";
                    break;
                case SQGAIProvider.Local:
                    status = "当前: Ollama本地 | 地址: http://localhost:11434/v1/chat/completions";
                    break;
                case SQGAIProvider.Custom:
                    status = "当前: 自定义API | 请填写下方地址和模型";
                    break;
                default:
                    status = "未选择提供商";
                    break;
            }
            Widgets.Label(statusRect, status);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        private void DrawModelSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("API配置");
            listing.Gap(5f);
            Rect urlRowRect = listing.GetRect(24f);
            Widgets.Label(new Rect(urlRowRect.x, urlRowRect.y, 80f, urlRowRect.height), "API地址:");
            Rect urlFieldRect = new Rect(urlRowRect.x + 80f, urlRowRect.y, urlRowRect.width - 80f, urlRowRect.height);
            // Edits here override what ApplyPreset set without changing Provider.
            settings.BaseUrl = Widgets.TextField(urlFieldRect, settings.BaseUrl);
            Rect modelRowRect = listing.GetRect(24f);
            Widgets.Label(new Rect(modelRowRect.x, modelRowRect.y, 80f, modelRowRect.height), "模型名称:");
            Rect modelFieldRect = new Rect(modelRowRect.x + 80f, modelRowRect.y, modelRowRect.width - 80f, modelRowRect.height);
            settings.ModelName = Widgets.TextField(modelFieldRect, settings.ModelName);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect hintRect = listing.GetRect(Text.LineHeight);
            string hint;
            // Custom and None share the generic hint.
            switch (settings.Provider) {
                case SQGAIProvider.SiliconFlow:
                    hint = "硅基流动模型: Qwen/Qwen2.5-7B-Instruct, Qwen/Qwen2.5-72B-Instruct, deepseek-ai/DeepSeek-V2.5 等";
                    break;
                case SQGAIProvider.Local:
                    hint = "Ollama模型: llama3, qwen2, mistral 等（需先运行 ollama pull 模型名）";
                    break;
                default:
                    hint = "请输入服务商提供的模型名称";
                    break;
            }
            Widgets.Label(hintRect, hint);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            Rect testRowRect = listing.GetRect(28f);
            if (Widgets.ButtonText(new Rect(testRowRect.x, testRowRect.y, 100f, testRowRect.height), "测试连接")) {
                // Starts the async test without waiting for it. The draw call returns at once, and
                // results arrive later as messages.
                TestConnection(settings);
            }
        }

        private void DrawAdvancedSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("高级设置");
            listing.Gap(5f);
            Rect retryRowRect = listing.GetRect(24f);
            Widgets.Label(new Rect(retryRowRect.x, retryRowRect.y, 100f, retryRowRect.height), "最大重试次数:");
            Rect retryFieldRect = new Rect(retryRowRect.x + 100f, retryRowRect.y, 60f, retryRowRect.height);
            cachedRetryBuffer = Widgets.TextField(retryFieldRect, cachedRetryBuffer);
            // The setting changes only for whole numbers from 1 to 20. "25" or "abc" stays in the
            // box while MaxRetries keeps its last valid value; "5" sets it to 5.
            if (int.TryParse(cachedRetryBuffer, out var retries) && retries >= 1 && retries <= 20) {
                settings.MaxRetries = retries;
            }
            Widgets.Label(new Rect(retryRowRect.x + 165f, retryRowRect.y, 300f, retryRowRect.height), "(1-20次，生成失败后自动重试)");
            Rect timeoutRowRect = listing.GetRect(24f);
            Widgets.Label(new Rect(timeoutRowRect.x, timeoutRowRect.y, 100f, timeoutRowRect.height), "超时时间(秒):");
            Rect timeoutFieldRect = new Rect(timeoutRowRect.x + 100f, timeoutRowRect.y, 60f, timeoutRowRect.height);
            cachedTimeoutBuffer = Widgets.TextField(timeoutFieldRect, cachedTimeoutBuffer);
            // Same rule with a 10 to 300 range: "9" is ignored and "60" sets 60 seconds.
            if (int.TryParse(cachedTimeoutBuffer, out var timeoutSeconds) && timeoutSeconds >= 10 && timeoutSeconds <= 300) {
                settings.TimeoutSeconds = timeoutSeconds;
            }
            Widgets.Label(new Rect(timeoutRowRect.x + 165f, timeoutRowRect.y, 300f, timeoutRowRect.height), "(10-300秒)");
        }

        private void DrawGameSettingsSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("游戏设置");
            listing.Gap(5f);
            Rect debugRowRect = listing.GetRect(24f);
            // The ref lets CheckboxLabeled flip the field on the frame it is clicked.
            Widgets.CheckboxLabeled(new Rect(debugRowRect.x, debugRowRect.y, 300f, debugRowRect.height), "调试模式", ref settings.DebugMode);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(listing.GetRect(Text.LineHeight), "打开：手动生成任务 | 关闭：自动检测并生成任务链");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            listing.Gap(5f);
            Rect lockFateRowRect = listing.GetRect(24f);
            Widgets.CheckboxLabeled(new Rect(lockFateRowRect.x, lockFateRowRect.y, 300f, lockFateRowRect.height), "锁定命运", ref settings.LockFate);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(listing.GetRect(Text.LineHeight), "勾选后，无论如何，殖民者不会离开殖民地");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        private void DrawPromptSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("自定义提示词");
            listing.Gap(5f);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(listing.GetRect(Text.LineHeight * 4f), "可用占位符:\n{colonist}（殖民者名）, {partner}（伙伴名）\n{personality}（殖民者人格）, {partner_personality}（伙伴人格）\n{relation}（关系信息）, {extra_info}（额外信息：伙伴的秘密和结局）");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            Rect promptRowRect = listing.GetRect(180f);
            Rect promptBoxRect = new Rect(promptRowRect.x + 5f, promptRowRect.y + 5f, promptRowRect.width - 10f, 170f);
            Widgets.DrawBoxSolid(promptBoxRect, new Color(0.2f, 0.2f, 0.2f));
            // An empty CustomPrompt shows DefaultPrompt, and the next line stores whatever the box
            // holds. After the first frame the field therefore holds the default text instead of
            // staying empty.
            string prompt = string.IsNullOrEmpty(settings.CustomPrompt) ? SmartQuestGeneratorSettings.DefaultPrompt : settings.CustomPrompt;
            settings.CustomPrompt = Widgets.TextArea(promptBoxRect, prompt);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect resetRowRect = listing.GetRect(Text.LineHeight);
            // Reset writes the default text itself rather than clearing the field.
            if (Widgets.ButtonText(new Rect(resetRowRect.x, resetRowRect.y, 100f, resetRowRect.height), "重置为默认")) {
                settings.CustomPrompt = SmartQuestGeneratorSettings.DefaultPrompt;
            }
            // Counts as custom only when the text differs from the default after trimming, so
            // whitespace added at either end still reads as the default.
            bool isCustomPrompt = !string.IsNullOrEmpty(settings.CustomPrompt) && settings.CustomPrompt.Trim() != SmartQuestGeneratorSettings.DefaultPrompt.Trim();
            GUI.color = isCustomPrompt ? Color.green : Color.gray;
            Widgets.Label(new Rect(resetRowRect.x + 110f, resetRowRect.y, 200f, resetRowRect.height), isCustomPrompt ? "(使用自定义提示词)" : "(使用默认提示词)");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Runs as async void from a button handler. The first await hands control back to the UI,
        /// and exceptions raised inside the try block are shown as a message.
        /// </summary>
        private async void TestConnection(SmartQuestGeneratorSettings settings)
        {
            // Checks the same two fields as IsValid but ignores Provider, so a test can run while
            // Provider is None.
            if (string.IsNullOrWhiteSpace(settings.ApiKey)) {
                Messages.Message("请先输入API密钥", MessageTypeDefOf.RejectInput, historical: true);
                return;
            }
            if (string.IsNullOrWhiteSpace(settings.BaseUrl)) {
                Messages.Message("请先填写API地址", MessageTypeDefOf.RejectInput, historical: true);
                return;
            }
            Messages.Message("正在测试连接...", MessageTypeDefOf.TaskCompletion, historical: true);
            try {
                using (HttpClient client = new HttpClient()) {
                    // A fixed 30-second limit, independent of TimeoutSeconds. Going over it
                    // throws, which lands in the catch block.
                    client.Timeout = TimeSpan.FromSeconds(30.0);
                    // Minimal chat-completions request. With Local selected and a blank model the
                    // body is
                    // {"model":"llama3","messages":[{"role":"user","content":"Hi"}],"max_tokens":10}.
                    var payload = new Dictionary<string, object> {
                        { "model", settings.GetModel() },
                        { "messages", new List<object> {
                            new Dictionary<string, object> {
                                { "role", "user" },
                                { "content", "Hi" }
                            }
                        } },
                        { "max_tokens", 10 }
                    };
                    StringContent content = new StringContent(SerializeDict(payload), Encoding.UTF8, "application/json");
                    // The key is sent as a Bearer Authorization header on every test request,
                    // whatever the provider.
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiKey);
                    HttpResponseMessage response = await client.PostAsync(settings.BaseUrl, content);
                    string body = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode) {
                        Messages.Message("连接成功！模型响应正常。", MessageTypeDefOf.PositiveEvent, historical: true);
                        return;
                    }
                    // A failed status shows the status code plus at most the first 200 characters
                    // of the body. Math.Min keeps Substring in range for shorter bodies.
                    Messages.Message($"连接失败: {response.StatusCode}\n{body.Substring(0, Math.Min(200, body.Length))}", MessageTypeDefOf.NegativeEvent, historical: true);
                }
            } catch (Exception ex) {
                // Network failures, malformed URLs and timeouts all end here, and only the
                // exception message is shown.
                Messages.Message("连接失败: " + ex.Message, MessageTypeDefOf.NegativeEvent, historical: true);
            }
        }

        /// <summary>
        /// Writes top-level pairs as "key":value separated by commas and hands each value to
        /// SerializeValue. An empty dictionary gives {}.
        /// </summary>
        private string SerializeDict(Dictionary<string, object> dict)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            bool first = true;
            foreach (KeyValuePair<string, object> item in dict) {
                if (!first) {
                    stringBuilder.Append(",");
                }
                first = false;
                stringBuilder.Append("\"" + item.Key + "\":");
                stringBuilder.Append(SerializeValue(item.Value));
            }
            stringBuilder.Append("}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Recursive value writer. Null, strings, bools, numbers, List&lt;object&gt; and the two
        /// dictionary types get JSON forms, and any other value falls back to its ToString text as
        /// a quoted string.
        /// </summary>
        private string SerializeValue(object value)
        {
            if (value == null) {
                return "null";
            }
            switch (value) {
                case string _:
                    return "\"" + EscapeJson(value.ToString()) + "\"";
                case bool _:
                    // bool.ToString gives True or False, which are lowered to JSON's true and
                    // false.
                    return value.ToString().ToLower();
                case int _:
                case long _:
                case float _:
                case double _:
                    // Swaps a comma decimal separator from the current culture for a dot, so 0.5
                    // printed as "0,5" becomes 0.5. Integers pass through unchanged.
                    return value.ToString().Replace(",", ".");
            }
            if (value is List<object> list) {
                List<string> items = new List<string>();
                foreach (object item in list) {
                    items.Add(SerializeValue(item));
                }
                return "[" + string.Join(",", items) + "]";
            }
            if (value is Dictionary<string, object> dictionary) {
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<string, object> pair in dictionary) {
                    pairs.Add("\"" + pair.Key + "\":" + SerializeValue(pair.Value));
                }
                return "{" + string.Join(",", pairs) + "}";
            }
            // Interpolation turns each key into text, so non-string keys appear as their ToString
            // output.
            if (value is Dictionary<object, object> objectDictionary) {
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<object, object> pair in objectDictionary) {
                    pairs.Add($"\"{pair.Key}\":{SerializeValue(pair.Value)}");
                }
                return "{" + string.Join(",", pairs) + "}";
            }
            return "\"" + EscapeJson(value.ToString()) + "\"";
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added by the later replacements
        /// are not doubled again; C:\a"b becomes C:\\a\"b. Null or empty input gives an empty
        /// string, which SerializeValue then wraps as "".
        /// </summary>
        private string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) {
                return "";
            }
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }
    }
}
