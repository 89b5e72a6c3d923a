/*
 * Builds one ExternalToolTask in the constructor and returns that same instance from every Create
 * method. Any state changed through one role, such as configuration, therefore lives in the same
 * object used for execution and progress.
 */
using System;
using System.Windows.Forms;

using Rendalor.MMD.CombiTest.PlugIn.Common;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces.Datamodel;

namespace ExternalTool
{
    [Serializable]
    class ExternalToolTaskFactory : TaskFactory
    {
        // Private Data Members
        private ExternalToolTask externalTool;

        // Constructor
        public ExternalToolTaskFactory(string pathname, Instrument instr,
                                       TaskFactory selectedTaskFactory)
            : base(instr)
        {
            // Create the ExternalToolTask object
            externalTool = new ExternalToolTask();
        }

        /// <summary>
        /// All three capability flags are fixed at true, whatever instrument is passed in.
        /// </summary>
        public override bool CanInitialize
        {
            get { return true; }
        }

        public override bool CanConfigure
        {
            get { return true; }
        }

        public override bool CanExecute
        {
            get { return true; }
        }

        /// <summary>
        /// Repeated calls return the same reference rather than a new task.
        /// </summary>
        public override IInitialize CreateInitializeObject()
        {
            return externalTool;
        }

        public override IDiagnostics CreateDiagnosticsObject()
        {
            return externalTool;
        }

        public override IConfigure CreateConfigureObject()
        {
            return externalTool;
        }

        public override IExecute CreateExecuteObject()
        {
            return externalTool;
        }

        public override IProgress CreateProgressObject()
        {
            return externalTool;
        }
    }
}
