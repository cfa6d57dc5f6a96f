// Stand-in for Unity's UnityEngine: the plain value types and IMGUI calls that the mod uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Mathf
    {
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Max(float a, float b) => System.Math.Max(a, b);
        public static float Min(float a, float b) => System.Math.Min(a, b);
    }

    public static class GUI
    {
        public static Color color = Color.white;
        private static readonly Stack<Rect> groups = new Stack<Rect>();

        /// <summary>True while drawing inside a group placed off-screen: input does not reach it.</summary>
        public static bool Offscreen
        {
            get { foreach (var g in groups) if (g.xMax < 0f || g.yMax < 0f) return true; return false; }
        }

        public static void BeginGroup(Rect position) => groups.Push(position);
        public static void EndGroup() { if (groups.Count > 0) groups.Pop(); }
        /// <summary>
        /// Returns the scroll position unchanged and pushes no group, unlike Unity, whose
        /// GUI.BeginScrollView updates the position from input and clips its contents to the area.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }
}
