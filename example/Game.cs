// The game's own small part: a hotkey that opens the console, two commands and a completer.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalbeTo.Example {
    /// <summary>
    /// Bound to the back-quote key; the tests show that pressing it while the console is closed
    /// opens the console, and that hotkeys do not run while it is open.
    /// </summary>
    static class Game {
        [DevCommandHotkey(KeyCode.BackQuote, "Open console", "Opens the developer console.")]
        static void OpenConsole() {
            DevCmdManager.SetConsoleEnabled(true);
        }

        [DevCommand("set", @"
Shows a value in the overlay.

Usage:
    set <name> -value <value>    Shows name: value (alias -v); no value shows <NULL>")]
        static void SetCommand(List<DevCmdParam> args) {
            // The first argument without a name is the label, and the value comes from -value or
            // its alias -v; when neither is given the value is null, which the overlay shows as
            // <NULL>.
            DebugData.UpdateData(DevCmdUtil.GetFirstNamelessArgument(args), DevCmdUtil.GetArgument(args, "value", "v"));
        }

        [DevCommand("track", @"
Shows a profiler marker's time in the overlay.

Usage:
    track <marker>    Adds a row for the marker under Recorder Results")]
        static void TrackCommand(List<DevCmdParam> args) {
            DebugData.TrackRecorder(DevCmdUtil.GetFirstNamelessArgument(args));
        }

        [DevCmdTabCompleteProvider("track")]
        static List<string> CompleteTrack(string input) {
            // Keeps everything after the first space as the partial marker name; with no space,
            // IndexOf gives -1, so the whole input is kept.
            string typed = input.Substring(input.IndexOf(' ') + 1);
            // Matches anywhere in the name, so "Late" finds only PreLateUpdate; each result keeps
            // the "track " prefix because it replaces the whole input line.
            return FrameLoop.markers.Where(marker => marker.Contains(typed)).Select(marker => "track " + marker).ToList();
        }
    }
}
