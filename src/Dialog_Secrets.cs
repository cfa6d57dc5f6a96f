/*
 * Shows a pausing window listing one colonist's unlocked secrets, fetched from the side-quest
 * system on every frame. DoWindowContents draws the title, then either an empty message or the
 * list, then a close button. DrawSecretsList sizes each entry from its wrapped text height, and
 * DrawSecretEntry paints a single entry with alternating shading.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace SmartQuestGenerator
{
    public class Dialog_Secrets : Window
    {
        /// <summary>
        /// Must not be null, because the title reads its short label on every frame.
        /// </summary>
        private Pawn colonist;
        private const float WindowWidth = 600f;
        private const float WindowHeight = 500f;
        private const float Padding = 10f;

        private Vector2 scrollPosition = Vector2.zero;

        public override Vector2 InitialSize => new Vector2(WindowWidth, WindowHeight);

        public Dialog_Secrets(Pawn colonist)
        {
            this.colonist = colonist;
            forcePause = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = true;
            // Pressing accept does not close this window.
            closeOnAccept = false;
            draggable = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // 标题
            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(new Rect(0, 0, inRect.width, 40f), $"{colonist.LabelShort}的秘密");
            Text.Anchor = TextAnchor.UpperLeft;

            // 获取已解锁的秘密
            Text.Font = GameFont.Small;
            var system = SmartQuestGenerator.GetSideQuestSystem();
            // A missing side-quest system is treated as having no secrets.
            var secrets = system?.GetCompletedSecrets(colonist) ?? new List<string>();

            if (secrets.Count == 0)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(new Rect(0, 50f, inRect.width, 100f), "暂无已解锁的秘密");
                Text.Anchor = TextAnchor.UpperLeft;
            }
            else
            {
                DrawSecretsList(new Rect(0, 50f, inRect.width, inRect.height - 100f), secrets);
            }

            // 关闭按钮
            if (Widgets.ButtonText(
                new Rect(inRect.width / 2f - 50f, inRect.height - 40f, 100f, 30f),
                "关闭"))
            {
                Close();
            }
        }

        private void DrawSecretsList(Rect rect, List<string> secrets)
        {
            float height = 0f;
            foreach (var secret in secrets)
            {
                // The content height is the sum of each entry's wrapped text height plus 20, at the
                // text width the entries use below; it is computed before the scroll view opens
                // because BeginScrollView needs the full view size.
                height += Text.CalcHeight(secret, rect.width - 40f) + 20f;
            }

            Rect viewRect = new Rect(0, 0, rect.width - 20f, height);
            Widgets.BeginScrollView(rect, ref scrollPosition, viewRect);

            float y = 0f;
            int index = 0;
            foreach (var secret in secrets)
            {
                // The 20 added to the text height matches the 10-pixel Padding removed from the
                // top and bottom in DrawSecretEntry.
                float entryHeight = Text.CalcHeight(secret, viewRect.width - 20f) + 20f;
                Rect entryRect = new Rect(0, y, viewRect.width, entryHeight);

                DrawSecretEntry(entryRect, secret, index);

                y += entryHeight;
                index++;
            }

            Widgets.EndScrollView();
        }

        private void DrawSecretEntry(Rect rect, string secret, int index)
        {
            // 背景色交替
            if (index % 2 == 0)
            {
                // Even and odd indices get slightly different shades so that adjacent entries can
                // be told apart.
                Widgets.DrawBoxSolid(rect, new Color(0.1f, 0.1f, 0.1f, 0.3f));
            }
            else
            {
                Widgets.DrawBoxSolid(rect, new Color(0.15f, 0.15f, 0.15f, 0.3f));
            }

            // 如果是结局，添加特殊标记
            if (secret.Contains("结局:"))
            {
                // Entries containing the ending marker text checked here get an extra tinted inner
                // box two pixels in from the edge.
                Widgets.DrawBoxSolid(rect.ContractedBy(2f), new Color(0.3f, 0.2f, 0.1f, 0.1f));
            }

            // 边框
            Widgets.DrawBox(rect, 1);

            // 文本
            Rect textRect = rect.ContractedBy(Padding);
            Text.Font = GameFont.Small;
            Widgets.Label(textRect, secret);
        }
    }
}
