using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Xunit;

namespace VALTADEX.Build.Task.Tests
{
    /// <summary>
    /// The part of MSBuild a task talks to while it runs: records the errors it logs.
    /// </summary>
    public class TestBuildEngine : IBuildEngine
    {
        public List<string> Errors { get; } = new List<string>();

        public bool ContinueOnError => false;
        public int LineNumberOfTaskNode => 0;
        public int ColumnNumberOfTaskNode => 0;
        public string ProjectFileOfTaskNode => "test.proj";

        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;
        public void LogCustomEvent(CustomBuildEventArgs e) { }
        public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
        public void LogMessageEvent(BuildMessageEventArgs e) { }
        public void LogWarningEvent(BuildWarningEventArgs e) { }
    }

    /// <summary>
    /// Each test works in a folder of its own and runs tasks as MSBuild does: properties set, then Execute().
    /// </summary>
    public abstract class TaskTest : IDisposable
    {
        protected readonly string Dir = Directory.CreateTempSubdirectory("valtadex-").FullName;
        protected readonly TestBuildEngine Engine = new TestBuildEngine();

        public void Dispose() => Directory.Delete(Dir, true);

        protected string PathOf(string name) => Path.Combine(Dir, name);

        protected bool Run(Microsoft.Build.Utilities.Task task)
        {
            task.BuildEngine = Engine;
            return task.Execute();
        }

        protected void AssertFailedWith(Microsoft.Build.Utilities.Task task, string message)
        {
            Assert.False(Run(task));
            Assert.Contains(Engine.Errors, e => e.Contains(message));
        }
    }
}
