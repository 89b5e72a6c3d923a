using System;
using System.Diagnostics;
using System.Threading;
using Rendalor.MMD.CombiTest.Diagnostics;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces;
using Rendalor.MMD.CombiTest.Task;

namespace ExternalTool
{
    [Serializable]
    public class ExternalToolTask : IExecute, IConfigure, IDiagnostics, IProgress, IInitialize
    {
        public bool Enable
        {
            get { return enabled; }
            set { enabled = value; }
        }
        
        /// <summary>
        /// Thread and process handles belong to one run and are not serialized; after
        /// deserialization they are null.
        /// </summary>
        [System.NonSerialized]
        Thread processThread = null;

        public bool SetConfig(object value)
        {
            CommandInfo info = value as CommandInfo;

            if (info != null)
            {
                cmdInfo = info;
                return true;
            }
            
            return false;
        }

        public object SetConfigRef(object value, int configRef)
        {
            if (SetConfig(value))
            {
                return cmdInfo;
            }
            
            return null;
        }

        public object SetDefault()
        {   
            cmdInfo = new CommandInfo();
            
            return cmdInfo;
        }

        public object ShowConfig(object value)
        {        
            return ConfigForm.ShowConfig(value as CommandInfo);
        }

        public void Abort()
        {   
            // Also kills a started process, so a ReadLine blocked on a silent tool returns.
            this.abort = true;
            if (processDidStart && !process.HasExited)
            {
                process.Kill();
            }
        }

        public void CleanUp()
        {
        }
        
        public bool Execute(int referenceId)
        {
            bool processIsComplete = false;

            abort = false;

            // With WaitForFinalizeBeforeClosing set, a process left running by an earlier Execute
            // is reused, not started again; Finalize then decides its status.
            if (cmdInfo.WaitForFinalizeBeforeClosing && process != null && !process.HasExited)
            {
                return true;
            }

            ProgressMessage = "Starting command...";
            
            processDidStart = false;
            if (process != null)
            {
                process.Dispose();
            }
            process = new Process();
            process.StartInfo = cmdInfo.ProcessStartInfo();

            // processDidStart stays false, so Finalize reports the tool as not started.
            if (!process.Start())
            {
                return false; // failed to start the process
            }

            processDidStart = true;
            Status = StatusType.Running;

            ProgressMessage = "Running command...";

            // this is required to move on to the next task
            // or run finalize if subsequent command monitoring is set
            if (this.cmdInfo.WaitForFinalizeBeforeClosing)
            {
                // Streams on a separate thread so Execute can return after ContinuationDelay while
                // the tool keeps running.
                this.processThread = new Thread(ProcessStream);
                this.processThread.Start();

                this.WaitForDelay();

                // A tool that has already exited gets its pass or fail status now, not in
                // Finalize.
                if (process.HasExited)
                {
                    // if we exited quickly, we don't need to wait for finalize
                    processIsComplete = true; 
                }
            }
            else
            {
                this.ProcessStream();
            }
                     
            // Checked after streaming ends in the blocking path, but right after the delay in the
            // threaded path, so an abort arriving later leaves Status at Running here.
            if (abort)
            {
                Status = StatusType.Stopped;
                
                ProgressMessage = "Stopped process.";
                ConsoleOutput = new DiagnosticsMessage(Severity.Standard, "External tool process stopped.");
            }
            else if (!cmdInfo.WaitForFinalizeBeforeClosing || processIsComplete)
            {
                // if we're asking for output, we don't know whether this will work out yet.
                // we must wait for finalize
                SetStatusFromProcess(process);
            }

            // Only Error fails the step; Running and Stopped both return true.
            return (Status != StatusType.Error);
        }

