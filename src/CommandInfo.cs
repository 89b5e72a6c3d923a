using System;
using System.Diagnostics;

namespace ExternalTool
{
    /// <summary>
    /// The settings of one ExternalTool step: the command to run and how to run it.
    /// </summary>
    [Serializable]
    public class CommandInfo
    {
        private string command = "";
        private string arguments = "";
        private bool outputToProgressWindow = true;
        private bool waitForFinalizeBeforeClosing = false;
        private int continuationDelay = 0;

        public string Command
        {
            get { return command; }
            set { command = value; }
        }

        public string Arguments
        {
            get { return arguments; }
            set { arguments = value; }
        }

        /// <summary>
        /// Streams the command's standard output as messages.
        /// </summary>
        public bool OutputToProgressWindow
        {
            get { return outputToProgressWindow; }
            set { outputToProgressWindow = value; }
        }

        /// <summary>
        /// Lets Execute return while the command runs on; Finalize then decides its status.
        /// </summary>
        public bool WaitForFinalizeBeforeClosing
        {
            get { return waitForFinalizeBeforeClosing; }
            set { waitForFinalizeBeforeClosing = value; }
        }

        /// <summary>
        /// Milliseconds Execute waits before returning while the command runs on.
        /// </summary>
        public int ContinuationDelay
        {
            get { return continuationDelay; }
            set { continuationDelay = value; }
        }

        public ProcessStartInfo ProcessStartInfo()
        {
            ProcessStartInfo info = new ProcessStartInfo(command, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = outputToProgressWindow;
            info.CreateNoWindow = true;
            return info;
        }

        public override string ToString()
        {
            return command;
        }
    }
}
