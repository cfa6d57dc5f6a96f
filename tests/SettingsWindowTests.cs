/*
 * Drives the mod's settings dialog through simulated input and checks the settings object it
 * edits: section headings, presets, number validation, the custom prompt, persistence across a
 * reload, and the connection test against a local chat server. Each test reloads the mod first, so
 * settings start from their loaded values. It then opens the dialog with OpenSettings and removes
 * it from the window stack at the end, and closing the dialog is what writes the settings.
 */
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class SettingsWindowTests
    {
        /// <summary>
        /// Wraps the mod in the game's settings dialog and pushes it onto the window stack so that
        /// UIInput frames draw it.
        /// </summary>
        private static Dialog_ModSettings OpenSettings()
        {
            var dialog = new Dialog_ModSettings(LoadedModManager.GetMod<SmartQuestGeneratorMod>());
            Find.WindowStack.Add(dialog);
            return dialog;
        }

        // J2: the player edits every section of the settings window; closing writes them and a fresh load reads them back.
        [Fact]
        public void SettingsWindowEditsEachSectionAndClosingWritesThemForTheNextLoad()
        {
            TestHost.LoadMod();
            var settings = SmartQuestGeneratorSettings.Get();
            var dialog = OpenSettings();
            UIInput.Frame();
            // Every heading must already be drawn in the first frame, before any input.
            foreach (var section in new[] { "API密钥", "快速配置", "API配置", "高级设置", "游戏设置", "自定义提示词" })
                Assert.Contains(section, UIInput.Drawn);

            UIInput.Type("API Key:", "sk-mine");
            // The Ollama preset fills in the address and model asserted below.
            UIInput.Click("Ollama (本地)");
            UIInput.Type("最大重试次数:", "5");
            UIInput.Type("超时时间(秒):", "60");
            // The clicks flip the two checkboxes; the asserts expect debug mode off and locked
            // fate on afterwards.
            UIInput.Click("调试模式");
            UIInput.Click("锁定命运");
            UIInput.Type("可用占位符:", "为{colonist}和{partner}写五个任务");
            UIInput.Frame();
            Assert.Equal(SQGAIProvider.Local, settings.Provider);
            Assert.Equal("http://localhost:11434/v1/chat/completions", settings.BaseUrl);
            Assert.Equal("llama3", settings.ModelName);
            Assert.Equal((5, 60), (settings.MaxRetries, settings.TimeoutSeconds));
            Assert.False(settings.DebugMode);
            Assert.True(settings.LockFate);
            Assert.Equal("为{colonist}和{partner}写五个任务", settings.CustomPrompt);
            // A further frame draws the label that marks the prompt as custom.
            UIInput.Frame();
            Assert.Contains("(使用自定义提示词)", UIInput.Drawn);

            // Switching to the custom provider after Ollama, the typed address and model are what
            // must survive the reload.
            UIInput.Click("自定义API");
            UIInput.Type("API地址:", "http://127.0.0.1:1/v1/chat/completions");
            UIInput.Type("模型名称:", "my-model");
            UIInput.Frame();
            // Closing the dialog writes the settings.
            Find.WindowStack.TryRemove(dialog);

            // LoadMod creates a new settings instance, checked with NotSame, so the equal values
            // come from what was written.
            LoadedModManager.LoadMod(TestHost.RepoRoot, typeof(SmartQuestGeneratorMod).Assembly);
            var loaded = SmartQuestGeneratorSettings.Get();
            Assert.NotSame(settings, loaded);
            Assert.Equal(("sk-mine", SQGAIProvider.Custom, "http://127.0.0.1:1/v1/chat/completions", "my-model"),
                (loaded.ApiKey, loaded.Provider, loaded.BaseUrl, loaded.ModelName));
            Assert.Equal((5, 60, false, true, settings.CustomPrompt),
                (loaded.MaxRetries, loaded.TimeoutSeconds, loaded.DebugMode, loaded.LockFate, loaded.CustomPrompt));
        }

        [Fact]
        public void NumberBoxesTakeOnlyWholeNumbersInRangeAndResetRestoresTheDefaultPrompt()
        {
            TestHost.LoadMod();
            var settings = SmartQuestGeneratorSettings.Get();
            var dialog = OpenSettings();
            // None of these pairs is taken: 25 and 0 retries, 9 and 301 seconds, text, a fraction
            // and blanks all leave the values at 10 and 120.
            foreach (var (retries, timeout) in new[] { ("25", "9"), ("abc", "301"), ("0", "2.5"), ("", "") })
            {
                UIInput.Type("最大重试次数:", retries);
                UIInput.Type("超时时间(秒):", timeout);
                UIInput.Frame();
                Assert.Equal((10, 120), (settings.MaxRetries, settings.TimeoutSeconds));
            }
            // 20 and 10 are accepted, so they lie inside the ranges that 25, 0, 9 and 301 fall
            // outside.
            UIInput.Type("最大重试次数:", "20");
            UIInput.Type("超时时间(秒):", "10");
            UIInput.Frame();
            Assert.Equal((20, 10), (settings.MaxRetries, settings.TimeoutSeconds));

            Assert.Equal(SmartQuestGeneratorSettings.DefaultPrompt, settings.CustomPrompt);
            UIInput.Type("可用占位符:", "别的提示词");
            UIInput.Frame();
            // Reset puts back DefaultPrompt after another prompt was typed.
            UIInput.Click("重置为默认");
            UIInput.Frame();
            Assert.Equal(SmartQuestGeneratorSettings.DefaultPrompt, settings.CustomPrompt);
            Assert.Contains("(使用默认提示词)", UIInput.Drawn);
            Find.WindowStack.TryRemove(dialog);
        }

        // J3: 测试连接 posts to the configured address with the key and reports through messages.
        [Fact]
        public void TestConnectionReachesTheChatServerWithTheKey()
        {
            TestHost.LoadMod();
            // The local server accepts only the key given here.
            using var server = TestHost.StartChatServer(TestHost.ReplyFile, "sk-right");
            var settings = SmartQuestGeneratorSettings.Get();
            // The custom preset is applied before the key and address are set, so those values are
            // the ones used.
            settings.ApplyPreset(SQGAIProvider.Custom);
            (settings.ApiKey, settings.BaseUrl) = ("sk-right", server.Address);
            var dialog = OpenSettings();
            // Taking the message count before the click lets WaitForMessage look only at messages
            // posted after it.
            int before = Messages.Snapshot().Count;
            UIInput.Click("测试连接");
            UIInput.Frame();
            Assert.Equal("连接成功！模型响应正常。", TestHost.WaitForMessage("连接", before));
            Find.WindowStack.TryRemove(dialog);
        }

        [Fact]
        public void TestConnectionReportsAWrongKeyAnUnreachableServerAndMissingFields()
        {
            TestHost.LoadMod();
            var settings = SmartQuestGeneratorSettings.Get();
            var dialog = OpenSettings();
            // Sets the key and address, clicks the test button, and waits for a new message
            // starting with the prefix.
            string Press(string key, string address, string prefix)
            {
                (settings.ApiKey, settings.BaseUrl) = (key, address);
                int before = Messages.Snapshot().Count;
                UIInput.Click("测试连接");
                UIInput.Frame();
                return TestHost.WaitForMessage(prefix, before);
            }

            string unreachable;
            // Against a running server that expects another key, the reply is an Unauthorized
            // failure quoting the server's error text.
            using (var server = TestHost.StartChatServer(TestHost.ReplyFile, "sk-right"))
            {
                var rejected = Press("sk-wrong", server.Address, "连接");
                Assert.StartsWith("连接失败: Unauthorized\n", rejected);
                Assert.Contains("Invalid API key", rejected);
                unreachable = server.Address;
            }
            // Once the using block has disposed the server, its address refuses connections.
            var refused = Press("sk-right", unreachable, "连接");
            Assert.StartsWith("连接失败: ", refused);
            Assert.Contains("refused", refused);

            // A key of one space counts as missing, and an empty address is reported without
            // reaching any server.
            Assert.NotNull(Press(" ", unreachable, "请先输入API密钥"));
            Assert.NotNull(Press("sk-right", "", "请先填写API地址"));
            Find.WindowStack.TryRemove(dialog);
        }
    }
}
