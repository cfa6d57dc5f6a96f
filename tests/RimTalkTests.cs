using System.Linq;
using System.Reflection;
using RimTalk.API;
using RimTalk.Service;
using Verse;
using Xunit;

namespace SmartQuestGenerator.Tests
{
    public class RimTalkTests
    {
        // J11: RimTalk's prompt context resolves the mod's variables and its backstory hook adds the unlocked secrets.
        [Fact]
        public void PromptContextCarriesTheColonistsSecretsAndQuestStatusAndThePartnersSecrets()
        {
            var (colonist, partner, gather) = TestHost.NewChain();
            Assert.Equal("[背景]\n老兵\n{sqg_quest_status}: 【当前任务】\n• #1: 阿明 - 搜集资源 (搜集资源)\n\n总体进度: 0/5",
                PromptContextBuilder.BuildPawnContext(colonist, "老兵"));

            Host.EnterSite(gather.QuestSite, new[] { colonist, partner });
            Host.Tick(60);
            var secret = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests[0].Secret;
            Assert.Equal($"[背景]\n老兵\n\n【已解锁的秘密】\n{secret}\n{{sqg_secrets}}: 【已解锁的秘密】\n{secret}\n"
                + "{sqg_quest_status}: 【当前任务】\n• #2: 阿明 - 攻打指定地点 (攻打指定地点)\n\n总体进度: 1/5",
                PromptContextBuilder.BuildPawnContext(colonist, "老兵"));
            // 小雪 has no chain of her own: her backstory stays, and 阿明's secrets come in as her partner's.
            Assert.Equal($"[背景]\n医生\n{{sqg_partner_secrets}}: 【阿明的秘密】\n{secret}\n{{sqg_quest_status}}: 无活跃支线任务",
                PromptContextBuilder.BuildPawnContext(partner, "医生"));
        }

        // J14: a new game sets up the injection, and a secret unlocked by a completed quest waits once for the chat.
        [Fact]
        public void ASecretUnlockedInANewGameIsAnnouncedAndHandedToTheChatOnce()
        {
            // As in a freshly started game, nothing has set up the injection yet.
            typeof(RimTalkSecretInjection).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(SecretEvents).GetField("OnSecretReadyForChat", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var (colonist, partner, gather) = TestHost.NewChain();
            Host.EnterSite(gather.QuestSite, new[] { colonist, partner });
            int before = Messages.Snapshot().Count;
            Host.Tick(60);
            var secret = SmartQuestGenerator.GetSideQuestSystem().GetSideQuestData(colonist).SideQuests[0].Secret;

            Assert.Contains("阿明的秘密已解锁！", Messages.Snapshot().Skip(before));
            Assert.False(RimTalkSecretInjection.HasPendingSecret(partner));
            Assert.Null(RimTalkSecretInjection.GetPendingSecret(partner));
            Assert.True(RimTalkSecretInjection.HasPendingSecret(colonist));
            Assert.Equal(secret, RimTalkSecretInjection.GetPendingSecret(colonist));
            Assert.False(RimTalkSecretInjection.HasPendingSecret(colonist));
            Assert.Null(RimTalkSecretInjection.GetPendingSecret(colonist));
        }
    }
}
