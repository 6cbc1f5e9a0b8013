/*
 * Marks a static method as the tab-completion provider for the named console command.
 */
using System;

namespace CalbeTo {
    [AttributeUsage(AttributeTargets.Method)]
    public class DevCmdTabCompleteProvider : Attribute {
        public string cmd { get; }

        public DevCmdTabCompleteProvider(string cmd) {
            this.cmd = cmd;
        }
    }
}
