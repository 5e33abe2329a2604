// Stand-in for the UIAutomationTypes assembly of Windows UI Automation, for running the pane under
// Mono: the types that the pane uses from it, with only the members it calls.
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation
{
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string programmaticName) { ProgrammaticName = programmaticName; }
        public string ProgrammaticName { get; private set; }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(string programmaticName) : base(programmaticName) { }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string programmaticName) : base(programmaticName) { }
    }

    public class ControlType : AutomationIdentifier
    {
        private ControlType(string programmaticName) : base(programmaticName) { }
        public static readonly ControlType Edit = new ControlType("ControlType.Edit");
    }

    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
    }
}
