// Stand-in for FlaUI (UI Automation), which exists only on Windows. It holds just the types and
// members that EngineDriver calls, in FlaUI's namespaces. A process's main window is the file
// window.txt in the folder of its executable: one line a button, named by its label and holding one
// Text child with that label. The window is up once the file exists and the process has emptied
// clicks.txt beside it since it started, as the engine's stand-in does when it opens. Invoking or
// clicking a button appends its label as a line to clicks.txt.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;

namespace FlaUI.UIA3 {
    public sealed class UIA3Automation : IDisposable {
        public object PropertyLibrary => this;

        public void Dispose() { }
    }
}

namespace FlaUI.Core {
    public sealed class Application : IDisposable {
        private readonly Process process;

        private Application(Process process) => this.process = process;

        public static Application Attach(int processId) => new(Process.GetProcessById(processId));

        public AutomationElement? GetMainWindow(UIA3.UIA3Automation automation) {
            var folder = Path.GetDirectoryName(process.MainModule!.FileName)!;
            var window = Path.Combine(folder, "window.txt");
            var clicks = Path.Combine(folder, "clicks.txt");
            if (!File.Exists(window) || !File.Exists(clicks) || File.GetLastWriteTime(clicks) < process.StartTime)
                return null;
            var buttons = File.ReadAllLines(window).Where(label => label.Length > 0)
                .Select(label => new AutomationElement(ControlType.Button, label, clicks,
                    new AutomationElement(ControlType.Text, label, clicks)));
            return new AutomationElement(ControlType.Window, "", clicks, buttons.ToArray());
        }

        public void Dispose() => process.Dispose();
    }
}

namespace FlaUI.Core.Definitions {
    public enum ControlType { Window, Button, Text }
}

namespace FlaUI.Core.Conditions {
    public sealed record PropertyCondition(ControlType ControlType);

    public sealed class ConditionFactory {
        public ConditionFactory(object propertyLibrary) { }

        public PropertyCondition ByControlType(ControlType controlType) => new(controlType);
    }
}

namespace FlaUI.Core.AutomationElements {
    public sealed record NameProperty(string? Value);
    public sealed record ElementProperties(NameProperty Name);
    public sealed record InvokePatternHolder(Action Pattern);
    public sealed record ElementPatterns(InvokePatternHolder Invoke);

    public sealed class AutomationElement {
        private readonly ControlType controlType;
        private readonly string name;
        private readonly string clicksFile;
        private readonly AutomationElement[] children;

        internal AutomationElement(ControlType controlType, string name, string clicksFile, params AutomationElement[] children) {
            this.controlType = controlType;
            this.name = name;
            this.clicksFile = clicksFile;
            this.children = children;
        }

        public ElementProperties Properties => new(new NameProperty(name));

        public ElementPatterns Patterns => new(new InvokePatternHolder(Click));

        public AutomationElement[] FindAllDescendants(PropertyCondition condition)
            => children.SelectMany(c => c.FindAllDescendants(condition).Prepend(c))
                       .Where(e => e.controlType == condition.ControlType).ToArray();

        public void Click() => File.AppendAllText(clicksFile, name + Environment.NewLine);
    }
}
