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
            return (Content?.Name ?? GetType().Assembly.GetName().Name) + " v" + "1.0.0";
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
            Dialog_ModSettings dialog_ModSettings = Find.WindowStack.WindowOfType<Dialog_ModSettings>();
            if (dialog_ModSettings != null) {
                dialog_ModSettings.doCloseX = true;
                dialog_ModSettings.draggable = true;
                dialog_ModSettings.closeOnAccept = false;
                dialog_ModSettings.absorbInputAroundWindow = false;
                dialog_ModSettings.preventCameraMotion = false;
                dialog_ModSettings.closeOnClickedOutside = false;
                float num = 650f;
                float num2 = 700f;
                // Resizes to 650×700 and centres only when the size is off by more than a pixel,
                // so a window the user has dragged keeps its position. On a 1920×1080 screen it
                // lands at x 635, y 190.
                if (Mathf.Abs(dialog_ModSettings.windowRect.width - num) > 1f || Mathf.Abs(dialog_ModSettings.windowRect.height - num2) > 1f) {
                    dialog_ModSettings.windowRect.width = num;
                    dialog_ModSettings.windowRect.height = num2;
                    dialog_ModSettings.windowRect.x = (UI.screenWidth - num) / 2f;
                    dialog_ModSettings.windowRect.y = (UI.screenHeight - num2) / 2f;
                }
            }
            // 16 pixels are reserved for the vertical scrollbar.
            float num3 = inRect.width - 16f;
            float num4 = 0f;
            // The first pass draws the whole content into a 1×1 group far off-screen only to read
            // CurHeight, because BeginScrollView needs the full content height before anything
            // visible is drawn.
            GUI.BeginGroup(new Rect(-9999f, -9999f, 1f, 1f));
            Listing_Standard listing_Standard = new Listing_Standard();
            Rect rect = new Rect(0f, 0f, num3, 9999f);
            listing_Standard.Begin(rect);
            DrawContent(listing_Standard, settings);
            num4 = listing_Standard.CurHeight;
            listing_Standard.End();
            GUI.EndGroup();
            // Largest valid offset. With 1100 px of content in a 650 px area it is 450, so an
            // older offset of 600 from taller content is cut back to 450. Content shorter than the
            // area gives 0.
            float num5 = Mathf.Max(0f, num4 - inRect.height);
            if (scrollPosition.y > num5) {
                scrollPosition.y = num5;
            }
            Rect rect2 = new Rect(0f, 0f, num3, num4);
            // The second pass draws the same content for real, at the measured height, inside the
            // scroll view.
            scrollPosition = GUI.BeginScrollView(inRect, scrollPosition, rect2);
            Listing_Standard listing_Standard2 = new Listing_Standard();
            listing_Standard2.Begin(rect2);
            DrawContent(listing_Standard2, settings);
            listing_Standard2.End();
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
            Rect rect = listing.GetRect(24f);
            Widgets.Label(new Rect(rect.x, rect.y, 80f, rect.height), "API Key:");
            Rect rect2 = new Rect(rect.x + 80f, rect.y, rect.width - 80f, rect.height);
            // TextField returns the edited string every frame and it is assigned straight back, so
            // typing updates ApiKey immediately.
            settings.ApiKey = Widgets.TextField(rect2, settings.ApiKey);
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
            float num = (listing.ColumnWidth - 10f) / 3f;
            Rect rect = listing.GetRect(30f);
            // The active provider's button is tinted green and the others grey. A click applies
            // the preset at once, so the highlight moves on the next frame.
            GUI.color = ((settings.Provider == SQGAIProvider.SiliconFlow) ? Color.green : Color.gray);
            if (Widgets.ButtonText(new Rect(rect.x, rect.y, num, rect.height), "硅基流动")) {
                settings.ApplyPreset(SQGAIProvider.SiliconFlow);
            }
            GUI.color = ((settings.Provider == SQGAIProvider.Local) ? Color.green : Color.gray);
            if (Widgets.ButtonText(new Rect(rect.x + num + 5f, rect.y, num, rect.height), "Ollama (本地)")) {
                settings.ApplyPreset(SQGAIProvider.Local);
            }
            GUI.color = ((settings.Provider == SQGAIProvider.Custom) ? Color.green : Color.gray);
            if (Widgets.ButtonText(new Rect(rect.x + (num + 5f) * 2f, rect.y, num, rect.height), "自定义API")) {
                settings.ApplyPreset(SQGAIProvider.Custom);
            }
            GUI.color = Color.white;
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect rect2 = listing.GetRect(Text.LineHeight);
            string text;
            // The status line follows Provider rather than BaseUrl, so after the address is edited
            // by hand it still shows the preset's address.
            switch (settings.Provider) {
                case SQGAIProvider.SiliconFlow:
                    text = "当前: 硅基流动 | 地址: https://api.siliconflow.cn/v1/chat/completions";
                    break;
                case SQGAIProvider.Local:
                    text = "当前: Ollama本地 | 地址: http://localhost:11434/v1/chat/completions";
                    break;
                case SQGAIProvider.Custom:
                    text = "当前: 自定义API | 请填写下方地址和模型";
                    break;
                default:
                    text = "未选择提供商";
                    break;
            }
            Widgets.Label(rect2, text);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        private void DrawModelSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("API配置");
            listing.Gap(5f);
            Rect rect = listing.GetRect(24f);
            Widgets.Label(new Rect(rect.x, rect.y, 80f, rect.height), "API地址:");
            Rect rect2 = new Rect(rect.x + 80f, rect.y, rect.width - 80f, rect.height);
            // Edits here override what ApplyPreset set without changing Provider.
            settings.BaseUrl = Widgets.TextField(rect2, settings.BaseUrl);
            Rect rect3 = listing.GetRect(24f);
            Widgets.Label(new Rect(rect3.x, rect3.y, 80f, rect3.height), "模型名称:");
            Rect rect4 = new Rect(rect3.x + 80f, rect3.y, rect3.width - 80f, rect3.height);
            settings.ModelName = Widgets.TextField(rect4, settings.ModelName);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect rect5 = listing.GetRect(Text.LineHeight);
            string text;
            // Custom and None share the generic hint.
            switch (settings.Provider) {
                case SQGAIProvider.SiliconFlow:
                    text = "硅基流动模型: Qwen/Qwen2.5-7B-Instruct, Qwen/Qwen2.5-72B-Instruct, deepseek-ai/DeepSeek-V2.5 等";
                    break;
                case SQGAIProvider.Local:
                    text = "Ollama模型: llama3, qwen2, mistral 等（需先运行 ollama pull 模型名）";
                    break;
                default:
                    text = "请输入服务商提供的模型名称";
                    break;
            }
            Widgets.Label(rect5, text);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            Rect rect6 = listing.GetRect(28f);
            if (Widgets.ButtonText(new Rect(rect6.x, rect6.y, 100f, rect6.height), "测试连接")) {
                // Starts the async test without waiting for it. The draw call returns at once, and
                // results arrive later as messages.
                TestConnection(settings);
            }
        }

        private void DrawAdvancedSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("高级设置");
            listing.Gap(5f);
            Rect rect = listing.GetRect(24f);
            Widgets.Label(new Rect(rect.x, rect.y, 100f, rect.height), "最大重试次数:");
            Rect rect2 = new Rect(rect.x + 100f, rect.y, 60f, rect.height);
            cachedRetryBuffer = Widgets.TextField(rect2, cachedRetryBuffer);
            // The setting changes only for whole numbers from 1 to 20. "25" or "abc" stays in the
            // box while MaxRetries keeps its last valid value; "5" sets it to 5.
            if (int.TryParse(cachedRetryBuffer, out var result) && result >= 1 && result <= 20) {
                settings.MaxRetries = result;
            }
            Widgets.Label(new Rect(rect.x + 165f, rect.y, 300f, rect.height), "(1-20次，生成失败后自动重试)");
            Rect rect3 = listing.GetRect(24f);
            Widgets.Label(new Rect(rect3.x, rect3.y, 100f, rect3.height), "超时时间(秒):");
            Rect rect4 = new Rect(rect3.x + 100f, rect3.y, 60f, rect3.height);
            cachedTimeoutBuffer = Widgets.TextField(rect4, cachedTimeoutBuffer);
            // Same rule with a 10 to 300 range: "9" is ignored and "60" sets 60 seconds.
            if (int.TryParse(cachedTimeoutBuffer, out var result2) && result2 >= 10 && result2 <= 300) {
                settings.TimeoutSeconds = result2;
            }
            Widgets.Label(new Rect(rect3.x + 165f, rect3.y, 300f, rect3.height), "(10-300秒)");
        }

        private void DrawGameSettingsSection(Listing_Standard listing, SmartQuestGeneratorSettings settings)
        {
            listing.Label("游戏设置");
            listing.Gap(5f);
            Rect rect = listing.GetRect(24f);
            // The ref lets CheckboxLabeled flip the field on the frame it is clicked.
            Widgets.CheckboxLabeled(new Rect(rect.x, rect.y, 300f, rect.height), "调试模式", ref settings.DebugMode);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(listing.GetRect(Text.LineHeight), "打开：手动生成任务 | 关闭：自动检测并生成任务链");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            listing.Gap(5f);
            Rect rect2 = listing.GetRect(24f);
            Widgets.CheckboxLabeled(new Rect(rect2.x, rect2.y, 300f, rect2.height), "锁定命运", ref settings.LockFate);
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
            Rect rect = listing.GetRect(180f);
            Rect rect2 = new Rect(rect.x + 5f, rect.y + 5f, rect.width - 10f, 170f);
            Widgets.DrawBoxSolid(rect2, new Color(0.2f, 0.2f, 0.2f));
            // An empty CustomPrompt shows DefaultPrompt, and the next line stores whatever the box
            // holds. After the first frame the field therefore holds the default text instead of
            // staying empty.
            string text = (string.IsNullOrEmpty(settings.CustomPrompt) ? SmartQuestGeneratorSettings.DefaultPrompt : settings.CustomPrompt);
            settings.CustomPrompt = Widgets.TextArea(rect2, text);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Rect rect3 = listing.GetRect(Text.LineHeight);
            // Reset writes the default text itself rather than clearing the field.
            if (Widgets.ButtonText(new Rect(rect3.x, rect3.y, 100f, rect3.height), "重置为默认")) {
                settings.CustomPrompt = SmartQuestGeneratorSettings.DefaultPrompt;
            }
            // Counts as custom only when the text differs from the default after trimming, so
            // whitespace added at either end still reads as the default.
            bool flag = !string.IsNullOrEmpty(settings.CustomPrompt) && settings.CustomPrompt.Trim() != SmartQuestGeneratorSettings.DefaultPrompt.Trim();
            GUI.color = ((!flag) ? Color.gray : Color.green);
            Widgets.Label(new Rect(rect3.x + 110f, rect3.y, 200f, rect3.height), flag ? "(使用自定义提示词)" : "(使用默认提示词)");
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
                    var payload = new System.Collections.Generic.Dictionary<string, object> {
                        { "model", settings.GetModel() },
                        { "messages", new System.Collections.Generic.List<object> {
                            new System.Collections.Generic.Dictionary<string, object> {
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
                    string text = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode) {
                        Messages.Message("连接成功！模型响应正常。", MessageTypeDefOf.PositiveEvent, historical: true);
                        return;
                    }
                    // A failed status shows the status code plus at most the first 200 characters
                    // of the body. Math.Min keeps Substring in range for shorter bodies.
                    Messages.Message($"连接失败: {response.StatusCode}\n{text.Substring(0, Math.Min(200, text.Length))}", MessageTypeDefOf.NegativeEvent, historical: true);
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
        private string SerializeDict(System.Collections.Generic.Dictionary<string, object> dict)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            bool flag = true;
            foreach (System.Collections.Generic.KeyValuePair<string, object> item in dict) {
                if (!flag) {
                    stringBuilder.Append(",");
                }
                flag = false;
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
            if (value is System.Collections.Generic.List<object> list) {
                System.Collections.Generic.List<string> list2 = new System.Collections.Generic.List<string>();
                foreach (object item in list) {
                    list2.Add(SerializeValue(item));
                }
                return "[" + string.Join(",", list2) + "]";
            }
            if (value is System.Collections.Generic.Dictionary<string, object> dictionary) {
                System.Collections.Generic.List<string> list3 = new System.Collections.Generic.List<string>();
                foreach (System.Collections.Generic.KeyValuePair<string, object> item2 in dictionary) {
                    list3.Add("\"" + item2.Key + "\":" + SerializeValue(item2.Value));
                }
                return "{" + string.Join(",", list3) + "}";
            }
            // Interpolation turns each key into text, so non-string keys appear as their ToString
            // output.
            if (value is System.Collections.Generic.Dictionary<object, object> dictionary2) {
                System.Collections.Generic.List<string> list4 = new System.Collections.Generic.List<string>();
                foreach (System.Collections.Generic.KeyValuePair<object, object> item3 in dictionary2) {
                    list4.Add($"\"{item3.Key}\":{SerializeValue(item3.Value)}");
                }
                return "{" + string.Join(",", list4) + "}";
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
