/*
 * Marks a static parameterless method to run on its key press while the console is hidden; the
 * hotkeys command lists its title and description.
 */
using System;
using UnityEngine;

namespace CalbeTo {
	[AttributeUsage(AttributeTargets.Method)]
	public class DevCommandHotkey : Attribute {
		public KeyCode hotkey { get; }
		public string title { get; }
		public string description { get; }
	
		public DevCommandHotkey(KeyCode hotkey, string title, string description) {
			this.hotkey = hotkey;
			this.title = title;
			this.description = description;
		}
	}
}
