/*
 * Tests the side-quest chain driven from the persona editor. StartGame opens a new game whose chat
 * settings point at a server started on a reply file, and Generate clicks the editor's button,
 * draws a frame and ticks until the first quest is placed. Other tests call
 * SideQuestSystem.ParseAIResponse and ValidateQuestData directly on the reply file's JSON, edited
 * through Edited to cover fenced or wrapped replies, loose type names and missing fields. Clicks
 * are only queued by UIInput and take effect in the next UIInput.Frame, which is why each click is
 * followed by a frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using ChatServer;
using RimTalk.Data;
using RimTalk.UI;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class QuestChainGenerationTests
    {
        /// <summary>A new game with 阿明 and 小雪 (opinion of her as given), the settings pointing at the server, and 阿明's persona editor open.</summary>
        private static (Pawn colonist, Pawn partner, PersonaEditorWindow editor) StartGame(ChatCompletionsServer server, int opinion = 80)
        {
            // The opinion of 80 clears the 65-point partner threshold; the refusal test passes 64
            // to fall just short.
            var (colonist, partner) = TestHost.NewGame(opinion);
            TestHost.UseChatServer(server);
            PersonaService.SetPersonality(colonist, "沉默寡言的老兵。");
            PersonaService.SetPersonality(partner, "温柔而固执的医生。");
            var editor = new PersonaEditorWindow(colonist);
            Find.WindowStack.Add(editor);
            return (colonist, partner, editor);
        }

        /// <summary>Presses 生成支线任务 (unless already pressed) and ticks until the queued chain has placed its first quest.</summary>
        private static ActiveQuest Generate(bool press = true)
        {
            // The click is only queued; the frame after it draws the editor, which delivers the
            // click to its button.
            if (press) UIInput.Click("生成支线任务");
            UIInput.Frame();
            return TestHost.TickUntilFirstQuest();
        }

        // J4: 生成支线任务 queries the chat server and the next tick places the first quest of the parsed chain.
        [Fact]
        public void GenerateButtonTurnsTheServersReplyIntoAChainWhoseFirstQuestGetsASite()
        {
            using var server = TestHost.StartChatServer(TestHost.ReplyFile);
            var (colonist, _, editor) = StartGame(server);
            var quest = Generate();

            // LastRequest holds the body the server last received, so the model name and prompt
            // below are exactly what the mod sent.
            var request = JsonNode.Parse(server.LastRequest);
            Assert.Equal("test-model", (string)request["model"]);
            var prompt = (string)request["messages"][0]["content"];
            Assert.Contains("沉默寡言的老兵。", prompt);
            // The partner's persona must appear under a heading naming her, with a newline before
            // the text.
            Assert.Contains("【小雪的人格】：\n温柔而固执的医生。", prompt);

            var data = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist);
            // The five types must keep the order they have in the reply file.
            Assert.Equal(new[] { SideQuestType.GatherResource, SideQuestType.AttackLocation, SideQuestType.RescueMedical, SideQuestType.ReachLocation, SideQuestType.RescueSocial },
                data.SideQuests.Select(q => q.Type));
            // The high-completion ending keeps the colonist in the colony and the low-completion
            // one does not.
            Assert.Equal((true, false), (data.EndingTask.HighCompletion.StayInColony, data.EndingTask.LowCompletion.StayInColony));

            Assert.Equal(("阿明 - 搜集资源", SideQuestType.GatherResource, "阿明", "小雪"), (quest.QuestName, quest.QuestType, quest.ColonistName, quest.PartnerName));
            Assert.Contains(data.SideQuests[0].Task, quest.QuestDescription);
            Assert.True(quest.QuestSite.Spawned);
            Assert.True(quest.QuestSite.GetComponent<TimeoutComp>().Active);
            // Single() also proves that placing the first quest sent exactly one letter.
            Assert.Equal("新支线任务已开启: 阿明 - 搜集资源", Find.LetterStack.LettersListForReading.Single().label);

            UIInput.Frame();
            // With a chain present, the button is redrawn under this label instead of 生成支线任务.
            Assert.Contains("已有任务链", UIInput.Drawn);
            UIInput.Click("已有任务链");
            UIInput.Frame();
            Thread.Sleep(200);
            // The sleep and 60 ticks leave time for anything the second click might have started;
            // still having exactly one active quest shows it started no new chain.
            Host.Tick(60);
            Assert.Single(QuestManager.Instance.ActiveQuests);
            editor.Close();
        }

        [Fact]
        public void NoPartnerAt65IsRefusedAndAReplyThatIsNotJsonFallsBackAfterTheLastRetry()
        {
            var replyFile = Path.GetTempFileName();
            File.WriteAllText(replyFile, "抱歉，我现在无法生成任务。");
            using var server = TestHost.StartChatServer(replyFile);
            // The opinion of 64 is one point below the 65 named in the refusal message.
            var (colonist, partner, editor) = StartGame(server, 64);
            // Messages are counted before the click so that the wait below only looks at ones
            // posted after it.
            int before = Messages.Snapshot().Count;
            UIInput.Click("生成支线任务");
            UIInput.Frame();
            Assert.Equal("阿明没有足够亲密的关系人（需65点以上好感度）", TestHost.WaitForMessage("阿明", before));

            // Exactly 65 is accepted, so the threshold is inclusive.
            colonist.relations.SetBaseOpinion(partner, 65);
            // With two retries, two parse-failure warnings are expected, one per attempt, before
            // the fallback data is used.
            SmartQuestGeneratorSettings.Get().MaxRetries = 2;
            int warnings = Log.Warnings.Count;
            UIInput.Click("生成支线任务");
            UIInput.Frame();
            // The first frame delivers the click and the second draws the button again, which by
            // then reads 生成中... while the request is pending.
            UIInput.Frame();
            Assert.Contains("生成中...", UIInput.Drawn);
            // The click was already made above, so Generate only draws and ticks.
            var quest = Generate(press: false);
            // Skip(warnings) ignores warnings logged before this attempt, so the count covers only
            // its retries.
            Assert.Equal(2, Log.Warnings.Skip(warnings).Count(w => w.Contains("AI响应解析失败")));
            Assert.Contains("[SmartQuestGenerator] AI生成失败，使用默认任务数据", Log.Warnings.Skip(warnings));
            Assert.Equal(("小雪", SideQuestType.GatherResource), (quest.PartnerName, quest.QuestType));
            // The fallback chain describes its first quest with the colonist's name and a
            // numbering that starts at 1.
            Assert.EndsWith("阿明的支线任务1", quest.QuestDescription);
            editor.Close();
        }

        /// <summary>
        /// Parses a reply for pawns built with nothing but a name, with no game or chat server
        /// involved.
        /// </summary>
        private static SideQuestData Parse(string reply) =>
            SideQuestSystem.ParseAIResponse(reply, new Pawn { Name = new NameSingle("阿明") }, new Pawn { Name = new NameSingle("小雪") }, "无");

        /// <summary>
        /// Re-reads the reply file each time, so every edit starts from the unchanged chain and
        /// edits never add up.
        /// </summary>
        private static string Edited(Action<JsonNode> edit)
        {
            var chain = JsonNode.Parse(File.ReadAllText(TestHost.ReplyFile));
            edit(chain);
            return chain.ToJsonString();
        }

        [Fact]
        public void RepliesAreParsedFromFencesOrSurroundingTextWithLenientTypesAndStayFlagsAndRejectedWhenNotAnObject()
        {
            var text = File.ReadAllText(TestHost.ReplyFile);
            // The three wrappings are a json fence, prose before and after, and a bare fence
            // closed right after the JSON.
            foreach (var reply in new[] { "```json\n" + text + "\n```", "好的，任务如下：\n" + text + "\n希望你喜欢。", "```\n" + text + "```" })
            {
                var data = Parse(reply);
                Assert.True(SideQuestSystem.ValidateQuestData(data));
                Assert.Equal(("阿明", "小雪", 5), (data.ColonistName, data.PartnerName, data.SideQuests.Count));
                // Order is numbered from 0 by position in the list.
                Assert.Equal(Enumerable.Range(0, 5), data.SideQuests.Select(q => q.Order));
            }
            // A top-level array, side_quests that is not an array, truncated JSON, text with no
            // JSON and blank text all parse to null.
            foreach (var reply in new[] { "[1, 2]", "{\"side_quests\": {}}", "{\"side_quests\": [", "没有JSON", " " })
                Assert.Null(Parse(reply));

            var edited = Parse(Edited(chain =>
            {
                // An unknown type such as 钓鱼 falls back to GatherResource, and a label containing
                // the medical-rescue wording maps to RescueMedical. The string "False" reads as
                // false, and a missing stay flag also gives false.
                chain["side_quests"][2]["type"] = "钓鱼";
                chain["side_quests"][3]["type"] = "去救助村民（医疗）";
                chain["ending_task"]["ending_high_completion"]["stay_in_colony"] = "False";
                chain["ending_task"]["ending_low_completion"].AsObject().Remove("stay_in_colony");
            }));
            Assert.Equal((SideQuestType.GatherResource, SideQuestType.RescueMedical), (edited.SideQuests[2].Type, edited.SideQuests[3].Type));
            Assert.Equal((false, false), (edited.EndingTask.HighCompletion.StayInColony, edited.EndingTask.LowCompletion.StayInColony));
        }

        [Fact]
        public void ValidationRejectsMissingOrShortQuestsAndEndingsWithoutTaskOrBothOutcomes()
        {
            // The unedited file validates, so each rejection below comes from its single edit
            // alone.
            Assert.True(SideQuestSystem.ValidateQuestData(Parse(Edited(chain => { }))));
            // Each edit breaks one rule: a missing type, a task too short, no ending, an empty
            // ending task, a missing low-completion outcome, or a blank outcome description.
            var broken = new Action<JsonNode>[]
            {
                chain => chain["side_quests"][4].AsObject().Remove("type"),
                chain => chain["side_quests"][1]["task"] = "太短的任务",
                chain => chain.AsObject().Remove("ending_task"),
                chain => chain["ending_task"]["task"] = "",
                chain => chain["ending_task"].AsObject().Remove("ending_low_completion"),
                chain => chain["ending_task"]["ending_high_completion"]["description"] = " ",
            };
            foreach (var edit in broken)
                Assert.False(SideQuestSystem.ValidateQuestData(Parse(Edited(edit))));
        }

        // J5: once the first quest is completed, 秘密 opens Dialog_Secrets with its secret.
        [Fact]
        public void SecretsButtonOpensTheUnlockedSecretsOnceTheFirstQuestIsCompleted()
        {
            using var server = TestHost.StartChatServer(TestHost.ReplyFile);
            var (colonist, partner, editor) = StartGame(server);
            var quest = Generate();
            UIInput.Click("秘密");
            UIInput.Frame();
            // Before the first quest is completed, 秘密 opens no dialog.
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_Secrets>());

            // A caravan holding both pawns on the quest site's tile, followed by 60 ticks,
            // completes the first quest.
            Host.FormCaravan(quest.QuestSite.Tile, colonist, partner);
            Host.Tick(60);
            Assert.True(quest.IsCompleted);
            UIInput.Click("秘密");
            UIInput.Frame();
            var dialog = Find.WindowStack.WindowOfType<Dialog_Secrets>();
            Assert.NotNull(dialog);
            // DrawFrame draws a copy of the window list taken at its start, so the dialog added
            // during the previous frame is first drawn in this one.
            UIInput.Frame();
            var secret = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests[0].Secret;
            Assert.Contains("阿明的秘密", UIInput.Drawn);
            Assert.Contains(secret, UIInput.Drawn);
            // Secrets long enough to wrap, 48 characters each: every one can be scrolled to.
            var sideQuests = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests;
            foreach (var sideQuest in sideQuests)
                (sideQuest.IsCompleted, sideQuest.Secret) = (true, sideQuest.Secret.PadRight(48, '。'));
            UIInput.Frame();
            // Record drops any rect reaching below the open scroll view's content rect, so this
            // fails if the dialog sizes its content too short for the wrapped secrets.
            Assert.All(sideQuests, q => Assert.Contains(q.Secret, UIInput.Drawn));
            // 关闭 must close the dialog, leaving no Dialog_Secrets on the window stack.
            UIInput.Click("关闭");
            UIInput.Frame();
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_Secrets>());
            editor.Close();
        }
    }
}
