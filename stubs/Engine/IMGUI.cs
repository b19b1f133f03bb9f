// Stand-in for the engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event) and Screen,
// with a stand-in-only record of what each frame draws (GuiRecord).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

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
        /// <summary>Entries drawn so far in the OnGUI pass that is running (or the last one).</summary>
        public static List<GuiEntry> Current => s_Current;
        public static IEnumerable<string> Texts { get { foreach (GuiEntry e in LastFrame) if (!string.IsNullOrEmpty(e.text)) yield return e.text; } }
        public static bool Contains(string fragment) { foreach (GuiEntry e in LastFrame) if (e.text != null && e.text.Contains(fragment)) return true; return false; }
        public static void QueueClick(string buttonText) => s_Clicks.Add(buttonText);
        /// <summary>Text that GUI.TextField / GUILayout.TextField whose current text matches <paramref name="currentText"/> returns next.</summary>
        public static void QueueTextInput(string currentText, string newText) => s_TextInput[currentText ?? ""] = newText;
        public static void Clear() { s_Current = new List<GuiEntry>(); LastFrame = new List<GuiEntry>(); s_Clicks.Clear(); s_TextInput.Clear(); }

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
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { m_Name = name ?? ""; }
        public int fontSize { get; set; } = 14;
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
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
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; font = other.font;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        /// <summary>Approximate text metrics: 0.55 em per character, 1.2 em per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = StripTags(content?.text ?? "");
            float em = fontSize > 0 ? fontSize : 13;
            int lines = 1, longest = 0, cur = 0;
            foreach (char c in t) { if (c == '\n') { lines++; longest = Math.Max(longest, cur); cur = 0; } else cur++; }
            longest = Math.Max(longest, cur);
            return new Vector2(longest * em * 0.55f + padding.horizontal, lines * em * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            Vector2 s = CalcSize(content);
            if (!wordWrap || width <= 0f || s.x <= width) return s.y;
            return s.y * Mathf.Ceil(s.x / width);
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        internal static string StripTags(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName ?? "" };
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (GUIStyle s in customStyles) if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    public sealed class Event
    {
        internal static Event s_Current;
        public static Event current { get => s_Current; set => s_Current = value; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public string commandName { get; set; } = "";
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public void Use() { type = EventType.Used; }
        public Event() { }
        public Event(Event other) { type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; }
    }

    public static class GUI
    {
        private static GUISkin s_Skin;
        private static readonly Stack<Vector2> s_Groups = new Stack<Vector2>();
        private static Vector2 s_Offset;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static GUISkin skin
        {
            get { if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>(); return s_Skin; }
            set => s_Skin = value;
        }

        internal static void ResetState()
        {
            s_Skin = null; color = Color.white; contentColor = Color.white; backgroundColor = Color.white; depth = 0; enabled = true; changed = false;
            matrix = Matrix4x4.identity; s_Groups.Clear(); s_Offset = Vector2.zero; s_Focus = null; s_NextName = null;
        }

        private static Rect Abs(Rect r) => new Rect(r.x + s_Offset.x, r.y + s_Offset.y, r.width, r.height);
        private static string T(GUIContent c) => c?.text ?? "";

        public static void Label(Rect position, string text) => GuiRecord.Add("Label", Abs(position), text ?? "");
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecord.Add("Label", Abs(position), text ?? "");
        public static void Label(Rect position, GUIContent content) => GuiRecord.Add("Label", Abs(position), T(content), content?.image);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiRecord.Add("Label", Abs(position), T(content), content?.image);
        public static void Label(Rect position, Texture image) => GuiRecord.Add("Label", Abs(position), "", image);
        public static void Box(Rect position, string text) => GuiRecord.Add("Box", Abs(position), text ?? "");
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecord.Add("Box", Abs(position), text ?? "");
        public static void Box(Rect position, GUIContent content) => GuiRecord.Add("Box", Abs(position), T(content), content?.image);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiRecord.Add("Box", Abs(position), T(content), content?.image);
        public static void Box(Rect position, Texture image) => GuiRecord.Add("Box", Abs(position), "", image);

        public static bool Button(Rect position, string text) => DoButton(position, text ?? "", null);
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text ?? "", null);
        public static bool Button(Rect position, GUIContent content) => DoButton(position, T(content), content?.image);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, T(content), content?.image);
        public static bool Button(Rect position, Texture image) => DoButton(position, "", image);
        public static bool RepeatButton(Rect position, string text) => DoButton(position, text ?? "", null);
        /// <summary>A left click this frame at the mouse (GUI space, y down, through GUI.matrix) inside the rect.</summary>
        private static bool ClickedAt(Rect r)
        {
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
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => DoToggle(position, value, text ?? "");
        public static bool Toggle(Rect position, bool value, GUIContent content) => DoToggle(position, value, T(content));
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => DoToggle(position, value, T(content));
        internal static bool DoToggle(Rect position, bool value, string text)
        {
            GuiRecord.Add("Toggle", Abs(position), text);
            if (enabled && GuiRecord.TakeClick(text)) { changed = true; return !value; }
            return value;
        }

        public static string TextField(Rect position, string text) => DoTextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength);
        public static string TextArea(Rect position, string text) => DoTextField(position, text, -1);
        public static string TextArea(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1);
        public static string PasswordField(Rect position, string password, char maskChar) => DoTextField(position, password, -1);
        internal static string DoTextField(Rect position, string text, int maxLength)
        {
            GuiRecord.Add("TextField", Abs(position), text ?? "");
            string r = enabled ? GuiRecord.TakeText(text ?? "") : text;
            if (maxLength >= 0 && r != null && r.Length > maxLength) r = r.Substring(0, maxLength);
            if (r != text) changed = true;
            return r;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            GuiRecord.Add("Slider", Abs(position), value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
        {
            GuiRecord.Add("Slider", Abs(position), value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
        public static int Toolbar(Rect position, int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++) if (DoButton(new Rect(position.x + i * position.width / texts.Length, position.y, position.width / texts.Length, position.height), texts[i], null)) selected = i;
            return selected;
        }
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => Toolbar(position, selected, texts);

        public static void DrawTexture(Rect position, Texture image) => GuiRecord.Add("Texture", Abs(position), image != null ? image.name : "", image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static void BeginGroup(Rect position) { s_Groups.Push(s_Offset); s_Offset += position.position; }
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position);
        public static void EndGroup() { if (s_Groups.Count > 0) s_Offset = s_Groups.Pop(); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { BeginGroup(position); s_Offset -= scrollPosition; return scrollPosition; }
        public static void EndScrollView() => EndGroup();

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiRecord.Add("Window", Abs(clientRect), text ?? "");
            BeginGroup(clientRect);
            try { func?.Invoke(id); } finally { EndGroup(); }
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }

        private static string s_NextName, s_Focus;
        public static void SetNextControlName(string name) => s_NextName = name;
        public static string GetNameOfFocusedControl() => s_Focus ?? "";
        public static void FocusControl(string name) => s_Focus = name;
        public static void UnfocusWindow() { }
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
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("maxw", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("minh", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("maxh", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expw", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("exph", expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Next(text, GUI.skin.label, options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(text, style, options), text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(Next(content?.text, GUI.skin.label, options), content);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Label(Next("", GUI.skin.label, options), image);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Next(text, GUI.skin.box, options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Next(text, style, options), text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(text, GUI.skin.button, options, 21f), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(text, style, options, 21f), text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(Next(content?.text, GUI.skin.button, options, 21f), content);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.Button(Next(text, GUI.skin.button, options, 21f), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(text, GUI.skin.toggle, options), value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Next(text, style, options), value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Next(text, GUI.skin.textField, options, 20f), text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(Next(text, GUI.skin.textField, options, 20f), text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(Next(text, style, options, 20f), text);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.TextArea(Next(text, GUI.skin.textArea, options, 20f), text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.HorizontalSlider(Next("", GUI.skin.horizontalSlider, options, 12f), value, leftValue, rightValue);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Toolbar(Next(string.Join(" ", texts), GUI.skin.button, options, 21f), selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => Toolbar(selected, texts, options);
        public static void Space(float pixels) { Frame f = Top; if (f.horizontal) f.cursor.x += pixels; else f.cursor.y += pixels; }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, null);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(true, null);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, null);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { if (!string.IsNullOrEmpty(text)) GuiRecord.Add("Box", new Rect(Top.area.x + Top.cursor.x, Top.area.y + Top.cursor.y, Top.area.width, 0f), text); Begin(false, null); }
        public static void EndVertical() => End();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Begin(false, null); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { Begin(false, null); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { Begin(false, null); return scrollPosition; }
        public static void EndScrollView() => End();
        public static void BeginArea(Rect screenRect) { s_Stack.Push(new Frame { area = screenRect, cursor = Vector2.zero, horizontal = false }); if (s_Stack.Count == 1) s_Frame = Time.frameCount; }
        public static void BeginArea(Rect screenRect, string text) { GuiRecord.Add("Box", screenRect, text ?? ""); BeginArea(screenRect); }
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect, text);
        public static void EndArea() { if (s_Stack.Count > 0) s_Stack.Pop(); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GuiRecord.Add("Window", screenRect, text ?? "");
            BeginArea(new Rect(screenRect.x, screenRect.y + 18f, screenRect.width, screenRect.height - 18f));
            try { func?.Invoke(id); } finally { EndArea(); }
            return screenRect;
        }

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

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        private static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);
        public static int sleepTimeout { get; set; }
        /// <summary>Changes the screen size that Screen.width/height report.</summary>
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = Math.Max(1, width); s_Height = Math.Max(1, height); fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { SetResolution(width, height, fullscreenMode != FullScreenMode.Windowed); fullScreenMode = fullscreenMode; }
        internal static void ResetState() { s_Width = 1920; s_Height = 1080; fullScreen = true; }
    }
}
