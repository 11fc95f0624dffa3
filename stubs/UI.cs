// Stand-in for Unity's UI (UnityEngine.UI), its events (UnityEngine.Events) and TextMeshPro (TMPro):
// the widgets keep their state and fire their events; nothing is drawn.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction listeners;
        public void AddListener(UnityAction call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float current;
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform handleRect;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        // Kept inside min..max (and whole, if asked); a change fires onValueChanged.
        public float value
        {
            get => current;
            set
            {
                // Math.Clamp throws when minValue is above maxValue; Unity's Slider clamps with
                // Mathf.Clamp, which does not throw.
                var next = Math.Clamp(value, minValue, maxValue);
                next = wholeNumbers ? MathF.Round(next) : next;
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutElement : Behaviour { }

    public class ContentSizeFitter : Behaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }
}
