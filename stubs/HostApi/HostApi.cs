/*
 * Plain stand-in for the host program's plug-in API, which is not to be had. It holds only the
 * types and members that ExternalTool uses, so the plug-in builds and runs without the host.
 */
using System;

namespace Rendalor.MMD.CombiTest.Diagnostics
{
    public enum Severity
    {
        Standard
    }

    [Serializable]
    public class DiagnosticsMessage
    {
        private string message;

        public DiagnosticsMessage(Severity severity, string message)
        {
            this.message = message;
        }

        public string Message
        {
            get { return message; }
        }
    }
}

namespace Rendalor.MMD.CombiTest.Task
{
    public enum StatusType
    {
        NotRun,
        Running,
        Success,
        Error,
        Stopped
    }

    public class RunSettings
    {
    }
}

namespace Rendalor.MMD.CombiTest.PlugIn.Interfaces.Datamodel
{
    [Serializable]
    public class Instrument
    {
    }
}

namespace Rendalor.MMD.CombiTest.PlugIn.Interfaces
{
    using Rendalor.MMD.CombiTest.Diagnostics;
    using Rendalor.MMD.CombiTest.Task;

    /// <summary>
    /// Initialization of a step before a run.
    /// </summary>
    public interface IInitialize
    {
        bool AlwaysInitialize { get; }
        bool Initialize(RunSettings settings);
    }

    /// <summary>
    /// Configuration of a step, in code or in the step's dialog.
    /// </summary>
    public interface IConfigure
    {
        bool SetConfig(object value);
        object SetConfigRef(object value, int configRef);
        object SetDefault();
        object ShowConfig(object value);
    }

    /// <summary>
    /// Running a step and reporting its status.
    /// </summary>
    public interface IExecute
    {
        bool Enable { get; set; }
        StatusType Status { get; }
        event EventHandler ExecutionStatusUpdated;
        bool Execute(int referenceId);
        bool Finalize();
        bool Pause();
        bool Resume();
        void Abort();
        void StopRequest();
        void CleanUp();
    }

    /// <summary>
    /// Progress of a running step.
    /// </summary>
    public interface IProgress
    {
        int Progress { get; }
        string ProgressMessage { get; }
        event EventHandler ProgressUpdated;
        event EventHandler ProgressMessageUpdated;
    }

    /// <summary>
    /// Messages of a step.
    /// </summary>
    public interface IDiagnostics
    {
        DiagnosticsMessage LastMessage { get; }
        DiagnosticsMessage LastLogMessage { get; }
        event EventHandler MessageUpdated;
        event EventHandler LogMessageUpdated;
    }
}

namespace Rendalor.MMD.CombiTest.PlugIn.Common
{
    using Rendalor.MMD.CombiTest.PlugIn.Interfaces;
    using Rendalor.MMD.CombiTest.PlugIn.Interfaces.Datamodel;

    /// <summary>
    /// Base of the factory that the host loads from a plug-in's DLL.
    /// </summary>
    [Serializable]
    public abstract class TaskFactory
    {
        protected TaskFactory(Instrument instr)
        {
        }

        public abstract bool CanInitialize { get; }
        public abstract bool CanConfigure { get; }
        public abstract bool CanExecute { get; }
        public abstract IInitialize CreateInitializeObject();
        public abstract IConfigure CreateConfigureObject();
        public abstract IExecute CreateExecuteObject();
        public abstract IProgress CreateProgressObject();
        public abstract IDiagnostics CreateDiagnosticsObject();
    }
}
