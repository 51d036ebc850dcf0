// Stands in for System.Windows.Automation (UI Automation), which Mono lacks. Here a window's
// element has no children, so a walk over a browser window finds no tabs and no address bar, and
// the browser check falls back to the window titles.
using System;

namespace System.Windows.Automation {
    public sealed class AutomationElement {
        readonly ControlType controlType;
        readonly string name;

        AutomationElement(ControlType controlType, string name) {
            this.controlType = controlType;
            this.name = name;
        }

        public static AutomationElement FromHandle(IntPtr hwnd) {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("窗口句柄无效。", "hwnd");
            return new AutomationElement(ControlType.Window, "");
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }

        // Only an edit box holds a value, and no element here is one.
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
            patternObject = pattern == ValuePattern.Pattern && controlType == ControlType.Edit ? new ValuePattern(name) : null;
            return patternObject != null;
        }

        public struct AutomationElementInformation {
            readonly AutomationElement element;
            internal AutomationElementInformation(AutomationElement element) { this.element = element; }
            public ControlType ControlType { get { return element.controlType; } }
            public string Name { get { return element.name; } }
            // Nothing here takes keyboard focus.
            public bool HasKeyboardFocus { get { return false; } }
        }
    }

    public sealed class ControlType {
        public static readonly ControlType Window = new ControlType(), Document = new ControlType(), TabItem = new ControlType(),
            ToolBar = new ControlType(), Edit = new ControlType();
        ControlType() { }
    }

    public sealed class AutomationPattern {
        internal AutomationPattern() { }
    }

    public sealed class ValuePattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        readonly string value;
        internal ValuePattern(string value) { this.value = value; }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(value); } }

        public struct ValuePatternInformation {
            internal ValuePatternInformation(string value) { Value = value; }
            public string Value { get; private set; }
        }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        TreeWalker() { }

        // A window's element has no children here.
        public AutomationElement GetFirstChild(AutomationElement element) { return null; }

        // So no element has a parent, and none has a sibling after it.
        public AutomationElement GetNextSibling(AutomationElement element) { return null; }
    }

    public class ElementNotAvailableException : InvalidOperationException {
        public ElementNotAvailableException() : base("界面元素已不存在。") { }
    }
}
