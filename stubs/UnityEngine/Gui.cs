// Stand-in for the engine's IMGUI: each frame's OnGUI calls are recorded as a printable "screen"; buttons click by label.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
    }

    public enum TextClipping
    {
        Overflow,
    }

    public enum ImagePosition
    {
        ImageLeft,
    }

    public enum ScaleMode
    {
        StretchToFill,
    }

    public enum EventType
    {
        Repaint = 7,
    }

    public class Font : Object
    {
    }

    public sealed class Event
    {
        /// <summary>
        /// Never null in this stub, even outside OnGUI, and only Repaint events are produced, each
        /// frame's OnGUI running once. In Unity, Event.current is null outside OnGUI, and OnGUI
        /// also runs for Layout, mouse and keyboard events.
        /// </summary>
        public static Event current { get; internal set; } = new();

        public EventType type { get; set; } = EventType.Repaint;
    }

    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();

        internal GUIStyleState Copy() => new() { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new(string.Empty);

        public GUIContent(string text) => this.text = text;

        public string text { get; set; } = string.Empty;
    }

    [Serializable]
    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }

            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
        }

        public string name { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset overflow { get; set; } = new();

        float Size => fontSize > 0 ? fontSize : 13f;

        public float lineHeight => MathF.Round(Size * 1.2f);

        // A plain text metric: each character is 0.55 em wide (bold 0.6), lines are 1.2 em.
        public Vector2 CalcSize(GUIContent content)
        {
            var text = content?.text ?? string.Empty;
            var em = fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f;
            var widest = 0;
            var lines = 1;
            foreach (var line in text.Split('\n'))
            {
                widest = Math.Max(widest, line.Length);
            }

            lines = text.Split('\n').Length;
            var w = fixedWidth > 0f ? fixedWidth : MathF.Ceiling(widest * Size * em) + padding.horizontal;
            var h = fixedHeight > 0f ? fixedHeight : lines * lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public override string ToString() => name;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = Named("box", 12, TextAnchor.UpperCenter);
        public GUIStyle label { get; set; } = Named("label", 12, TextAnchor.UpperLeft);
        public GUIStyle button { get; set; } = Named("button", 12, TextAnchor.MiddleCenter);
        public GUIStyle textField { get; set; } = Named("textfield", 12, TextAnchor.UpperLeft);

        static GUIStyle Named(string name, int size, TextAnchor anchor) => new()
        {
            name = name,
            fontSize = size,
            alignment = anchor,
            padding = new RectOffset(4, 4, 3, 3),
            margin = new RectOffset(4, 4, 4, 4),
            normal = { textColor = Color.white },
        };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            MinWidth,
            MinHeight,
            MaxWidth,
            MaxHeight,
        }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept only in memory here. The engine's property reads and writes the operating system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        public static GUISkin skin
        {
            // Created on first use with four fixed styles: size 12, white text, padding 4/4/3/3
            // and margin 4 on every side. The engine's built-in skin is used instead there.
            get => GuiRecorder.Skin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => GuiRecorder.Skin = value;
        }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style is ignored and nothing is drawn. The text and its screen rect become one line
        /// of the recorded screen, and null or empty text records nothing.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Record("Label", content?.text, position);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        /// <summary>
        /// Scale mode, blending and aspect are ignored. Only a texture with a name, other than the
        /// white texture, is recorded, whereas the engine draws any texture it is given.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => GuiRecorder.Texture(image, position);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new(GUILayoutOption.Kind.Width, w);
        public static GUILayoutOption Height(float h) => new(GUILayoutOption.Kind.Height, h);
        public static GUILayoutOption MinHeight(float h) => new(GUILayoutOption.Kind.MinHeight, h);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Record("Label", content?.text, GuiRecorder.Next(content, style, options));

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        /// <summary>
        /// Returns true during the Repaint pass when a queued click matches the label, with no
        /// mouse involved. In the engine a button reports its click on the mouse-up event, not on
        /// Repaint.
        /// </summary>
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Button(content?.text, GuiRecorder.Next(content, style, options));

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GuiRecorder.TextField(text, maxLength, GuiRecorder.Next(new GUIContent(text), style, options));

        public static void Space(float pixels) => GuiRecorder.Space(pixels);

        public static void BeginArea(Rect screenRect) => GuiRecorder.BeginArea(screenRect);
        /// <summary>
        /// Ending an area that sits inside another group advances that group's cursor by the area's
        /// size. In the engine, an area takes no space in the enclosing layout.
        /// </summary>
        public static void EndArea() => GuiRecorder.EndGroup();
        /// <summary>
        /// The options are ignored, so the row sizes itself only from what is placed in it.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiRecorder.BeginGroup(true);
        public static void EndHorizontal() => GuiRecorder.EndGroup();
    }

    // Records the frame's IMGUI calls and plays back the host's clicks and typing.
    internal static class GuiRecorder
    {
        sealed class Group
        {
            public Vector2 origin;
            public Vector2 cursor;
            public bool horizontal;
            public float width;
            public float extent;
        }

        static readonly List<string> current = new();
        static readonly List<string> currentButtons = new();
        static readonly List<string> clicks = new();
        static readonly List<(string key, string text)> typing = new();
        static readonly Stack<Group> groups = new();
        static readonly Stack<Vector2> offsets = new();

        internal static GUISkin Skin;
        internal static string NextControlName;
        internal static List<string> LastScreen = new();
        internal static List<string> LastButtons = new();

        internal static void QueueClick(string label) => clicks.Add(label);

        internal static void Reset()
        {
            clicks.Clear();
            typing.Clear();
            current.Clear();
            currentButtons.Clear();
            LastScreen = new List<string>();
            LastButtons = new List<string>();
            Skin = null;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUI.enabled = true;
        }

        internal static void QueueType(string key, string text) => typing.Add((key, text));

        internal static void RunOnGui()
        {
            current.Clear();
            currentButtons.Clear();
            groups.Clear();
            offsets.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Engine.RunLoop(m => m.OnGUI, false);
            // A click lands on the frame it was made in: one that no drawn button took is gone.
            clicks.Clear();
            GUI.matrix = Matrix4x4.identity;
            LastScreen = new List<string>(current);
            LastButtons = new List<string>(currentButtons);
        }

        static Rect ToScreen(Rect r)
        {
            foreach (var o in offsets)
            {
                r.x += o.x;
                r.y += o.y;
            }

            var m = GUI.matrix;
            var p0 = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            var p1 = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(MathF.Min(p0.x, p1.x), MathF.Min(p0.y, p1.y), MathF.Max(p0.x, p1.x), MathF.Max(p0.y, p1.y));
        }

        static string Where(Rect r)
        {
            var s = ToScreen(r);
            return string.Format(CultureInfo.InvariantCulture, " @({0:0},{1:0} {2:0}x{3:0})", s.x, s.y, s.width, s.height);
        }

        internal static void Record(string kind, string text, Rect rect)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            current.Add($"[{kind}] {text.Replace("\n", " / ")}{Where(rect)}");
        }

        internal static void Texture(Texture image, Rect rect)
        {
            // Plain fills are decoration; named textures are worth a line.
            if (image != null && !string.IsNullOrEmpty(image.name) && image != Texture2D.whiteTexture)
            {
                current.Add($"[Texture] {image.name}{Where(rect)}");
            }
        }

        // Case and surrounding spaces are ignored; a trailing '*' matches any label with that start.
        static bool Matches(string label, string text)
        {
            label = label?.Trim() ?? string.Empty;
            text = text?.Trim() ?? string.Empty;
            return label.EndsWith('*')
                ? text.StartsWith(label.Substring(0, label.Length - 1).TrimEnd(), StringComparison.OrdinalIgnoreCase)
                : string.Equals(label, text, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Button(string text, Rect rect)
        {
            text ??= string.Empty;
            current.Add($"[Button] {text}{(GUI.enabled ? string.Empty : " (disabled)")}{Where(rect)}");
            currentButtons.Add(text);
            if (!GUI.enabled)
            {
                return false;
            }

            var i = clicks.FindIndex(c => Matches(c, text));
            if (i < 0)
            {
                return false;
            }

            clicks.RemoveAt(i);
            GUI.changed = true;
            return true;
        }

        internal static string TextField(string text, int maxLength, Rect rect)
        {
            text ??= string.Empty;
            var name = NextControlName;
            NextControlName = null;
            var i = typing.FindIndex(t => t.key == null || t.key == text || (name != null && t.key == name));
            if (i >= 0 && GUI.enabled)
            {
                text = typing[i].text ?? string.Empty;
                typing.RemoveAt(i);
                GUI.changed = true;
            }

            if (maxLength >= 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength);
            }

            current.Add($"[TextField] \"{text}\"{Where(rect)}");
            return text;
        }

        internal static void BeginArea(Rect r) => groups.Push(new Group { origin = r.position, cursor = r.position, width = r.width });

        internal static void BeginGroup(bool horizontal)
        {
            var parent = groups.Count > 0 ? groups.Peek() : new Group { width = Screen.width };
            groups.Push(new Group { origin = parent.cursor, cursor = parent.cursor, horizontal = horizontal, width = parent.width });
        }

        internal static void EndGroup()
        {
            if (groups.Count == 0)
            {
                return;
            }

            var g = groups.Pop();
            if (groups.Count > 0)
            {
                var size = g.horizontal ? new Vector2(g.cursor.x - g.origin.x, g.extent) : new Vector2(g.width, g.cursor.y - g.origin.y);
                Advance(groups.Peek(), size);
            }
        }

        static void Advance(Group g, Vector2 size)
        {
            if (g.horizontal)
            {
                g.cursor.x += size.x;
                g.extent = MathF.Max(g.extent, size.y);
            }
            else
            {
                g.cursor.y += size.y;
                g.extent = MathF.Max(g.extent, size.x);
            }
        }

        internal static void Space(float pixels)
        {
            if (groups.Count > 0)
            {
                Advance(groups.Peek(), groups.Peek().horizontal ? new Vector2(pixels, 0f) : new Vector2(0f, pixels));
            }
        }

        // The next layout rect: a vertical stack (or a row) inside the current area.
        internal static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (groups.Count == 0)
            {
                groups.Push(new Group { width = Screen.width });
            }

            var g = groups.Peek();
            var natural = (style ?? GUI.skin.label).CalcSize(content ?? GUIContent.none);
            var w = g.horizontal ? natural.x : g.width;
            var h = natural.y;
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width:
                        w = o.value;
                        break;
                    case GUILayoutOption.Kind.Height:
                        h = o.value;
                        break;
                    case GUILayoutOption.Kind.MinWidth:
                        w = MathF.Max(w, o.value);
                        break;
                    case GUILayoutOption.Kind.MinHeight:
                        h = MathF.Max(h, o.value);
                        break;
                    case GUILayoutOption.Kind.MaxWidth:
                        w = MathF.Min(w, o.value);
                        break;
                    case GUILayoutOption.Kind.MaxHeight:
                        h = MathF.Min(h, o.value);
                        break;
                }
            }

            var r = new Rect(g.cursor.x, g.cursor.y, w, h);
            Advance(g, new Vector2(w, h));
            return r;
        }
    }
}
