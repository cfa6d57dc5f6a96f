// Stand-in for the game's immediate-mode UI (Verse windows, Widgets, Listing_Standard, Text and
// friends). Nothing is rendered: widgets record what they draw, and a run queues clicks and typing
// that the next frame delivers (see UIInput).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>Host side of the UI: what the last frames drew, and queued clicks and typing.</summary>
    public static class UIInput
    {
        /// <summary>Text of every label, button and checkbox drawn on-screen since the last Frame().</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Rect of each entry in Drawn, in the coordinates it was drawn in.</summary>
        public static readonly List<Rect> DrawnRects = new List<Rect>();
        public static readonly List<string> Tips = new List<string>();
        private static readonly List<string> clicks = new List<string>();
        private static readonly List<(string label, string text)> typing = new List<(string, string)>();
        internal static string lastLabel = "";

        /// <summary>The next button or checkbox drawn on-screen with this label reports a click.</summary>
        public static void Click(string label) => clicks.Add(label);

        /// <summary>The next text field or area drawn after a label starting with <paramref name="label"/> returns this text.</summary>
        public static void Type(string label, string text) => typing.Add((label, text));

        /// <summary>Draws every open window once, the way the game's frame does.</summary>
        public static void Frame()
        {
            Drawn.Clear();
            DrawnRects.Clear();
            Tips.Clear();
            Find.WindowStack.DrawFrame();
        }

        internal static void Record(string text, Rect rect)
        {
            if (GUI.Offscreen || Widgets.BeyondScrollView(rect)) return;
            Drawn.Add(text);
            DrawnRects.Add(rect);
            lastLabel = text;
        }

        internal static bool TakeClick(string label)
        {
            if (GUI.Offscreen) return false;
            return clicks.Remove(label);
        }

        internal static string TakeText(string current)
        {
            if (GUI.Offscreen) return current;
            int i = typing.FindIndex(t => lastLabel.StartsWith(t.label));
            if (i < 0) return current;
            var text = typing[i].text;
            typing.RemoveAt(i);
            return text;
        }
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX;
        public bool draggable;
        public bool closeOnAccept = true;
        public bool closeOnClickedOutside;
        public bool absorbInputAroundWindow;
        public bool preventCameraMotion = true;
        public bool forcePause;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;

        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        internal void Draw()
        {
            GUI.BeginGroup(windowRect);
            try { DoWindowContents(new Rect(0f, 0f, windowRect.width - 2f * Margin, windowRect.height - 2f * Margin)); }
            finally { GUI.EndGroup(); }
        }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        public List<Window> Windows => windows;

        public void Add(Window window)
        {
            var size = window.InitialSize;
            window.windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
            window.PreOpen();
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public T WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();

        internal void DrawFrame()
        {
            foreach (var window in windows.ToList()) window.Draw();
        }
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        /// <summary>Closing writes the mod's settings, as the game does.</summary>
        public override void PreClose() => mod.WriteSettings();
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 28f;
        private static float CharWidth => LineHeight * 0.5f;

        public static Vector2 CalcSize(string text) => new Vector2((text ?? "").Length * CharWidth, LineHeight);

        /// <summary>Height of the text wrapped at the given width, each character a fixed width.</summary>
        public static float CalcHeight(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = (text ?? "").Split('\n').Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine));
            return lines * LineHeight;
        }
    }

    public static class Widgets
    {
        private static readonly Stack<Rect> scrollViews = new Stack<Rect>();

        /// <summary>True for a rect reaching below the open scroll view's content: no scrolling brings it into view.</summary>
        internal static bool BeyondScrollView(Rect rect) => scrollViews.Count > 0 && rect.yMax > scrollViews.Peek().yMax + 0.01f;

        public static void Label(Rect rect, string label) => UIInput.Record(label, rect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            UIInput.Record(label, rect);
            return UIInput.TakeClick(label) && active;
        }

        public static string TextField(Rect rect, string text) => UIInput.TakeText(text);

        public static string TextArea(Rect rect, string text, bool readOnly = false) => readOnly ? text : UIInput.TakeText(text);

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            UIInput.Record(label, rect);
            if (UIInput.TakeClick(label) && !disabled) checkOn = !checkOn;
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            GUI.BeginGroup(outRect);
            scrollViews.Push(viewRect);
        }

        public static void EndScrollView()
        {
            scrollViews.Pop();
            GUI.EndGroup();
        }

        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;
        public float ColumnWidth => rect.width;
        public float CurHeight => curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
            GUI.BeginGroup(rect);
        }

        public void End() => GUI.EndGroup();

        public Rect GetRect(float height, float widthPct = 1f)
        {
            var result = new Rect(0f, curY, rect.width * widthPct, height);
            curY += height;
            return result;
        }

        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            var result = GetRect(Text.CalcHeight(label, rect.width));
            Widgets.Label(result, label);
            return result;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
            if (!GUI.Offscreen) UIInput.Tips.Add(tip);
        }
    }

    public static class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public static class Mouse
    {
        /// <summary>Host setting: where the mouse is, in the coordinates of the rects drawn.</summary>
        public static Vector2 Position = new Vector2(-1f, -1f);
        public static bool IsOver(Rect rect) => rect.Contains(Position);
    }
}

namespace RimWorld
{
    using Verse;

    public abstract class MainTabWindow : Window
    {
        public MainButtonDef def;
        public virtual Vector2 RequestedTabSize => new Vector2(1010f, 684f);
        public override Vector2 InitialSize => RequestedTabSize;
    }

    public static class MainTabsRoot
    {
        /// <summary>Opens the main tab of the button, as pressing it at the bottom of the screen does.</summary>
        public static MainTabWindow ToggleTab(MainButtonDef def)
        {
            var open = Find.WindowStack.Windows.OfType<MainTabWindow>().FirstOrDefault(w => w.def == def);
            if (open != null) { open.Close(); return null; }
            var window = (MainTabWindow)Activator.CreateInstance(def.tabWindowClass);
            window.def = def;
            Find.WindowStack.Add(window);
            return window;
        }
    }
}

namespace Verse.Sound
{
    /// <summary>The game's sound namespace; the mod imports it and plays nothing here.</summary>
    public static class SoundStarter { }
}

namespace Verse.AI
{
    /// <summary>The game's AI namespace; the mod imports it and calls nothing here.</summary>
    public static class PawnUtility { }
}
