// Stand-in for the engine's UI packages: TMPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_InputField),
// UnityEngine.UI (Graphic, Image, RawImage, Text, Selectable, Button), Canvas and UnityEngine.Events (UnityEvent, UnityAction).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal static void Call(Delegate d, params object[] args)
        {
            try { d.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        /// <summary>
        /// Calls only runtime listeners; Unity's UnityEvent also runs persistent calls set in the
        /// Inspector.
        /// </summary>
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in m_Calls.ToArray()) Call(a, arg0); }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity's RenderMode also has ScreenSpaceCamera and WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas => isRootCanvas ? this : transform.parent.GetComponentInParent<Canvas>().rootCanvas;
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        internal Color m_Color = Color.white;
        /// <summary>
        /// Only stores the color, whereas Unity's Graphic also marks itself dirty for redraw.
        /// </summary>
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0 }
        internal Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        internal string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
