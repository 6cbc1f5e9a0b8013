/*
 * One parsed console argument: a flag name or null, plus its value.
 */
namespace CalbeTo {
    public struct DevCmdParam {
        public DevCmdParam(string name, string value) {
            this.name = name;
            this.value = value;
        }

        public string name;
        public string value;
    }
}
