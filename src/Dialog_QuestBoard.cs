/*
 * Draws a pausing, draggable window listing every side quest that is neither completed nor failed,
 * re-reading the quest manager's list on each frame. DoWindowContents filters the quests and
 * passes them to DrawQuestList, which lays out fixed-height rows in a scroll view and calls
 * DrawQuestEntry for each row. Each row shows the quest name, its type, the site's remaining time
 * and a shortened description, plus a button that moves the camera to the quest site. Font, anchor
 * and colour are global GUI state, so the methods set them back after changing them.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace SmartQuestGenerator
{
    // 任务板对话框 - 显示所有当前进行中的支线任务
    public class Dialog_QuestBoard : Window
    {
        private const float WindowWidth = 620f;
        private const float WindowHeight = 500f;

        /// <summary>
        /// Kept across frames because BeginScrollView updates it by reference; a local variable
        /// would reset the scroll on every redraw.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;

        public override Vector2 InitialSize => new Vector2(WindowWidth, WindowHeight);

        public Dialog_QuestBoard()
        {
            forcePause = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = true;
            draggable = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // 标题
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 30f), "SmartQuestGenerator.QuestBoard.Title".Translate());

            // 获取活跃的支线任务
            Text.Font = GameFont.Small;
            // A missing manager or list becomes an empty list, so the empty-board message is shown
            // instead of an exception.
            var activeQuests = QuestManager.Instance?.ActiveQuests?
                .Where(q => !q.IsCompleted && !q.IsFailed)
                .ToList() ?? new List<ActiveQuest>();

            if (activeQuests.Count == 0)
            {
                // 无任务提示
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(new Rect(0, 50f, inRect.width, 100f), "SmartQuestGenerator.QuestBoard.NoQuests".Translate());
                Text.Anchor = TextAnchor.UpperLeft;
            }
            else
            {
                // The list area starts below the 30-pixel title and leaves 80 pixels at the bottom
                // for the close button.
                DrawQuestList(new Rect(0, 40f, inRect.width, inRect.height - 80f), activeQuests);
            }

            // 关闭按钮
            if (Widgets.ButtonText(
                new Rect(inRect.width / 2f - 50f, inRect.height - 35f, 100f, 30f),
                "SmartQuestGenerator.QuestBoard.Close".Translate()))
            {
                Close();
            }
        }

        private void DrawQuestList(Rect rect, List<ActiveQuest> quests)
        {
            // Each row is 75 pixels tall on an 80-pixel pitch, so 3 quests give a content height
            // of 3*80+10 = 250.
            float viewHeight = quests.Count * 80f + 10f;
            // 16 pixels of width are left for the vertical scrollbar.
            Rect viewRect = new Rect(0, 0, rect.width - 16f, viewHeight);

            Widgets.BeginScrollView(rect, ref scrollPosition, viewRect);

            float curY = 0f;
            foreach (var quest in quests)
            {
                DrawQuestEntry(new Rect(0f, curY, viewRect.width, 75f), quest);
                curY += 80f;
            }

            Widgets.EndScrollView();
        }

        private void DrawQuestEntry(Rect rect, ActiveQuest quest)
        {
            // 边框
            Widgets.DrawBoxSolid(rect, new Color(0.1f, 0.1f, 0.1f, 0.3f));
            Widgets.DrawBox(rect, 1);

            // 任务名称
            Rect nameRect = new Rect(rect.x + 5f, rect.y + 3f, rect.width - 10f, 20f);
            Text.Font = GameFont.Small;
            Widgets.Label(nameRect, quest.QuestName);

            // 任务类型/状态
            Rect typeRect = new Rect(rect.x + 5f, rect.y + 23f, 200f, 18f);
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(typeRect, quest.QuestType.ToChinese());
            GUI.color = Color.white;

            // 剩余时间
            string timerText = "";
            if (quest.QuestSite != null)
            {
                // The timer stays blank unless the site has a TimeoutComp that is currently
                // active.
                var timeoutComp = quest.QuestSite.GetComponent<TimeoutComp>();
                if (timeoutComp?.Active == true)
                {
                    timerText = timeoutComp.TicksLeft.ToStringTicksToPeriod();
                }
            }
            Rect timerRect = new Rect(rect.x + 210f, rect.y + 23f, 200f, 18f);
            Widgets.Label(timerRect, timerText);

            // 任务详情
            Rect detailRect = new Rect(rect.x + 5f, rect.y + 41f, rect.width - 115f, 30f);
            Text.Font = GameFont.Tiny;
            // Descriptions longer than 80 characters are cut to 77 characters plus "...", so at
            // most 80 characters are shown.
            string desc = quest.QuestDescription.Length > 80
                ? quest.QuestDescription.Substring(0, 77) + "..."
                : quest.QuestDescription;
            Widgets.Label(detailRect, desc);

            // 跳转按钮
            if (Widgets.ButtonText(
                new Rect(rect.xMax - 105f, rect.y + 3f, 100f, 24f),
                "显示位置"))
            {
                if (quest.QuestSite != null)
                {
                    CameraJumper.TryJump(quest.QuestSite);
                }
            }

            // Restores the default font after the Tiny labels so that later drawing is not
            // affected.
            Text.Font = GameFont.Small;
        }
    }
}
