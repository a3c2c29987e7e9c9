// Plain stand-in for Unity's UI and TextMeshPro packages, not Unity: the widgets keep their values and call
// their listeners; nothing is drawn, the console prints what changes.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems {
    public enum EventTriggerType { PointerEnter, PointerExit }
    public class BaseEventData { }

    public class EventTrigger : MonoBehaviour {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
        public List<Entry> triggers = new List<Entry>();
    }
}

namespace UnityEngine.UI {
    public class Image : Behaviour {
        public Color color = Color.white;
        public Sprite sprite;
    }

    public class Button : Behaviour {
        public UnityEvent onClick = new UnityEvent();
    }

    /// <summary>Keeps its value within minValue..maxValue; a change, from code too, calls onValueChanged.</summary>
    public class Slider : Behaviour {
        private float min, max = 1f, current;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float minValue { get => min; set { min = value; this.value = current; } }
        public float maxValue { get => max; set { max = value; this.value = current; } }
        public float value {
            get => current;
            set {
                float v = Mathf.Clamp(value, min, max);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace TMPro {
    using UnityEngine;

    public class TMP_Text : Behaviour {
        private string shown = "";
        public Color color = Color.white;
        public string text {
            get => shown;
            set {
                if (shown == value) return;
                shown = value;
                if (gameObject != null && gameObject.activeInHierarchy) GameLoop.Echo(name + ": " + value.Replace("\n", " / "));
            }
        }
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Behaviour {
        /// <summary>The field that has the keyboard, as ActivateInputField leaves it.</summary>
        public static TMP_InputField focused;
        /// <summary>
        /// A plain field: assigning text raises nothing here, whereas Unity's TMP_InputField fires
        /// onValueChanged when its text changes. onSubmit fires only when something invokes it.
        /// </summary>
        public string text = "";
        public UnityEngine.Events.UnityEvent<string> onSubmit = new UnityEngine.Events.UnityEvent<string>();
        public void ActivateInputField() => focused = this;
    }
}
