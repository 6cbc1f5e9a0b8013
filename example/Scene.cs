// Plays Unity's part for the scripts in src/: builds what the game's scene would hold, feeds keys
// and draws the shown texts; Program runs the frames.
using System;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalbeTo.Example {
    public class Scene {
        public readonly GameObject console = Inactive("Console");
        public readonly GameObject consoleContainer = new GameObject("Console Container");
        public readonly InputField input;
        public readonly TextMeshProUGUI output;
        public readonly GameObject overlay = Inactive("Overlay");
        public readonly GameObject overlayContainer = new GameObject("Overlay Container");
        public readonly Text[] overlayTexts = new Text[4];
        readonly GameObject _eventSystem = new GameObject("EventSystem");

        public Scene() {
            _eventSystem.AddComponent<EventSystem>();

            input  = consoleContainer.AddComponent<InputField>();
            output = consoleContainer.AddComponent<TextMeshProUGUI>();
            Load(console.AddComponent<DevCmdManager>(), ("_debugContainer", consoleContainer), ("_inputObj", input), ("_outputText", output));

            for (int i = 0; i < overlayTexts.Length; i++) {
                overlayTexts[i] = overlayContainer.AddComponent<Text>();
            }
            Load(overlay.AddComponent<DebugData>(),
                 ("_container", overlayContainer),
                 ("_standardTextUI", overlayTexts[0]),
                 ("_customTextUI", overlayTexts[1]),
                 ("_customDataTextUI", overlayTexts[2]),
                 ("_recorderTextUI", overlayTexts[3]));

            console.SetActive(true);
            overlay.SetActive(true);
        }

        static GameObject Inactive(string name) {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            return gameObject;
        }

        // Sets [SerializeField] fields, as Unity's loader does from the scene file.
        static void Load(object component, params (string name, object value)[] fields) {
            foreach (var field in fields) {
                component.GetType().GetField(field.name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, field.value);
            }
        }

        /// <summary>
        /// Reports a key press to Input; while the console is open, the key also edits its input
        /// field or calls the console's functions, as a game binds them.
        /// </summary>
        public void Key(ConsoleKeyInfo key) {
            KeyCode code = ToKeyCode(key);
            Input.ReportKeyDown(code);

            if (!DevCmdManager.isConsoleEnabled) {
                return;
            }

            // As in Unity, an exception thrown by a script is logged rather than ending the game.
            try {
                if (code != KeyCode.Tab) {
                    DevCmdManager.ClearTabComplete();
                }

                switch (code) {
                    case KeyCode.Return:    DevCmdManager.ProcessCommand(); break;
                    case KeyCode.Tab:       DevCmdManager.TryTabComplete(); break;
                    case KeyCode.UpArrow:   DevCmdManager.TryGoBackInHistory(); break;
                    case KeyCode.DownArrow: DevCmdManager.TryGoForwardInHistory(); break;
                    case KeyCode.Escape:    DevCmdManager.SetConsoleEnabled(false); break;
                    case KeyCode.W when key.Modifiers.HasFlag(ConsoleModifiers.Control):
                        DevCmdManager.DeleteWord();
                        break;
                    case KeyCode.Backspace:
                        if (input.text.Length > 0) {
                            input.text = input.text.Substring(0, input.text.Length - 1);
                        }
                        break;
                    default:
                        if (!char.IsControl(key.KeyChar)) {
                            input.text += key.KeyChar;
                        }
                        break;
                }
            } catch (Exception exception) {
                Debug.LogException(exception);
            }
        }

        // Unity numbers a letter or symbol key by its lower-case character.
        static KeyCode ToKeyCode(ConsoleKeyInfo key) => key.Key switch {
            ConsoleKey.UpArrow                  => KeyCode.UpArrow,
            ConsoleKey.DownArrow                => KeyCode.DownArrow,
            ConsoleKey.Backspace                => KeyCode.Backspace,
            >= ConsoleKey.A and <= ConsoleKey.Z => (KeyCode)char.ToLowerInvariant((char)key.Key),
            _                                   => (KeyCode)char.ToLowerInvariant(key.KeyChar),
        };

        /// <summary>
        /// What the terminal shows: the overlay's texts while its container is active, then the
        /// console's output and input line while it is open; rich-text tags stay as they are.
        /// </summary>
        public string Screen() {
            var screen = new StringBuilder();
            if (overlayContainer.activeSelf) {
                foreach (Text text in overlayTexts) {
                    if (text.text != "") {
                        screen.AppendLine(text.text.TrimEnd('\n'));
                    }
                }
            }

            if (DevCmdManager.isConsoleEnabled) {
                screen.AppendLine().Append(output.text).Append("> ").Append(input.text);
            }
            return screen.ToString();
        }

        public void Destroy() {
            foreach (var gameObject in new[] { console, consoleContainer, overlay, overlayContainer, _eventSystem }) {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
