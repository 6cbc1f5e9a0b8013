/*
 * Lookup helpers that command handlers use on the DevCmdParam list from ParseCmd, matching names
 * exactly and returning the first hit.
 */
using System.Collections.Generic;

namespace CalbeTo {
	public static class DevCmdUtil {
		//NOTE: GetFirstNamelessArgument() and GetArgument() return null if not found, while the warning on using "out" is true but ignorable.

		public static bool DoesContainArgument(List<DevCmdParam> args, string name) {
			if (args == null) {
				return false;
			}

			return args.FindIndex(x => x.name == name) >= 0;
		}

		public static string GetFirstNamelessArgument(List<DevCmdParam> args) {
			int idx = args.FindIndex(x => string.IsNullOrEmpty(x.name));
			
			if (idx >= 0) {
				return args[idx].value;
			}

			return null;
		}

		/// <summary>
		/// Tries the names in order, so the first name found wins, not the first matching argument.
		/// </summary>
		public static string GetArgument(List<DevCmdParam> args, params string[] names) {
			for (int i = 0; i < names.Length; i++) {
				int idx = args.FindIndex(x => x.name == names[i]);

				if (idx >= 0) {
					return args[idx].value;
				}
			}

			return null;
		}

		/// <summary>
		/// Also returns false when the flag exists with a null value, as for a trailing -name;
		/// DoesContainArgument detects such flags.
		/// </summary>
		public static bool TryGetArgument(List<DevCmdParam> args, string name, out string value) {
			value =  GetArgument(args, name);
			return value != null;
		}
	}
}
