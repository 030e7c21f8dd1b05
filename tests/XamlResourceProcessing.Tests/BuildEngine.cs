using System.Collections;
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace XamlResourceProcessing.Tests {
    /// <summary>
    /// Does MSBuild's part for a task run by a test, and keeps what the task logs.
    /// </summary>
    public class BuildEngine : IBuildEngine {
        /// <summary>
        /// Public fields let tests count and read events; one engine shared across several tasks
        /// collects everything they log.
        /// </summary>
        public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
        public List<BuildWarningEventArgs> Warnings = new List<BuildWarningEventArgs>();
        public List<BuildMessageEventArgs> Messages = new List<BuildMessageEventArgs>();

        public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
        public void LogWarningEvent(BuildWarningEventArgs e) { Warnings.Add(e); }
        public void LogMessageEvent(BuildMessageEventArgs e) { Messages.Add(e); }
        public void LogCustomEvent(CustomBuildEventArgs e) { }
        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return false; }
        /// <summary>
        /// False, so an error logged by a task is never reported as a warning instead.
        /// </summary>
        public bool ContinueOnError { get { return false; } }
        public int LineNumberOfTaskNode { get { return 0; } }
        public int ColumnNumberOfTaskNode { get { return 0; } }
        public string ProjectFileOfTaskNode { get { return "test.proj"; } }
    }
}
