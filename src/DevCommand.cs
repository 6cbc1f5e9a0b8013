/*
 * Marks a static method as a console command, found by reflection and registered under its name
 * with help text.
 */
using System;
using UnityEngine;

namespace CalbeTo {
    [AttributeUsage(AttributeTargets.Method)]
    public class DevCommand : Attribute {
        public string cmd { get; }

        public string description { get; }

        public DevCommand(string cmd, string description) {
            this.cmd = cmd;
            this.description = description;
        }
    }
}
