// Stands in for Unity's UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems,
// UnityEngine.Profiling and TMPro, which cannot run here: the components only hold what the
// scripts set, and the host draws their texts.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
    public class UnityEvent<T> {
        event Action<T> _listeners;

        public void AddListener(Action<T> call) => _listeners += call;

        public void RemoveListener(Action<T> call) => _listeners -= call;

        public void Invoke(T arg) => _listeners?.Invoke(arg);
    }
}

namespace UnityEngine.UI {
    public class Text : MonoBehaviour {
        public string text { get; set; } = "";
    }

    public class InputField : MonoBehaviour {
        string _text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        public string text {
            get => _text;
            set {
                if (_text == value) {
                    return;
                }

                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        public int caretPosition { get; set; }

        // The host types into the field whenever the console is open, so a click has nothing to
        // activate.
        public void OnPointerClick(PointerEventData eventData) { }
    }
}

namespace UnityEngine.EventSystems {
    public class EventSystem : MonoBehaviour {
        public static EventSystem current { get; private set; }

        void OnEnable() => current = this;

        void OnDisable() => current = null;

        // The host sends keys to the console's field itself, so selection has nothing to move.
        public void SetSelectedGameObject(GameObject selected) { }
    }

    public class PointerEventData {
        public PointerEventData(EventSystem eventSystem) { }
    }
}

namespace UnityEngine.Profiling {
    public class Recorder {
        readonly string _name;

        Recorder(string name) {
            _name = name;
        }

        public static Recorder Get(string samplerName) => new Recorder(samplerName);

        public bool enabled { get; set; }

        public bool isValid => Array.IndexOf(FrameLoop.markers, _name) >= 0;

        /// <summary>
        /// While enabled, the time of this marker in the last frame.
        /// </summary>
        public long elapsedNanoseconds => enabled && FrameLoop.lastFrameNanoseconds.TryGetValue(_name, out long nanoseconds) ? nanoseconds : 0;
    }
}

namespace TMPro {
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }
    }

    public class TMP_FontAsset : UnityEngine.Object {
        public static TMP_FontAsset CreateFontAsset(UnityEngine.Font font) => new TMP_FontAsset { name = font.name };
    }
}
