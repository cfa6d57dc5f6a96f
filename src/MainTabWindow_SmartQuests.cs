/*
 * Draws a scrollable main tab that splits the quest manager's quests into running and ended
 * sections and renders each quest as a boxed row. Each frame, DoWindowContents first asks
 * CalculateTotalContentHeight for the scroll view's inner height. DrawQuestSection then walks the
 * same lists, and DrawQuestRow moves a shared y cursor down row by row, so the row heights in both
 * paths decide whether the scroll range fits what is drawn. Side-quest text is looked up by
 * colonist name through FindColonistByName and the side quest system. Hovering a row stores its
 * description and result in fields; the bottom-left panel reads them after the scroll view closes,
 * and the same row clears them once the mouse leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using UnityEngine;
using RimWorld.Planet;

namespace SmartQuestGenerator
{
    /// <summary>
    /// The fields below keep their values between IMGUI frames, because DoWindowContents is called
    /// again on the same window instance every frame.
    /// </summary>
    public class MainTabWindow_SmartQuests : MainTabWindow
    {
        /// <summary>
        /// Scroll offset of the main quest list. It is passed by ref so the widget can update it as
        /// the player scrolls.
        /// </summary>
        private Vector2 mainScrollPosition = Vector2.zero;
        /// <summary>
        /// Full description of the row under the mouse, or null. A non-empty value is what makes
        /// DoWindowContents draw the bottom-left panel.
        /// </summary>
        private string hoveredQuestDescription = null;
        /// <summary>
        /// Scroll offset of the panel, used only when its text is taller than the box.
        /// </summary>
        private Vector2 descScrollPosition = Vector2.zero;
        /// <summary>
        /// Only hovering an ended row gives this a value; hovering a running row clears it. It is
        /// shown under a 【结果】 heading in the panel and is cleared together with the description.
        /// </summary>
        private string hoveredQuestResult = null; // 缓存悬停的任务结果

        public override Vector2 RequestedTabSize => new Vector2(1010f, 684f);

        public override void DoWindowContents(Rect inRect)
        {
            // 标题
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 35f), "支线任务");
            Text.Font = GameFont.Small;
            if (Widgets.ButtonText(new Rect(inRect.xMax - 150f, inRect.y, 150f, 30f), "SmartQuestGenerator.QuestBoard.Title".Translate()))
            {
                Find.WindowStack.Add(new Dialog_QuestBoard());
            }

            // 获取任务列表
            var allQuests = QuestManager.Instance?.ActiveQuests ?? new List<ActiveQuest>();
            // A null manager gives an empty list, so both sections show their placeholder.
            // Completed and failed quests both go to the ended list, only quests that are neither
            // stay in the running list, and each quest lands in exactly one of the two.
            var activeQuests = allQuests.Where(q => !q.IsCompleted && !q.IsFailed).ToList();
            var completedQuests = allQuests.Where(q => q.IsCompleted || q.IsFailed).ToList();

            // 内容区域（带标题）
            Rect scrollRect = new Rect(0f, 40f, inRect.width, inRect.height - 40f);
            // The inner view is 20 pixels narrower than the visible area, which leaves room for
            // the vertical scrollbar.
            float contentWidth = scrollRect.width - 20f;
            // The height is measured before drawing because BeginScrollView needs the full inner
            // size up front. It has to track the y increments made by DrawQuestSection and
            // DrawQuestRow.
            float totalHeight = CalculateTotalContentHeight(activeQuests, completedQuests, contentWidth);
            Rect viewRect = new Rect(0f, 0f, contentWidth, totalHeight);
            Widgets.BeginScrollView(scrollRect, ref mainScrollPosition, viewRect);

            float y = 0f;
            // Running rows get progress, a countdown and buttons. The 10 pixel gap that follows
            // matches the spacing added in CalculateTotalContentHeight.
            DrawQuestSection(ref y, viewRect.width, "进行中的任务", activeQuests, true);
            y += 10f;
            DrawQuestSection(ref y, viewRect.width, "已结束的任务", completedQuests, false);

            Widgets.EndScrollView();

            // 左下角描述浮动框（绘制在scrollView之外，确保总是显示在最前面）
            if (!string.IsNullOrEmpty(hoveredQuestDescription))
            {
                // The panel reads the hover fields as the row pass above left them.
                DrawDescriptionTooltip(inRect);
            }
        }

        /// <summary>
        /// 计算所有任务区域的总高度
        /// </summary>
        private float CalculateTotalContentHeight(List<ActiveQuest> activeQuests, List<ActiveQuest> completedQuests, float contentWidth)
        {
            // Mirrors DrawQuestSection: 28 per header, each row's height or 25 for an empty
            // section, 10 between sections and 20 at the bottom. With no quests at all that is 28
            // + 25 + 10 + 28 + 25 + 20 = 136.
            float totalHeight = 0f;

            // 标题高度
            totalHeight += 28f;

            // 进行中的任务高度
            if (activeQuests.Count > 0)
            {
                foreach (var quest in activeQuests)
                {
                    totalHeight += CalculateQuestRowHeight(quest, true, contentWidth);
                }
            }
            else
            {
                totalHeight += 25f;
            }

            totalHeight += 10f; // 间距

            // 已结束任务标题
            totalHeight += 28f;

            // 已结束的任务高度
            if (completedQuests.Count > 0)
            {
                foreach (var quest in completedQuests)
                {
                    totalHeight += CalculateQuestRowHeight(quest, false, contentWidth);
                }
            }
            else
            {
                totalHeight += 25f;
            }

            return totalHeight + 20f; // 底部边距
        }

        /// <summary>
        /// 计算单个任务行的高度
        /// </summary>
        private float CalculateQuestRowHeight(ActiveQuest quest, bool showActions, float contentWidth)
        {
            // Running rows are given a fixed 70 here whatever their content, as DrawQuestRow draws
            // them. Ended rows are sized from their task and result text.
            if (showActions)
            {
                return 70f; // 进行中的任务有按钮，高度固定
            }

            float baseHeight = 70f; // 标题 + 描述预览 + 间距
            float taskHeight = 0f;
            float resultHeight = 0f;

            // The lookup runs colonist by name, then that colonist's side quest data, then either
            // the indexed side quest or, when the index is out of range and the quest is an ending
            // task, the quest's own description and completion message. Any missing link leaves
            // both heights at 0.
            var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
            float textWidth = contentWidth - 70f;
            if (sideQuestSystem != null && !string.IsNullOrEmpty(quest.ColonistName))
            {
                var colonist = FindColonistByName(quest.ColonistName);
                if (colonist != null)
                {
                    var sideQuestData = sideQuestSystem.GetSideQuestData(colonist);
                    if (sideQuestData != null)
                    {
                        if (quest.SideQuestIndex >= 0 && quest.SideQuestIndex < sideQuestData.SideQuests.Count)
                        {
                            var sideQuest = sideQuestData.SideQuests[quest.SideQuestIndex];
                            if (!string.IsNullOrEmpty(sideQuest.Task))
                            {
                                taskHeight = Text.CalcHeight("任务: " + sideQuest.Task, textWidth);
                            }
                            // A failed quest with a stored result is measured with the fixed
                            // failure text that DrawQuestRow shows in its place.
                            if (quest.IsFailed && !string.IsNullOrEmpty(sideQuest.Result))
                            {
                                resultHeight = Text.CalcHeight("任务失败", textWidth);
                            }
                            else if (!string.IsNullOrEmpty(sideQuest.Result))
                            {
                                resultHeight = Text.CalcHeight("结果: " + sideQuest.Result, textWidth);
                            }
                        }
                        else if (quest.IsEndingTask)
                        {
                            if (!string.IsNullOrEmpty(quest.QuestDescription))
                            {
                                taskHeight = Text.CalcHeight(quest.QuestDescription, textWidth);
                            }
                            if (!string.IsNullOrEmpty(quest.CompletionMessage))
                            {
                                resultHeight = Text.CalcHeight(quest.CompletionMessage, textWidth);
                            }
                        }
                    }
                }
            }

            // Example: task text 40 high and result 20 high give 70 + 40 + 20 + 10 = 140, then
            // max(90, 140) + 5 = 145. A row where no text is found gets 90 + 5 = 95.
            float totalHeight = baseHeight + taskHeight + resultHeight + 10f;
            return Mathf.Max(90f, totalHeight) + 5f;
        }

        /// <summary>
        /// Draws a 450 x 400 dark box, 10 pixels above the window's bottom-left corner, holding the
        /// hovered description. When a result is cached it follows after a blank line under a 【结果】
        /// heading.
        /// </summary>
        private void DrawDescriptionTooltip(Rect inRect)
        {
            // 描述浮动框 - 放在窗口左下角
            float descWidth = 450f;
            float descHeight = 400f;
            Rect descRect = new Rect(inRect.x, inRect.yMax - descHeight - 10f, descWidth, descHeight);

            // 绘制边框和背景
            Widgets.DrawBoxSolid(descRect, new Color(0.1f, 0.1f, 0.1f, 0.95f));
            Widgets.DrawBox(descRect);

            // 组合描述和结果文本
            string combinedText = hoveredQuestDescription ?? "";
            // When only a result exists the blank-line separator is skipped, so the text starts
            // directly with the heading.
            if (!string.IsNullOrEmpty(hoveredQuestResult))
            {
                if (!string.IsNullOrEmpty(combinedText))
                {
                    combinedText += "\n\n";
                }
                combinedText += "【结果】\n" + hoveredQuestResult;
            }

            // 计算文本高度
            float textWidth = descWidth - 20f;
            // Height is measured at the 430 pixel inner width. Text taller than 380 (the box minus
            // its 10 pixel margins) goes into a scroll view; anything shorter is drawn straight
            // into the box.
            float textHeight = Text.CalcHeight(combinedText, textWidth);
            Rect textRect = new Rect(0f, 0f, textWidth, textHeight);

            // 如果文本过长，使用滚动视图
            if (textHeight > descHeight - 20f)
            {
                Rect scrollRect = new Rect(descRect.x + 10f, descRect.y + 10f, descRect.width - 20f, descRect.height - 20f);
                Rect viewRect = new Rect(0f, 0f, textWidth - 16f, textHeight);

                // The offset lives in a field so the scroll position carries over from one frame
                // to the next.
                Widgets.BeginScrollView(scrollRect, ref descScrollPosition, viewRect);
                Text.Font = GameFont.Small; // 使用标准字体，更易读
                Widgets.Label(textRect, combinedText);
                Widgets.EndScrollView();
            }
            else
            {
                // 直接绘制
                Rect labelRect = new Rect(descRect.x + 10f, descRect.y + 10f, descRect.width - 20f, descRect.height - 20f);
                Text.Font = GameFont.Small;
                Widgets.Label(labelRect, combinedText);
            }
        }

        /// <summary>
        /// 绘制任务区域
        /// </summary>
        private void DrawQuestSection(ref float y, float width, string title, List<ActiveQuest> quests, bool showActions)
        {
            // 区域标题
            Widgets.Label(new Rect(10f, y, width, 25f), title);
            // The 28 pixel header step and the 25 pixel placeholder step are the same amounts
            // CalculateTotalContentHeight adds. Changing one without the other misaligns the
            // scroll range.
            y += 28f;

            if (quests.Count == 0)
            {
                // GUI.color is global IMGUI state, so it is reset to white after the gray
                // placeholder; otherwise everything drawn later would be tinted.
                GUI.color = Color.gray;
                Widgets.Label(new Rect(20f, y, width, 20f), "暂无任务");
                GUI.color = Color.white;
                y += 25f;
                return;
            }

            foreach (var quest in quests)
            {
                // Each call moves y down by that row's height, so rows stack with no gaps.
                DrawQuestRow(ref y, width, quest, showActions);
            }
        }

        /// <summary>
        /// 绘制单个任务行
        /// </summary>
        private void DrawQuestRow(ref float y, float width, ActiveQuest quest, bool showActions)
        {
            // The height is settled before any drawing because the background box is drawn first
            // at that size, and y is advanced by the same amount at the end.
            float rowHeight;

            if (showActions)
            {
                // 进行中的任务：使用简单的高度计算（有按钮，高度固定）
                rowHeight = 70f;
            }
            else
            {
                // 已结束的任务：高度应与 CalculateQuestRowHeight 保持一致
                float baseHeight = 70f; // 标题 + 描述预览 + 间距
                float taskHeight = 0f;
                float resultHeight = 0f;

                // Ended rows repeat the lookup chain of CalculateQuestRowHeight. The result line is
                // measured as it is drawn, 任务失败 for a failed quest and the 结果 text otherwise,
                // and only when the stored Result is non-empty.
                var sideQuestSystem = SmartQuestGenerator.GetSideQuestSystem();
                if (sideQuestSystem != null && !string.IsNullOrEmpty(quest.ColonistName))
                {
                    var colonist = FindColonistByName(quest.ColonistName);
                    if (colonist != null)
                    {
                        var sideQuestData = sideQuestSystem.GetSideQuestData(colonist);
                        if (sideQuestData != null)
                        {
                            float textWidth = width - 70f;
                            if (quest.SideQuestIndex >= 0 && quest.SideQuestIndex < sideQuestData.SideQuests.Count)
                            {
                                var sideQuest = sideQuestData.SideQuests[quest.SideQuestIndex];
                                // 如果有任务描述，计算高度
                                if (!string.IsNullOrEmpty(sideQuest.Task))
                                {
                                    taskHeight = Text.CalcHeight("任务: " + sideQuest.Task, textWidth);
                                }
                                // 如果有结果（无论完成还是失败），计算高度
                                if (!string.IsNullOrEmpty(sideQuest.Result))
                                {
                                    resultHeight = Text.CalcHeight(quest.IsFailed ? "任务失败" : "结果: " + sideQuest.Result, textWidth);
                                }
                            }
                            else if (quest.IsEndingTask)
                            {
                                // 结局任务：任务描述是 QuestDescription，结果是 CompletionMessage
                                if (!string.IsNullOrEmpty(quest.QuestDescription))
                                {
                                    taskHeight = Text.CalcHeight(quest.QuestDescription, textWidth);
                                }
                                if (!string.IsNullOrEmpty(quest.CompletionMessage))
                                {
                                    resultHeight = Text.CalcHeight(quest.CompletionMessage, textWidth);
                                }
                            }
                        }
                    }
                }

                rowHeight = baseHeight + taskHeight + resultHeight + 10f; // 额外底部间距
                rowHeight = Mathf.Max(90f, rowHeight) + 5f; // 最小高度再加一些额外空间
            }

            Rect rowRect = new Rect(10f, y, width - 20f, rowHeight);
            Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.15f, 0.15f, 0.4f));
            Widgets.DrawBox(rowRect);

            // 状态图标
            bool isEnding = quest.QuestName.StartsWith("【结局】");
            // Completed is checked before failed, so a quest flagged both ways shows the green
            // tick. A quest flagged neither way shows the yellow dot.
            string statusIcon = quest.IsCompleted ? "✓" : quest.IsFailed ? "✗" : "●";
            GUI.color = quest.IsCompleted ? Color.green : quest.IsFailed ? Color.red : Color.yellow;
            Widgets.Label(new Rect(rowRect.x + 5f, rowRect.y + 5f, 20f, 20f), statusIcon);
            GUI.color = Color.white;

            // 任务名称和类型
            string questNameText = quest.QuestName + " (" + quest.QuestType.ToChinese() + ")";
            // The name area stops 200 pixels short of the row width, which keeps it clear of the
            // buttons on the right.
            Rect nameRect = new Rect(rowRect.x + 30f, rowRect.y + 5f, rowRect.width - 200f, 20f);
            if (isEnding)
            {
                GUI.color = new Color(1f, 0.6f, 0.2f); // 橙色
                Widgets.Label(nameRect, questNameText);
                GUI.color = Color.white;
            }
            else
            {
                Widgets.Label(nameRect, questNameText);
            }

            // 任务描述预览（鼠标悬停显示完整）
            if (!string.IsNullOrEmpty(quest.QuestDescription))
            {
                Rect descRect = new Rect(rowRect.x + 30f, rowRect.y + 25f, rowRect.width - 230f, 40f);
                Text.Font = GameFont.Tiny;
                GUI.color = Color.gray;
                string desc = quest.QuestDescription;
                // Descriptions over 100 characters are cut to 97 plus an ellipsis, so a
                // 150-character text shows as exactly 100 characters.
                if (desc.Length > 100)
                {
                    desc = desc.Substring(0, 97) + "...";
                }
                Widgets.Label(descRect, desc);
                GUI.color = Color.white;
                Text.Font = GameFont.Small;

                // 悬停检测
                if (Mouse.IsOver(descRect))
                {
                    // For running rows this is the only place the hover state is set. Only the
                    // description is stored, and a result left by an ended row is dropped.
                    hoveredQuestDescription = quest.QuestDescription;
                    hoveredQuestResult = null;
                }
            }

            string taskDescription = "";
            string resultText = "";

            if (showActions)
            {
                // 进行中的任务
                string taskProgress = "";
                var sideQuestSys = SmartQuestGenerator.GetSideQuestSystem();
                if (sideQuestSys != null && !string.IsNullOrEmpty(quest.ColonistName))
                {
                    var colonist = FindColonistByName(quest.ColonistName);
                    if (colonist != null)
                    {
                        var sideQuestData = sideQuestSys.GetSideQuestData(colonist);
                        if (sideQuestData != null)
                        {
                            // The counts come from the colonist's side quest data as a whole, not
                            // from this quest alone, e.g. 2/5 任务完成.
                            taskProgress = $"{sideQuestData.CompletedCount}/{sideQuestData.TotalCount} 任务完成";
                        }
                    }
                }

                // 倒计时
                string timeLeft = "";
                if (quest.QuestSite != null)
                {
                    // The countdown appears only when the site has a TimeoutComp and it is active;
                    // otherwise the label stays empty.
                    var timeout = quest.QuestSite.GetComponent<TimeoutComp>();
                    if (timeout?.Active == true)
                    {
                        timeLeft = timeout.TicksLeft.ToStringTicksToPeriod();
                    }
                }

                // 进度和倒计时显示在一行，分两栏显示，不加"剩余:"前缀
                Text.Font = GameFont.Tiny;
                GUI.color = new Color(0.6f, 0.8f, 1f);
                Widgets.Label(new Rect(rowRect.x + 30f, rowRect.y + 48f, 200f, 18f), taskProgress);
                GUI.color = Color.white;
                GUI.color = Color.gray;
                // The label is sized to its text plus 20 and right-aligned to end 30 pixels inside
                // the row edge. For example, an 80 pixel string gets a 100 pixel box that starts
                // 130 pixels from the right edge.
                float timeWidth = Text.CalcSize(timeLeft).x + 20f; // 留足边距
                Widgets.Label(new Rect(rowRect.xMax - 30f - timeWidth, rowRect.y + 48f, timeWidth, 18f), timeLeft);
                GUI.color = Color.white;
                Text.Font = GameFont.Small;

                // 社交任务的参与者名单
                if (!string.IsNullOrEmpty(quest.PartnerName))
                {
                    Text.Font = GameFont.Tiny;
                    GUI.color = new Color(1f, 0.8f, 0.6f);
                    // Shown only for quests that name a partner, at x + 200 on the same line as
                    // the progress text.
                    string partnerInfo = "必须: " + quest.ColonistName + "、" + quest.PartnerName;
                    Widgets.Label(new Rect(rowRect.x + 200f, rowRect.y + 48f, 250f, 18f), partnerInfo);
                    GUI.color = Color.white;
                    Text.Font = GameFont.Small;
                }

                // 显示位置按钮
                if (Widgets.ButtonText(new Rect(rowRect.xMax - 150f, rowRect.y+10, 70f, 28f), "显示位置"))
                {
                    if (quest.QuestSite != null)
                    {
                        // Clicking does nothing when the quest has no site.
                        CameraJumper.TryJump(quest.QuestSite);
                    }
                }

                // 放弃按钮
                if (Widgets.ButtonText(new Rect(rowRect.xMax - 70f, rowRect.y+10, 65f, 28f), "放弃"))
                {
                    // DrawQuestSection loops over the list that DoWindowContents built with
                    // ToList. Any change the manager makes to its own collection here therefore
                    // does not disturb the rows still to be drawn this frame.
                    QuestManager.Instance?.AbandonQuest(quest);
                }
            }
            else
            {
                // 已结束的任务：获取任务描述和结果
                var sideQuestSys = SmartQuestGenerator.GetSideQuestSystem();
                if (sideQuestSys != null && !string.IsNullOrEmpty(quest.ColonistName))
                {
                    var colonist = FindColonistByName(quest.ColonistName);
                    if (colonist != null)
                    {
                        var sideQuestData = sideQuestSys.GetSideQuestData(colonist);
                        if (sideQuestData != null)
                        {
                            if (quest.SideQuestIndex >= 0 && quest.SideQuestIndex < sideQuestData.SideQuests.Count)
                            {
                                var sideQuest = sideQuestData.SideQuests[quest.SideQuestIndex];
                                // Ended rows show the indexed side quest's task and result. When
                                // the index is out of range, an ending task falls back to its own
                                // description and completion message, and any other quest gets no
                                // text block.
                                taskDescription = sideQuest.Task;
                                resultText = sideQuest.Result;
                            }
                            else if (quest.IsEndingTask)
                            {
                                taskDescription = quest.QuestDescription;
                                resultText = quest.CompletionMessage;
                            }
                        }
                    }
                }
            }

            // 悬停检测
            if (!showActions && !string.IsNullOrEmpty(quest.QuestDescription))
            {
                // For ended rows the hover area runs almost the full row width, wider than the
                // preview box. Besides the description it also fills in the result.
                Rect hoverArea = new Rect(rowRect.x + 30f, rowRect.y + 25f, rowRect.width - 40f, 40f);
                if (Mouse.IsOver(hoverArea))
                {
                    hoveredQuestDescription = quest.QuestDescription;

                    var sideQuestSys = SmartQuestGenerator.GetSideQuestSystem();
                    if (sideQuestSys != null && !string.IsNullOrEmpty(quest.ColonistName))
                    {
                        var colonist = FindColonistByName(quest.ColonistName);
                        if (colonist != null)
                        {
                            var sideQuestData = sideQuestSys.GetSideQuestData(colonist);
                            if (sideQuestData != null)
                            {
                                if (quest.SideQuestIndex >= 0 && quest.SideQuestIndex < sideQuestData.SideQuests.Count)
                                {
                                    var sideQuest = sideQuestData.SideQuests[quest.SideQuestIndex];
                                    // This branch tests the side quest's own failure flag, not the
                                    // quest's.
                                    if (sideQuest.IsFailed)
                                    {
                                        hoveredQuestResult = null; // 失败时不显示结果
                                    }
                                    else
                                    {
                                        // 缓存结果到固定tooltip框
                                        hoveredQuestResult = sideQuest.Result;
                                    }
                                }
                                else if (quest.IsEndingTask)
                                {
                                    hoveredQuestResult = quest.CompletionMessage;
                                }
                            }
                        }
                    }
                }
            }

            // 清除悬停状态
            if (!Mouse.IsOver(new Rect(rowRect.x + 30f, rowRect.y + 25f, rowRect.width - 40f, 40f)) &&
                hoveredQuestDescription == quest.QuestDescription)
            {
                // A row clears only the hover state it owns, matched by description text, so
                // moving from one row to another doesn't wipe the new row's value. Running rows
                // clear here too, because their preview box lies inside this rectangle.
                hoveredQuestDescription = null;
                hoveredQuestResult = null;
            }

            // 显示任务信息（已结束的任务）
            if (!showActions)
            {
                // 显示任务描述（灰色）和结果/失败原因（绿色/红色）
                if (!string.IsNullOrEmpty(taskDescription) || !string.IsNullOrEmpty(resultText))
                {
                    Text.Font = GameFont.Tiny;
                    float lineHeight = 68f; // 描述预览之下，防止重叠
                    // Lines start 68 below the row top, under the description preview. Each one is
                    // sized by CalcHeight at the row width minus 40, so long text wraps and pushes
                    // the next line down.
                    float yPos = rowRect.y + lineHeight;
                    float maxWidth = rowRect.width - 40f;

                    if (!string.IsNullOrEmpty(taskDescription))
                    {
                        GUI.color = Color.gray;
                        float taskHeight = Text.CalcHeight("任务: " + taskDescription, maxWidth);
                        Widgets.Label(new Rect(rowRect.x + 30f, yPos, maxWidth, taskHeight), "任务: " + taskDescription);
                        yPos += taskHeight; // 动态增加行高
                    }

                    if (!string.IsNullOrEmpty(resultText))
                    {
                        // Green only for completed quests. Every other ended quest is red,
                        // including an ending task whose message is shown.
                        GUI.color = quest.IsCompleted ? Color.green : Color.red;
                        // 根据任务类型和完成状态生成显示文本
                        bool isSideQuest = quest.SideQuestIndex >= 0;
                        string displayText;
                        bool isFailed = quest.IsFailed;
                        if (isSideQuest)
                        {
                            // 侧边任务
                            if (isFailed)
                            {
                                displayText = "任务失败";
                            }
                            else
                            {
                                displayText = "结果: " + resultText;
                            }
                        }
                        else if (quest.IsEndingTask)
                        {
                            // 结局任务
                            displayText = resultText;
                        }
                        else
                        {
                            // 其他任务
                            displayText = resultText;
                        }
                        float resultHeight = Text.CalcHeight(displayText, maxWidth);
                        Widgets.Label(new Rect(rowRect.x + 30f, yPos, maxWidth, resultHeight), displayText);
                    }

                    GUI.color = Color.white;
                    Text.Font = GameFont.Small;
                }
            }

            // y advances by the height fixed at the top, whatever height the text actually used.
            y += rowHeight;
        }

        /// <summary>
        /// 根据名称查找小人
        /// </summary>
        private Pawn FindColonistByName(string name)
        {
            // Searches the free colonists of every loaded map and returns the first whose short
            // label or short name equals the given name. Colonists who are not on a map aren't
            // found, so their rows get no side quest text.
            if (string.IsNullOrEmpty(name)) return null;

            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                {
                    // 使用LabelShort或短名匹配
                    if (pawn.LabelShort == name || pawn.Name.ToStringShort == name)
                    {
                        return pawn;
                    }
                }
            }

            return null;
        }
    }
}
