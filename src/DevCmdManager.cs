/*
 * Runs an in-game developer console. Awake registers static methods tagged with the command,
 * completer and hotkey attributes through reflection, hides the console and loads saved command
 * history. After that, Unity log messages are coloured, capped and redrawn into the output text at
 * most once per frame. Typed lines go through ProcessCommand, which records them in history and
 * passes the text to ParseCmd; ParseCmd splits it into named and nameless DevCmdParam values for
 * the registered delegate. The public static helpers act on the _instance set in Awake and do
 * nothing when there is none. Hotkeys fire only while the console is hidden, and history is
 * written back on destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalbeTo {
	public class DevCmdManager : MonoBehaviour {
		//Must be saved in Assets folder, because log rotation (DebugHistory.txt -> DebugHistory.prev.txt) might happen after a crash,
		//	defeating the purpose of saving cmds. Assets folder is guaranteed to be openable after a crash.
		private const string HistoryFileName = "DebugHistory.txt";

		/// <summary>
		/// A registered command: the help text shown by the help command, and the delegate that
		/// receives the parsed arguments.
		/// </summary>
		struct CmdEntry {
			public string description;
			public Action<List<DevCmdParam>> cmdFunc;

			public CmdEntry(string description, Action<List<DevCmdParam>> cmdFunc) {
				this.description = description;
				this.cmdFunc = cmdFunc;
			}
		}
		struct CmdHotkeyEntry {
			public KeyCode hotkey;
			public string title;
			public string description;
			public Action hotkeyFunc;

			public CmdHotkeyEntry(KeyCode hotkey, string title, string description, Action hotkeyFunc) {
				this.hotkey = hotkey;
				this.title = title;
				this.description = description;
				this.hotkeyFunc = hotkeyFunc;
			}
		}

		[SerializeField]
		private GameObject _debugContainer;

		[SerializeField]
		private InputField _inputObj;

		[SerializeField]
		private TextMeshProUGUI _outputText;		

		/// <summary>
		/// Formatted log lines, oldest first, capped at MAX_LOGS; LateUpdate rebuilds the visible
		/// text from this list.
		/// </summary>
		private	LinkedList<string> _logs = new LinkedList<string>();

		/// <summary>
		/// Submitted lines, oldest first. While browsing, _historyIndex points into this list;
		/// after loading or submitting it sits at Count, one past the last entry.
		/// </summary>
		private List<string> _history = new List<string>();
		int _historyIndex;

		bool _regenText;

		// Tab complete
		private	List<string> _tabCompleteOptions = new List<string>();
		/// <summary>
		/// Index of the option currently shown. The options persist until ClearTabComplete runs, so
		/// further TryTabComplete calls cycle through them instead of searching again.
		/// </summary>
		private int _tabCompleteIndex;

		/// <summary>
		/// The latest input text, refreshed on every change; DeleteWord works from this copy.
		/// </summary>
		string _cachedInput = "";

		private delegate List<string> TabCompleteDevCmd(string inputString);
		/// <summary>
		/// Static registries filled by RegisterAttributedMethods and keyed by command name, so they
		/// outlive any console instance.
		/// </summary>
		private static Dictionary<string, CmdEntry> _registeredCmds = new Dictionary<string, CmdEntry>();
		private static Dictionary<string, TabCompleteDevCmd> _registeredCompleters = new Dictionary<string, TabCompleteDevCmd>();
		private static List<CmdHotkeyEntry> _registeredHotkeys = new List<CmdHotkeyEntry>();

		private	static DevCmdManager _instance;

		const string EDITOR_MACRO = "UNITY_EDITOR";
		const string DEV_BUILD_MACRO = "DEVELOPMENT_BUILD";
		const string DEV_CONSOLE_MACRO = "ENABLE_DEV_CONSOLE";

		const int MAX_LOGS = 100;
		/// <summary>
		/// Upper bound on the characters drawn in the output. Older lines beyond it are left out of
		/// the text but stay in _logs.
		/// </summary>
		const int MAX_CHARACTERS = 99999;

		/// <summary>
		/// False when no instance exists; otherwise, whether the console panel is shown.
		/// </summary>
		public static bool isConsoleEnabled => _instance == null ? false : _instance._debugContainer.activeSelf;

		void Awake() {
			_instance = this;
			RegisterAttributedMethods();

			_debugContainer.SetActive(false);

			string[] fonts = Font.GetPathsToOSFonts();

			//For whatever reasons rendering fonts gets problematic with arabic monitor, therefore we change it to Consola
			if (fonts.Length > 0) {
				// Prefers the first path containing consola, then monaco, ignoring case; if
				// neither is found, the current font stays.
				string fontPath = fonts.FirstOrDefault(x => x.ToLower().Contains("consola"));
				if (string.IsNullOrEmpty(fontPath)) {
					fontPath = fonts.FirstOrDefault(x => x.ToLower().Contains("monaco"));
				}

				if (!string.IsNullOrEmpty(fontPath)) {
					var font = new Font(fontPath);
					var fontAsset = TMP_FontAsset.CreateFontAsset(font);
					_outputText.font = fontAsset;
				}
			}

			string dataPath = System.IO.Path.Combine(Application.dataPath, HistoryFileName);

			if (System.IO.File.Exists(dataPath)) {
				// One entry per line, matching the newline join in OnDestroy. The index starts
				// past the end, so the first step back shows the newest line.
				_history = new List<string>(System.IO.File.ReadAllText(dataPath).Split('\n'));
				_historyIndex = _history.Count;
			}

			// Keeps the console, its logs and its history across scene loads.
			DontDestroyOnLoad(gameObject);
		}

		/// <summary>
		/// Registers every static method, public or not, marked [DevCommand],
		/// [DevCmdTabCompleteProvider] or [DevCommandHotkey] in the assemblies that can carry them.
		/// </summary>
		private static void RegisterAttributedMethods() {
			// Cleared so that a second start does not list a hotkey twice.
			_registeredHotkeys.Clear();

			// Only this assembly and assemblies that reference it by name can use the attributes,
			// so all other assemblies are skipped.
			Assembly ownAssembly = typeof(DevCommand).Assembly;
			var methods = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a == ownAssembly || a.GetReferencedAssemblies().Any(r => r.Name == ownAssembly.GetName().Name))
				.SelectMany(a => a.GetTypes())
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));

			foreach (MethodInfo method in methods) {
				var cmd = method.GetCustomAttribute<DevCommand>();
				if (cmd != null) {
					// A duplicate command name replaces the earlier entry. CreateDelegate throws
					// if the method's signature does not match the delegate type.
					_registeredCmds[cmd.cmd] = new CmdEntry(cmd.description, (Action<List<DevCmdParam>>)method.CreateDelegate(typeof(Action<List<DevCmdParam>>)));
				}

				var completer = method.GetCustomAttribute<DevCmdTabCompleteProvider>();
				if (completer != null) {
					_registeredCompleters[completer.cmd] = (TabCompleteDevCmd)method.CreateDelegate(typeof(TabCompleteDevCmd));
				}

				var hotkey = method.GetCustomAttribute<DevCommandHotkey>();
				if (hotkey != null) {
					// Hotkeys are kept in discovery order and several may share a key; every match
					// fires.
					_registeredHotkeys.Add(new CmdHotkeyEntry(hotkey.hotkey, hotkey.title, hotkey.description, (Action)method.CreateDelegate(typeof(Action))));
				}
			}
		}


		void OnEnable() {
			Application.logMessageReceived += DisplayLogMessage;

			_instance._inputObj.onValueChanged.AddListener(OnValueChanged);
		}
		void OnDisable() {
			Application.logMessageReceived -= DisplayLogMessage;

			_instance._inputObj.onValueChanged.RemoveListener(OnValueChanged);
		}

		void Update() {
			// Hotkeys are skipped while the console is open, so typing does not trigger them.
			if (!isConsoleEnabled) {
				ProcessHotkeys();
			}
		}

		void LateUpdate() {
			// The flag is set by DisplayLogMessage, so any number of messages in one frame cause a
			// single rebuild.
			if (!_regenText) {
				return;
			}

			_regenText = false;


			StringBuilder builder = new StringBuilder();
			int count = 0;
			// Walks from the newest line back, inserting each at the front so the text stays
			// oldest first. It stops at the first line that would push the total past
			// MAX_CHARACTERS. Example: newest lines of 30000, 40000 and 40000 characters reach
			// 70000 after two, and the third would make 110000, so only the two newest show.
			foreach (var str in _logs.Reverse()) {
				count += str.Length;

				if (count > MAX_CHARACTERS) {
					break;
				}

				builder.Insert(0, str);
			}

			_outputText.text = builder.ToString();
		}

		//---------------------------------------------------

		private void ProcessHotkeys() {
			for (int i = 0, cnt = _registeredHotkeys.Count; i < cnt; i++) {
				CmdHotkeyEntry entry = _registeredHotkeys[i];

				// GetKeyDown is true only in the frame the key goes down, so holding the key fires
				// once.
				if (Input.GetKeyDown(entry.hotkey)) {
					entry.hotkeyFunc();
				}
			}
		}

		private void DisplayLogMessage(string message, string stacktrace, LogType type) {
			if (_outputText == null) {
				return;
			}

			const string LOG_FORMAT = "{0}{1}{2}{3}\n";

			string tagStart = "";
			string tagEnd = "";

			string info = "";

			if (type == LogType.Warning) {
				tagStart = "<color=yellow>";
				tagEnd = "</color>";
			}

			// Errors, asserts and exceptions are red and carry the stack trace on the lines below;
			// plain logs get no tags. The colour tags are rich text understood by the TextMeshPro
			// output.
			if (type == LogType.Assert || type == LogType.Error || type == LogType.Exception) {
				tagStart = "<color=red>";
				tagEnd = "</color>";
				info = "\n" + stacktrace;
			}

			string finalString = string.Format(LOG_FORMAT, tagStart, message, info, tagEnd);
			_logs.AddLast(finalString);

			// Keeps the newest MAX_LOGS entries by dropping the oldest.
			while (_logs.Count > MAX_LOGS) {
				_logs.RemoveFirst();
			}

			_regenText = true;
		}

		void OnValueChanged(string value) {
			UpdateCachedInput();
		}

		//---------------------------------------------------

		//Exposed public functions, which can be accessed from autocompletes, hotkeys etc

		public static void ClearLogs() {
			if (_instance == null) {
				return;
			}

			// The text is not regenerated here; it updates with the next log message, which the
			// clear command supplies at once.
			_instance._logs.Clear();
		}

		public static void SetConsoleEnabled(bool enableConsole) {
			if (_instance == null) {
				return;
			}

			_instance._debugContainer.SetActive(enableConsole);
			_instance._inputObj.text = "";

			// Selecting the input field and sending it a simulated click gives it keyboard focus,
			// so the user can type straight away.
			EventSystem.current.SetSelectedGameObject(_instance._inputObj.gameObject);
			_instance._inputObj.OnPointerClick(new PointerEventData(EventSystem.current));
		}

		private void SetInputText(string text) {
			_inputObj.text = text;
			_inputObj.caretPosition = text.Length; //force caret to last char, otherwise _inputObj.text.length != caret position
		}

		public static void TryGoBackInHistory() {
			if (_instance == null) {
				return;
			}

			if (_instance._history.Count == 0) {
				return;
			}

			// The index is clamped to 0..Count-1. With [a, b, c] and the index at 3, back shows c
			// and then b; forward from c stays on c and never returns to an empty line.
			_instance._historyIndex = Mathf.Max(_instance._historyIndex - 1, 0);
			_instance.SetInputText(_instance._history[_instance._historyIndex]);
		}

		public static void TryGoForwardInHistory() {
			if (_instance == null) {
				return;
			}

			if (_instance._history.Count == 0) {
				return;
			}

			_instance._historyIndex = Mathf.Min(_instance._historyIndex + 1, _instance._history.Count - 1);
			_instance.SetInputText(_instance._history[_instance._historyIndex]);
		}

		public static void TryTabComplete() {
			if (_instance == null) {
				return;
			}

			//If we are currently in the middle of iterating over the current tab options, return the next tab option
			if (_instance._tabCompleteOptions.Count > 0) {
				// Wraps to the first option after the last one.
				_instance._tabCompleteIndex++;
				if (_instance._tabCompleteIndex == _instance._tabCompleteOptions.Count) {
					_instance._tabCompleteIndex = 0;
				}

				string nextVal = _instance._tabCompleteOptions[_instance._tabCompleteIndex];
				_instance.SetInputText(nextVal);

				return;
			}

			//Else we are starting a new tab complete, so generate new tab complete options
			string inputString = _instance._inputObj.text;
			string[] tokens = inputString.Split(' ');

			//If there's only one token (AKA command name), search possible tab complete possibilities and return the first one
			if (tokens.Length <= 1) {
				// Matches commands that contain the typed text anywhere, not only as a prefix, in
				// dictionary order. Empty input yields a single empty token, which every command
				// contains, so all commands are offered.
				string matchStr = tokens[0];

				var possibleOptions = new List<string>();
				foreach (string cmd in _registeredCmds.Keys) {
					if (cmd.Contains(matchStr)) {
						possibleOptions.Add(cmd);
					}
				}

				// An empty list is stored too, so the next call starts a fresh search instead of
				// cycling.
				_instance._tabCompleteOptions = possibleOptions;
				_instance._tabCompleteIndex = 0;

				if (possibleOptions.Count > 0) {
					_instance.SetInputText(possibleOptions[0]);
				}
			}
			//Otherwise (there are more than 1 token), check if there is a tab completer for that command name and
			//	generate the possibilities for what value the user is trying to type and return the first one
			else {
				string cmdName = tokens[0];

				if (_registeredCompleters.TryGetValue(cmdName, out TabCompleteDevCmd tabCompleter)) {
					// The completer receives the whole line, and its options replace the whole
					// input, so they must be complete lines including the command name. Without a
					// registered completer, nothing changes.
					List<string> options = tabCompleter.Invoke(inputString);

					_instance._tabCompleteOptions = options;
					_instance._tabCompleteIndex = 0;

					if (options.Count > 0) {
						_instance.SetInputText(options[0]);
					}
				}
			}
		}

		public static void ClearTabComplete() {
			if (_instance == null) {
				return;
			}

			_instance._tabCompleteOptions.Clear();
			_instance._tabCompleteIndex = 0;
		}

		public static void UpdateCachedInput() {
			if (_instance == null) {
				return;
			}

			_instance._cachedInput = _instance._inputObj.text;
		}

		public static void DeleteWord() {
			if (_instance == null) {
				return;
			}

			//NOTE: This is is naive implementation. proper solution would require manually detecting what keys are pressed + caret index, as well as checking if ctrl+backspace or ctrl+delete

			string trimmedInput = _instance._cachedInput.Trim();

			// Drops the last word of the trimmed cached text but keeps the space before it: "spawn
			// enemy 5" becomes "spawn enemy ", and a single word becomes empty.
			if (trimmedInput.Contains(' ')) {
				trimmedInput = trimmedInput.Substring(0, trimmedInput.LastIndexOf(' ') + 1);
			} else {
				trimmedInput = "";
			}

			_instance.SetInputText(trimmedInput);
		}

		public static void ProcessCommand() {
			if (_instance == null) {
				return;
			}

			string commandText = _instance._inputObj.text;
			// Every submitted line is recorded, empty ones included, and browsing restarts past
			// the newest entry.
			_instance._history.Add(commandText);
			_instance._historyIndex = _instance._history.Count;

			_instance.SetInputText("");

			// ParseCmd is Conditional, so where none of the editor, development or
			// ENABLE_DEV_CONSOLE symbols is defined, this call is removed and lines are recorded
			// but not run.
			ParseCmd(commandText);

			EventSystem.current.SetSelectedGameObject(_instance._inputObj.gameObject);
			_instance._inputObj.OnPointerClick(new PointerEventData(EventSystem.current));
		}

		/// <summary>
		/// Calls to this method are compiled in only when UNITY_EDITOR, DEVELOPMENT_BUILD or
		/// ENABLE_DEV_CONSOLE is defined where the call is made.
		/// </summary>
		[System.Diagnostics.Conditional(EDITOR_MACRO)]
		[System.Diagnostics.Conditional(DEV_BUILD_MACRO)]
		[System.Diagnostics.Conditional(DEV_CONSOLE_MACRO)]
		public static void ParseCmd(string cmd) {
			const RegexOptions options = RegexOptions.None;

			// Runs of spaces collapse to one and the ends are trimmed, so no token is empty except
			// on an all-blank line. That line gives one empty token and ends at the
			// unknown-command warning.
			Regex reg = new Regex("[ ]{2,}", options);
			cmd = reg.Replace(cmd, " ");

			string[] tokens = cmd.Replace("  ", " ").Trim().Split(' ');

			if (tokens.Length == 0) {
				return;
			}

			//===========

			//Index 0: Command name
			string commandName = tokens[0];

			//If command is not a recognised command, print a warning
			if (!_registeredCmds.ContainsKey(commandName)) {
				Debug.LogWarningFormat("Unknown command {0}", commandName);
				return;
			}


			//If command is a recognised command, parse the command and call the cmd function associated with it
			//===========

			// Convert parameters to key-value pairs
			List<DevCmdParam> commandParams = new List<DevCmdParam>();
			for (int i = 1; i < tokens.Length; i++) {
				string paramName = null;
				string paramValue = null;

				// A token starting with - or / names the value in the next token, unless the rest
				// parses as a float, so -5 is a value. A name at the end of the line gets a null
				// value. The following token is taken as the value even when it is another flag,
				// so -a -b gives a with value -b.
				if (tokens[i][0] == '-' || tokens[i][0] == '/') {
					string possibleName = tokens[i].Substring(1);

					if (!float.TryParse(possibleName, out float _)) {
						paramName = possibleName;
						i++;
					}
				}

				if (i < tokens.Length) {

					// A value starting with a quote joins tokens until one ends with the same
					// quote, then strips both quotes. Example: 'big boss' splits into 'big and
					// boss' and becomes big boss. Without a closing quote, the rest of the line is
					// taken.
					if (tokens[i][0] == '\'' || tokens[i][0] == '\"') {
						char matchWith = tokens[i][0];

						for (; i < tokens.Length; i++) {
							paramValue += tokens[i] + ' ';
							if (tokens[i][tokens[i].Length - 1] == matchWith) {
								paramValue = paramValue.Substring(0, paramValue.Length - 2);
								break;
							}
						}

						paramValue = paramValue.Substring(1).TrimEnd();
					} else {
						paramValue = tokens[i];
					}
				}

				// Without a flag the name stays null, which GetFirstNamelessArgument treats as
				// nameless.
				commandParams.Add(new DevCmdParam(paramName, paramValue));
			}

			// Example: spawn -count 3 'big boss' calls spawn's delegate with (count, 3) and (null,
			// big boss).
			_registeredCmds[commandName].cmdFunc(commandParams);
		}

		//---------------------------------------------------

		//Built-in Console Commands

		[DevCommand("help", @"
Displays the help description of a command or retrieves all commands.

Usage:
    help <command_name>      Display help description of a command
    help all                 Lists all available commands")]
		static void HelpCommand(List<DevCmdParam> args) {
			string cmdName = "help";

			// Only the first argument's value is read, whatever its name. help all lists the
			// command names sorted, and help with no argument shows help's own text.
			if (args.Count > 0) {
				if (args[0].value.ToLower() == "all") {
					var nameCollection = _registeredCmds.Keys;
					string[] names = new string[_registeredCmds.Count];
					nameCollection.CopyTo(names, 0);
					Array.Sort(names);

					string result = "List of available commands:\n";
					for (int i = 0; i < names.Length; i++) {
						result += "    " + names[i] + "\n";
					}
					Debug.Log(result);
					return;
				}

				cmdName = args[0].value;
			}

			if (!_registeredCmds.TryGetValue(cmdName, out CmdEntry value)) {
				Debug.LogWarningFormat("Command not found: {0}", cmdName);
				return;
			}

			Debug.Log(value.description);
		}

		[DevCommand("hotkeys", @"
Displays the dev hotkeys and their descriptions.

Usage:
    hotkeys      Display all hotkeys")]
		static void ShowHotkeys(List<DevCmdParam> args) {
			var builder = new StringBuilder();
			builder.AppendLine("Dev Hotkeys");
			foreach (var hotkey in _registeredHotkeys) {
				// Pads the title to 18 characters and the key name to 8, both left-aligned, so the
				// rows line up as columns.
				builder.AppendLine(string.Format("  {0,-18} | {1,-8} | {2}", hotkey.title, hotkey.hotkey, hotkey.description));
			}
			Debug.Log(builder.ToString());
		}


		[DevCommand("clear", "Clears the command log.")]
		static void ClearCommand(List<DevCmdParam> args) {
			ClearLogs();

			Debug.Log("Log Successfully Cleared!");
		}


		//---------------------------------------------------


		IEnumerable<string> GetHistoryToSave() {
			// Keeps only the newest MAX_LOGS (100) entries; with 130 lines, saving starts at index
			// 30.
			int beginIndex = Mathf.Max(_history.Count - MAX_LOGS, 0);
			for (int i = beginIndex; i < _history.Count; i++) {
				yield return _history[i];
			}
		}

		void OnDestroy() {
			string dataPath = System.IO.Path.Combine(Application.dataPath, HistoryFileName);

			// History is written only when the file already exists, so it has to be created
			// beforehand for saving to start.
			if (!System.IO.File.Exists(dataPath)) {
				Debug.Log("[DevCmdManager] OnDestroy: Unable to find file path: " + dataPath + ". Skipping saving history to file.");
				return;
			}

			System.IO.File.WriteAllText(dataPath, string.Join("\n", GetHistoryToSave()));
		}

	}
}