        /// <summary>
        /// Busy-waits in 10 ms steps, so the wait can overrun ContinuationDelay by up to about one
        /// step. A delay of zero or less still sleeps once.
        /// </summary>
        void WaitForDelay()
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(10);
            }
            while (watch.Elapsed.TotalMilliseconds < this.cmdInfo.ContinuationDelay);         
        }

        void ProcessStream()
        {
            bool killedProcess = false;
            bool outputEnded = false;

            try
            {
                // Keeps looping until the process has exited and stdout reports end of stream, so
                // output still buffered after exit is read. When output is not streamed,
                // outputEnded is forced true and only HasExited ends the loop.
                while ((!process.HasExited) || (!outputEnded))
                {
                    Thread.Sleep(10);

                    try
                    {
                        if (this.cmdInfo.OutputToProgressWindow)
                        {
                            outputEnded = process.StandardOutput.EndOfStream;
                        }
                        else
                        {
                            outputEnded = true;
                        }
                    }
                    catch (InvalidOperationException) // will trigger if a closed process is monitored via a thread
                    {
                        // Turns a failed stream check into an abort, so the block below kills the
                        // process and the loop can end.
                        abort = true;
                    }

                    // Readline will block indefinitely. Careful.
                    if (this.cmdInfo.OutputToProgressWindow && !outputEnded) 
                    {
                        // Runs only after EndOfStream returned false, so ReadLine waits for a line
                        // that will come or for the stream to close, as Abort's kill closes it.
                        ConsoleOutput = new DiagnosticsMessage(Severity.Standard, process.StandardOutput.ReadLine());
                    }

                    // Kills only once per run; later passes just wait for HasExited to become
                    // true.
                    if (abort && !killedProcess)
                    {
                        process.Kill();
                        killedProcess = true;
                    }
                }
            }
            catch (InvalidOperationException) // will trigger if a closed process is monitored via a thread
            { }
        }

        void SetStatusFromProcess(Process proc)
        {
            if (proc == null)
            {
                return;
            }

            // Any nonzero exit code counts as failure, negative codes included.
            if (proc.ExitCode != 0)
            {
                Status = StatusType.Error;
            }
            else
            {
                Status = StatusType.Success;
            }
        }

        public bool Pause()
        {
            return true;
        }

        public int Progress
        {
            // Always 0; this step reports no percentage.
            get { return 0; }
        }

        /// <summary>
        /// Every assignment raises MessageUpdated, so each streamed line notifies listeners on the
        /// thread that set it, possibly the stream thread.
        /// </summary>
        public DiagnosticsMessage ConsoleOutput
        {
            get { return consoleOutput; }
            set
            {
                consoleOutput = value;
                OnMessageUpdated();
            }
        }

        public string ProgressMessage
        {
            get
            {   
                return progressMsg;
            }
            protected set
            {
                progressMsg = value;
                OnProgressMessageUpdate();
            }
        }

        void OnProgressMessageUpdate()
        {
            EventHandler handler = ProgressMessageUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler ExecutionStatusUpdated;
        public event EventHandler ProgressMessageUpdated;
        public event EventHandler ProgressUpdated;

        public bool Resume()
        {   
            return true;
        }

        /// <summary>
        /// The setter raises ExecutionStatusUpdated.
        /// </summary>
        public StatusType Status
        {
            get { return status; }
            private set
            {
                status = value;
                OnStatusUpdate();
            }
        }

        void OnStatusUpdate()
        {
            EventHandler handler = ExecutionStatusUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void StopRequest()
        {
            Abort();
        }

        public DiagnosticsMessage LastLogMessage
        {
            get { throw new NotSupportedException(); }
        }

        public DiagnosticsMessage LastMessage
        {
            get { return consoleOutput; }
        }

        public event EventHandler LogMessageUpdated;
        public event EventHandler MessageUpdated;

        void OnMessageUpdated()
        {
            EventHandler handler = MessageUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        StatusType status;
        CommandInfo cmdInfo = null;

        [System.NonSerialized]
        Process process = null;

        bool abort;
        bool enabled;
        bool processDidStart;
        string progressMsg;
        DiagnosticsMessage consoleOutput;

        public bool AlwaysInitialize
        {
            get { return true; }
        }

        /// <summary>
        /// Always returns true; failure is shown only through Status and the final console message.
        /// </summary>
        public bool Finalize()
        {
            if (process != null)
            {
                if (processDidStart)
                {
                    if (process.HasExited)
                    {   
                        SetStatusFromProcess(process);
                    }
                    else
                    {
                        // The user is responsible for ensuring that the process finishes running before Finalize().
                        // However, to be safe, we need to forcefully exit; the killed tool's exit code sets Status.
                        process.Kill();
                        process.WaitForExit();
                        SetStatusFromProcess(process);
                    }

                    // Output our final message to the output window.
                    if (Status != StatusType.Error)
                    {
                        ConsoleOutput = new DiagnosticsMessage(Severity.Standard, string.Format("External Tool '{0}' Successful.", cmdInfo));
                    }
                    else
                    {
                        // Reads ExitCode only when Status is Error, which SetStatusFromProcess
                        // sets only for an exited process.
                        ConsoleOutput = new DiagnosticsMessage(Severity.Standard, string.Format(System.Globalization.CultureInfo.CurrentCulture, "External Tool Exit Code: {0}", process.ExitCode));
                    }
                }
                else
                {
                    ConsoleOutput = new DiagnosticsMessage(Severity.Standard, string.Format("External Tool '{0}' did not start.", cmdInfo));
                }
            }
                   
            return true;
        }

        public bool Initialize(RunSettings settings)
        {
            return true;
        }
    }
}
