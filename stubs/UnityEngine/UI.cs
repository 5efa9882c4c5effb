// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events): only the members that UpdateWorker.cs calls.
// The console is the screen: a Text prints its GameObject's name and its new text whenever the text changes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        string m_text = "";

        public string text
        {
            get => m_text;
            set
            {
                if ((value ?? "") != m_text)
                {
                    m_text = value ?? "";
                    Console.WriteLine("[" + name + "] " + m_text);
                }
            }
        }
    }

    public class Image : Component
    {
        public float fillAmount { get; set; }
        public Sprite sprite { get; set; }
        public Material material { get; set; }
        /// <summary>
        /// Unity's Image.material falls back to a default material when none is set, but here
        /// material and materialForRendering stay null until one is assigned.
        /// </summary>
        public Material materialForRendering => material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Button : Component
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class CanvasScaler : Component
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public class GraphicRaycaster : Component
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray())
            {
                call();
            }
        }
    }
}
