// Stand-in for the engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event) and Screen,
// with a stand-in-only record of what each frame draws (GuiRecord).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum ScaleMode { StretchToFill = 0 }
    public enum EventType { KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>Stand-in only: one IMGUI call recorded during OnGUI.</summary>
    public sealed class GuiEntry
    {
        public int frame;
        public string kind;
        public string text;
        public Rect rect;
        public Color color;
        public Texture texture;
        public override string ToString() => kind + " \"" + text + "\" " + rect;
    }

    /// <summary>Stand-in only: what IMGUI drew. <see cref="LastFrame"/> holds the last completed OnGUI pass.</summary>
    public static class GuiRecord
    {
        private static List<GuiEntry> s_Current = new List<GuiEntry>();
        private static readonly List<string> s_Clicks = new List<string>();
        private static readonly Dictionary<string, string> s_TextInput = new Dictionary<string, string>();
        public static List<GuiEntry> LastFrame { get; private set; } = new List<GuiEntry>();
        public static bool Contains(string fragment) { foreach (GuiEntry e in LastFrame) if (e.text != null && e.text.Contains(fragment)) return true; return false; }
        public static void QueueClick(string buttonText) => s_Clicks.Add(buttonText);
        /// <summary>Text that GUI.TextField / GUILayout.TextField whose current text matches <paramref name="currentText"/> returns next.</summary>
        public static void QueueTextInput(string currentText, string newText) => s_TextInput[currentText ?? ""] = newText;

        internal static void BeginFrame() { s_Current = new List<GuiEntry>(); }
        internal static void EndFrame() { LastFrame = s_Current; s_Clicks.Clear(); }
        internal static void Add(string kind, Rect rect, string text, Texture texture = null)
        {
            s_Current.Add(new GuiEntry { frame = Time.frameCount, kind = kind, text = text, rect = rect, color = GUI.color, texture = texture });
        }
        internal static bool TakeClick(string text)
        {
            int i = s_Clicks.IndexOf(text ?? "");
            if (i < 0) return false;
            s_Clicks.RemoveAt(i);
            return true;
        }
        internal static string TakeText(string current)
        {
            if (current != null && s_TextInput.TryGetValue(current, out string t)) { s_TextInput.Remove(current); return t; }
            return current;
        }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { m_Name = name ?? ""; }
        public int fontSize { get; set; } = 14;
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>Approximate text metrics: 0.55 em per character, 1.2 em per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = StripTags(content?.text ?? "");
            float em = fontSize > 0 ? fontSize : 13;
            int lines = 1, longest = 0, cur = 0;
            foreach (char c in t) { if (c == '\n') { lines++; longest = Math.Max(longest, cur); cur = 0; } else cur++; }
            longest = Math.Max(longest, cur);
            return new Vector2(longest * em * 0.55f, lines * em * 1.2f);
        }
        internal static string StripTags(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
    }

    public sealed class Event
    {
        /// <summary>
        /// This stays null until code assigns it; Unity sets it for each OnGUI call.
        /// </summary>
        internal static Event s_Current;
        public static Event current { get => s_Current; set => s_Current = value; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { type = EventType.Used; }
        public Event() { }
    }

    public static class GUI
    {
        private static GUISkin s_Skin;
        private static readonly Stack<Vector2> s_Groups = new Stack<Vector2>();
        private static Vector2 s_Offset;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin
        {
            get { if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>(); return s_Skin; }
            set => s_Skin = value;
        }

        private static Rect Abs(Rect r) => new Rect(r.x + s_Offset.x, r.y + s_Offset.y, r.width, r.height);
        private static string TextOf(GUIContent c) => c?.text ?? "";

        public static void Label(Rect position, string text) => GuiRecord.Add("Label", Abs(position), text ?? "");
        /// <summary>
        /// The style argument is ignored here, as in every styled overload in this stub; Unity
        /// draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecord.Add("Label", Abs(position), text ?? "");
        public static void Box(Rect position, string text) => GuiRecord.Add("Box", Abs(position), text ?? "");
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecord.Add("Box", Abs(position), text ?? "");
        public static void Box(Rect position, GUIContent content) => GuiRecord.Add("Box", Abs(position), TextOf(content), content?.image);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiRecord.Add("Box", Abs(position), TextOf(content), content?.image);
        public static void Box(Rect position, Texture image) => GuiRecord.Add("Box", Abs(position), "", image);

        public static bool Button(Rect position, string text) => DoButton(position, text ?? "", null);
        /// <summary>A left click this frame at the mouse (GUI space, y down, through GUI.matrix) inside the rect.</summary>
        private static bool ClickedAt(Rect r)
        {
            // A click counts on the frame the mouse button goes down; Unity's GUI.Button reports
            // it when the button is released over the rect.
            if (!Input.GetMouseButtonDown(0)) return false;
            Vector3 mouse = matrix.inverse.MultiplyPoint3x4(new Vector3(Input.mousePosition.x, Screen.height - Input.mousePosition.y, 0f));
            return r.Contains(new Vector2(mouse.x, mouse.y));
        }

        internal static bool DoButton(Rect position, string text, Texture image)
        {
            GuiRecord.Add("Button", Abs(position), text, image);
            if (!enabled) return false;
            bool clicked = GuiRecord.TakeClick(text) || ClickedAt(Abs(position));
            if (clicked) changed = true;
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text) => DoToggle(position, value, text ?? "");
        internal static bool DoToggle(Rect position, bool value, string text)
        {
            GuiRecord.Add("Toggle", Abs(position), text);
            // Only a queued click flips a toggle in this stub; a mouse click on the rect never
            // does, unlike Unity.
            if (enabled && GuiRecord.TakeClick(text)) { changed = true; return !value; }
            return value;
        }
        public static string TextField(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength);
        internal static string DoTextField(Rect position, string text, int maxLength)
        {
            GuiRecord.Add("TextField", Abs(position), text ?? "");
            // Only queued text changes the value and keystrokes are never read, unlike Unity,
            // which edits the focused field from keyboard input.
            string r = enabled ? GuiRecord.TakeText(text ?? "") : text;
            if (maxLength >= 0 && r != null && r.Length > maxLength) r = r.Substring(0, maxLength);
            if (r != text) changed = true;
            return r;
        }

        /// <summary>The left button held with the mouse on the slider (a click or a drag) sets the value from the mouse's x.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Rect r = Abs(position);
            GuiRecord.Add("Slider", r, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!enabled || !InputState.s_Mouse[0]) return value;
            Vector3 mouse = matrix.inverse.MultiplyPoint3x4(new Vector3(Input.mousePosition.x, Screen.height - Input.mousePosition.y, 0f));
            // The value follows the mouse only while it is over the rect; Unity keeps a grabbed
            // slider following a drag that leaves it.
            if (!r.Contains(new Vector2(mouse.x, mouse.y))) return value;
            changed = true;
            return Mathf.Lerp(leftValue, rightValue, (mouse.x - r.x) / r.width);
        }

        public static void DrawTexture(Rect position, Texture image) => GuiRecord.Add("Texture", Abs(position), image != null ? image.name : "", image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static void BeginGroup(Rect position) { s_Groups.Push(s_Offset); s_Offset += position.position; }
        public static void EndGroup() { if (s_Groups.Count > 0) s_Offset = s_Groups.Pop(); }

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiRecord.Add("Window", Abs(clientRect), text ?? "");
            BeginGroup(clientRect);
            try { func?.Invoke(id); } finally { EndGroup(); }
            return clientRect;
        }
        /// <summary>
        /// This does nothing in the stub, and Window returns its rect unchanged, so a window never
        /// moves; in Unity this lets the user drag the window.
        /// </summary>
        public static void DragWindow(Rect position) { }

        private static string s_NextName, s_Focus;
        /// <summary>
        /// Focus changes here only through FocusControl; clicking a named control does not focus it
        /// as it does in Unity.
        /// </summary>
        public static void SetNextControlName(string name) => s_NextName = name;
        public static string GetNameOfFocusedControl() => s_Focus ?? "";
        public static void FocusControl(string name) => s_Focus = name;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_Kind; internal readonly float m_Value;
        internal GUILayoutOption(string kind, float value) { m_Kind = kind; m_Value = value; }
    }

    /// <summary>Automatic layout: controls are stacked (vertically, or horizontally inside BeginHorizontal) from the current area.</summary>
    public static class GUILayout
    {
        private sealed class Frame { public bool horizontal; public Vector2 cursor; public Rect area; }
        private static readonly Stack<Frame> s_Stack = new Stack<Frame>();
        private static Frame Top
        {
            get
            {
                if (s_Stack.Count == 0 || s_Frame != Time.frameCount) { s_Stack.Clear(); s_Frame = Time.frameCount; s_Stack.Push(new Frame { area = new Rect(0, 0, Screen.width, Screen.height), cursor = Vector2.zero }); }
                return s_Stack.Peek();
            }
        }
        private static int s_Frame = -1;

        private static Rect Next(string text, GUIStyle style, GUILayoutOption[] options, float defaultHeight = 0f)
        {
            Frame f = Top;
            Vector2 size = (style ?? GUI.skin.label).CalcSize(new GUIContent(text ?? ""));
            if (defaultHeight > 0f) size.y = Mathf.Max(size.y, defaultHeight);
            if (options != null) foreach (GUILayoutOption o in options)
                {
                    if (o == null) continue;
                    if (o.m_Kind == "w" || o.m_Kind == "minw") size.x = o.m_Kind == "w" ? o.m_Value : Mathf.Max(size.x, o.m_Value);
                    if (o.m_Kind == "h" || o.m_Kind == "minh") size.y = o.m_Kind == "h" ? o.m_Value : Mathf.Max(size.y, o.m_Value);
                    if (o.m_Kind == "maxw") size.x = Mathf.Min(size.x, o.m_Value);
                    if (o.m_Kind == "expw" && o.m_Value > 0f && !f.horizontal) size.x = f.area.width;
                }
            if (!f.horizontal && (options == null || Array.TrueForAll(options, o => o == null || (o.m_Kind != "w" && o.m_Kind != "maxw")))) size.x = Mathf.Max(size.x, f.area.width);
            Rect r = new Rect(f.area.x + f.cursor.x, f.area.y + f.cursor.y, size.x, size.y);
            if (f.horizontal) f.cursor.x += size.x + 4f; else f.cursor.y += size.y + 2f;
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("w", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("h", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minw", minWidth);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Next(text, GUI.skin.label, options), text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Next(text, GUI.skin.box, options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Next(text, style, options), text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(text, GUI.skin.button, options, 21f), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(text, GUI.skin.toggle, options), value, text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.HorizontalSlider(Next("", GUI.skin.horizontalSlider, options, 12f), value, leftValue, rightValue);

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null);
        public static void EndHorizontal() => End();
        /// <summary>
        /// This neither scrolls nor clips: the position comes back unchanged and the options are
        /// ignored, while Unity updates the position from user input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Begin(false, null); return scrollPosition; }
        public static void EndScrollView() => End();

        private static void Begin(bool horizontal, GUIStyle style)
        {
            Frame parent = Top;
            Rect r = new Rect(parent.area.x + parent.cursor.x, parent.area.y + parent.cursor.y, parent.horizontal ? 0f : parent.area.width - parent.cursor.x, 0f);
            s_Stack.Push(new Frame { horizontal = horizontal, area = r, cursor = Vector2.zero });
        }
        private static void End()
        {
            if (s_Stack.Count <= 1) return;
            Frame f = s_Stack.Pop();
            Frame parent = s_Stack.Peek();
            float w = f.horizontal ? f.cursor.x : f.area.width, h = f.horizontal ? 22f : f.cursor.y;
            if (parent.horizontal) parent.cursor.x += w + 4f; else parent.cursor.y += h + 2f;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 by 1080 here; Unity reports the real window size.
        /// </summary>
        private static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
    }
}
