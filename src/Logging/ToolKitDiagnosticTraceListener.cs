using System.Diagnostics;
using System.IO;

namespace Obtanix.Automation.Logging
{
    /// <summary>
    /// Writes the library's trace lines to the log stream that Tasks.StartTraceLog opens.
    /// </summary>
    internal class ToolKitDiagnosticTraceListener : TextWriterTraceListener
    {
        internal ToolKitDiagnosticTraceListener(Stream logStream)
            : base(logStream)
        {
        }
    }
}
