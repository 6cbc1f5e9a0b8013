/*
 * Builds the example's scene for each test, drives it only through key presses and frames, as the
 * terminal host does, and checks the console's input and output and the overlay's four texts.
 * SceneTest holds the scene and destroys it after each test; tests that rebuild the scene assign
 * the field so the newest one gets destroyed. Hotkeys and overlay updates happen only inside
 * FrameLoop.RunFrame, so a key must be pressed before the frame that should see it. Command and
 * hotkey methods here are static and are found by their attributes next to the game's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalbeTo.Example;
using UnityEngine;
using Xunit;

// The scripts keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeTo.Tests {
    /// <summary>
    /// Builds the example's scene, presses keys as its terminal does, runs frames and reads the texts.
    /// </summary>
    public abstract class SceneTest : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test and then calls Dispose, so every test starts
        /// from a fresh scene.
        /// </summary>
        protected Scene _scene = new Scene();

        public void Dispose() => _scene.Destroy();

        /// <summary>
        /// Each character becomes a key with ConsoleKey 0, so ToKeyCode falls back to the
        /// lower-case character: 'w' gives KeyCode.W (119) and '`' gives BackQuote (96).
        /// </summary>
        protected void Type(string text) {
            foreach (char c in text) {
                _scene.Key(new ConsoleKeyInfo(c, 0, false, false, false));
            }
        }

        /// <summary>
        /// Used for keys with no printable character; control sets the Ctrl modifier, which Ctrl+W
        /// needs.
        /// </summary>
        protected void Press(ConsoleKey key, char keyChar = '\0', bool control = false) {
            _scene.Key(new ConsoleKeyInfo(keyChar, key, false, false, control));
        }

        /// <summary>
        /// Enter runs the command at once; the frame that follows lets the console show what was
        /// logged, as the log tests also run a frame before reading the output.
        /// </summary>
        protected void Run(string line) {
            Type(line);
            Press(ConsoleKey.Enter, '\r');
            FrameLoop.RunFrame();
        }

        protected string output => _scene.output.text;
    }

    public class ConsoleTests : SceneTest {
        /// <summary>
        /// Static because the command method is static; each run of capture replaces it.
        /// </summary>
        static List<DevCmdParam> _captured;
        static int _hotkeyPresses;

        [DevCommand("capture", "Keeps its arguments for the tests.")]
        static void Capture(List<DevCmdParam> args) => _captured = args;

        /// <summary>
        /// W is also a typed letter, which lets the hotkey test check that typing into an open
        /// console does not fire it.
        /// </summary>
        [DevCommandHotkey(KeyCode.W, "Count", "Counts presses for the tests.")]
        static void CountPress() => _hotkeyPresses++;

        /// <summary>
        /// Every console test starts with the console open, so keys edit the input field.
        /// </summary>
        public ConsoleTests() {
            DevCmdManager.SetConsoleEnabled(true);
        }

        [Fact]
        public void LogViewColoursWarningsAndErrors() {
            Debug.Log("plain");
            Debug.LogWarning("careful");
            Debug.LogError("broken");
            FrameLoop.RunFrame();

            // (?s) lets . span newlines: the error's text includes a stack trace inside its red
            // tag, and the trace names this method because Debug captures the caller's frames.
            Assert.Matches(@"(?s)^plain\n<color=yellow>careful</color>\n<color=red>broken\n.*LogViewColoursWarningsAndErrors.*</color>\n$", output);
        }

        [Fact]
        public void LogViewKeepsNewest100LinesAnd99999Characters() {
            for (int i = 0; i < 150; i++) {
                Debug.Log("line " + i);
            }
            FrameLoop.RunFrame();
            // Of 150 lines only the newest 100 remain, numbers 50 to 149.
            Assert.Equal(string.Concat(Enumerable.Range(50, 100).Select(i => "line " + i + "\n")), output);

            for (int i = 0; i < 3; i++) {
                // The three lines with their newlines total 120003 characters, over 99999, so the
                // oldest goes and 80002 remain.
                Debug.Log(new string((char)('a' + i), 40000));
            }
            FrameLoop.RunFrame();
            Assert.Equal(new string('b', 40000) + "\n" + new string('c', 40000) + "\n", output);
        }

        [Fact]
        public void OpenAndCloseEmptyTheInput() {
            Type("abc");
            Press(ConsoleKey.Escape, '\u001b');
            Assert.False(DevCmdManager.isConsoleEnabled);
            Assert.False(_scene.consoleContainer.activeSelf);

            // Text left in the field while the console is closed is emptied when it opens again.
            _scene.input.text = "left over";
            DevCmdManager.SetConsoleEnabled(true);
            Assert.True(_scene.consoleContainer.activeSelf);
            Assert.Equal("", _scene.input.text);
        }

        [Fact]
        public void CommandLineIsParsedIntoParameters() {
            // Repeated spaces collapse, -name and /other take the next token as their value, -5
            // stays nameless, quotes group words, and a trailing -last gets a null value.
            Run("capture  plain -name 1 /other two -5 \"quoted  words\" 'one' -last");

            Assert.Equal(new[] {
                new DevCmdParam(null, "plain"),
                new DevCmdParam("name", "1"),
                new DevCmdParam("other", "two"),
                new DevCmdParam(null, "-5"),
                new DevCmdParam(null, "quoted words"),
                new DevCmdParam(null, "one"),
                new DevCmdParam("last", null),
            }, _captured);
            Assert.Equal("", _scene.input.text);
        }

        [Fact]
        public void UnknownCommandWarns() {
            Run("nosuch arg");
            // Only the command name appears in the warning, not its arguments.
            Assert.Equal("<color=yellow>Unknown command nosuch</color>\n", output);
        }

        [Fact]
        public void BuiltInCommands() {
            Run("help");
            Assert.Contains("help all                 Lists all available commands", output);

            Run("help all");
            // Names are listed alphabetically and include capture, which is registered from this
            // test class.
            Assert.Contains("List of available commands:\n    capture\n    clear\n    help\n    hotkeys\n    set\n    track\n", output);

            Run("help set");
            Assert.Contains("set <name> -value <value>", output);

            Run("help nosuch");
            Assert.EndsWith("<color=yellow>Command not found: nosuch</color>\n", output);

            Run("hotkeys");
            Assert.Contains("  Open console       | BackQuote | Opens the developer console.\n", output);

            Run("clear");
            Assert.Equal("Log Successfully Cleared!\n", output);
        }

        [Fact]
        public void EachStartRegistersHotkeysOnce() {
            // Destroying and rebuilding runs Start again, yet the hotkey list must still hold a
            // single BackQuote row.
            _scene.Destroy();
            _scene = new Scene();
            DevCmdManager.SetConsoleEnabled(true);

            Run("hotkeys");
            Assert.Single(output.Split('\n'), line => line.Contains("BackQuote"));
        }

        [Fact]
        public void TabCompletesCommandNamesAndCycles() {
            // "e" occurs in five command names but not in track, so five Tabs show each once, in
            // an order not checked, and a sixth wraps to the first.
            Type("e");
            var shown = new List<string>();
            for (int i = 0; i < 6; i++) {
                Press(ConsoleKey.Tab, '\t');
                shown.Add(_scene.input.text);
            }

            Assert.Equal(new[] { "capture", "clear", "help", "hotkeys", "set" }, shown.Take(5).Order());
            Assert.Equal(shown[0], shown[5]);
        }

        [Fact]
        public void TabUsesCompleterAndStartsAnewAfterClear() {
            Type("track ");
            Press(ConsoleKey.Tab, '\t');
            // With nothing typed after "track ", every marker matches, in the completer's order.
            Assert.Equal("track FixedUpdate.ScriptRunBehaviourFixedUpdate", _scene.input.text);
            Press(ConsoleKey.Tab, '\t');
            Assert.Equal("track Update.ScriptRunBehaviourUpdate", _scene.input.text);

            // Ctrl+W removes the completed marker name and, not being Tab, ends the cycle, so the
            // next Tab searches anew for "Late".
            Press(ConsoleKey.W, '\u0017', control: true);
            Type("Late");
            Press(ConsoleKey.Tab, '\t');
            Assert.Equal("track PreLateUpdate.ScriptRunBehaviourLateUpdate", _scene.input.text);
        }

        [Fact]
        public void HistoryIsClampedAndKeptInItsFile() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(folder, "DebugHistory.txt");
            // Written and dataPath set before rebuilding, so the new console loads this history.
            File.WriteAllText(file, "first\nsecond");
            _scene.Destroy();
            Application.dataPath = folder;
            _scene = new Scene();
            DevCmdManager.SetConsoleEnabled(true);

            var shown = new List<string>();
            foreach (ConsoleKey key in new[] { ConsoleKey.UpArrow, ConsoleKey.UpArrow, ConsoleKey.UpArrow, ConsoleKey.DownArrow, ConsoleKey.DownArrow }) {
                Press(key);
                shown.Add(_scene.input.text);
            }
            // Up climbs from newest to oldest and stays at "first"; Down comes back and stays at
            // "second", never past the newest entry.
            Assert.Equal(new[] { "second", "first", "first", "second", "second" }, shown);

            // Running the shown "second" appends it again, so a repeat is kept and saved when the
            // scene is destroyed.
            Press(ConsoleKey.Enter, '\r');
            _scene.Destroy();
            Assert.Equal("first\nsecond\nsecond", File.ReadAllText(file));

            File.Delete(file);
            _scene = new Scene();
            _scene.Destroy();
            // A console with neither history nor commands leaves no file behind.
            Assert.False(File.Exists(file));
            // Directory.Delete throws on a folder that is not empty, so this also checks that
            // nothing else was written there.
            Directory.Delete(folder);
        }

        [Fact]
        public void HotkeysRunOnlyWhileConsoleIsClosed() {
            DevCmdManager.SetConsoleEnabled(false);
            int before = _hotkeyPresses;

            // With the console closed, the key is only reported to Input, and the next frame fires
            // the W hotkey.
            Type("w");
            FrameLoop.RunFrame();
            Assert.Equal(before + 1, _hotkeyPresses);

            Type("`");
            FrameLoop.RunFrame();
            Assert.True(DevCmdManager.isConsoleEnabled);

            // Now the console is open, so the key goes into the field, and the count stays as it
            // was.
            Type("w");
            FrameLoop.RunFrame();
            Assert.Equal(before + 1, _hotkeyPresses);
            Assert.Equal("w", _scene.input.text);
        }

        [Fact]
        public void DeleteWordRemovesTheLastWord() {
            Type("set speed fast");
            Press(ConsoleKey.W, '\u0017', control: true);
            Assert.Equal("set speed ", _scene.input.text);
        }

        [Fact]
        public void ArgumentHelpers() {
            var args = new List<DevCmdParam> { new DevCmdParam("flag", null), new DevCmdParam(null, "name"), new DevCmdParam("v", "5") };

            Assert.True(DevCmdUtil.DoesContainArgument(args, "flag"));
            // A nameless argument's value does not count as a name.
            Assert.False(DevCmdUtil.DoesContainArgument(args, "name"));
            Assert.False(DevCmdUtil.DoesContainArgument(null, "flag"));
            Assert.Equal("name", DevCmdUtil.GetFirstNamelessArgument(args));
            Assert.Equal("5", DevCmdUtil.GetArgument(args, "value", "v"));
            Assert.Null(DevCmdUtil.GetArgument(args, "value"));
            // The flag is present but has a null value, so TryGetArgument reports false.
            Assert.False(DevCmdUtil.TryGetArgument(args, "flag", out _));
            Assert.True(DevCmdUtil.TryGetArgument(args, "v", out string value));
            Assert.Equal("5", value);
        }
    }

    public class OverlayTests : SceneTest {
        /// <summary>
        /// Clears the frame line and runs frames, at most 300 with 10 ms sleeps, until the overlay
        /// writes it again, which marks the end of one measuring window.
        /// </summary>
        void RunWindow() {
            _scene.overlayTexts[0].text = "";
            for (int i = 0; i < 300 && _scene.overlayTexts[0].text == ""; i++) {
                FrameLoop.RunFrame();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads one of DebugData's private behaviour fields by reflection.
        /// </summary>
        Behaviour Companion(string field) => (Behaviour)typeof(DebugData).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_scene.overlay.GetComponent<DebugData>());

        [Fact]
        public void FrameLineAndCompanionsFollowTheOverlay() {
            Assert.True(_scene.overlayContainer.activeSelf);
            RunWindow();
            Assert.Matches(@"^FPS: \d+\.\d\d CPU: \d+\.\d\dms \(\d+\.\d\dms\) FXU: \d+\.\d\dms GPU: \d+\.\d\dms MEM: \d+\.\d\dMB$", _scene.overlayTexts[0].text);
            Assert.Contains("FPS: ", _scene.Screen());

            // Disabling the overlay's DebugData disables both companions, and enabling it enables
            // them again.
            _scene.overlay.GetComponent<DebugData>().enabled = false;
            Assert.False(Companion("_preDebug").enabled);
            Assert.False(Companion("_postDebug").enabled);
            _scene.overlay.GetComponent<DebugData>().enabled = true;
            Assert.True(Companion("_preDebug").enabled && Companion("_postDebug").enabled);
        }

        [Fact]
        public void CustomTimingIsAveragedPerWindow() {
            RunWindow();
            DebugData.StartRecord("work");
            Thread.Sleep(20);
            DebugData.EndRecord("work");
            RunWindow();
            // The 20 ms record must show as at least 10 ms, with two decimals.
            Assert.Matches(@"work: [1-9]\d+\.\d\dms", _scene.overlayTexts[1].text);

            RunWindow();
            // A window with no samples averages nothing, and zero divided by zero gives NaN.
            Assert.Contains("work: NaNms", _scene.overlayTexts[1].text);
        }

        [Fact]
        public void SetCommandShowsData() {
            DevCmdManager.SetConsoleEnabled(true);
            Run("set speed -v 5");
            Run("set empty");
            RunWindow();
            Assert.Contains("speed: 5\n", _scene.overlayTexts[2].text);
            Assert.Contains("empty: <NULL>\n", _scene.overlayTexts[2].text);
        }

        [Fact]
        public void TrackedRecordersShowUntilOverlayIsDestroyed() {
            DevCmdManager.SetConsoleEnabled(true);
            Run("track Update.ScriptRunBehaviourUpdate");
            // An unknown marker's recorder is not valid, so its row shows <INVALID>.
            Run("track nope");
            RunWindow();
            Assert.Matches(@"^Recorder Results:\nUpdate.ScriptRunBehaviourUpdate: \d+\.\d\d\nnope: <INVALID>\n$", _scene.overlayTexts[3].text);

            // A fresh scene starts with no tracked recorders, so the recorder text stays empty.
            _scene.Destroy();
            _scene = new Scene();
            RunWindow();
            Assert.Equal("", _scene.overlayTexts[3].text);
        }
    }
}
