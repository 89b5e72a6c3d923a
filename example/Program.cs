/*
 * Stands in for the host program, which is not to be had: loads the ExternalTool plug-in from its
 * DLL, configures its step from the command line or in its dialog, runs it and prints what it raises.
 * Usage: ExampleHost.exe [--config] [COMMAND [ARGUMENTS]]
 */
using System;
using System.IO;
using System.Reflection;
using ExternalTool;
using Rendalor.MMD.CombiTest.PlugIn.Common;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces.Datamodel;
using Rendalor.MMD.CombiTest.Task;

namespace ExampleHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The plug-in DLL is expected next to the host executable, whatever the current
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalTool.dll");
            Type factoryType = null;
            // If several types derive from TaskFactory, the last one wins. If none does,
            // factoryType stays null and CreateInstance throws.
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                if (typeof(TaskFactory).IsAssignableFrom(type))
                {
                    factoryType = type;
                }
            }
            // The constructor is found by its three arguments: the DLL path, an Instrument and
            // null, the same form the tests call directly.
            TaskFactory factory = (TaskFactory)Activator.CreateInstance(factoryType, new object[] { path, new Instrument(), null });

            IConfigure configure = factory.CreateConfigureObject();
            IExecute execute = factory.CreateExecuteObject();
            IProgress progress = factory.CreateProgressObject();
            IDiagnostics diagnostics = factory.CreateDiagnosticsObject();
            factory.CreateInitializeObject().Initialize(new RunSettings());

            // --config is recognised only as the first argument. For "--config /bin/echo hi",
            // first is 1, so Command is "/bin/echo" and Arguments is "hi". Anything after that is
            // ignored.
            bool showConfig = args.Length > 0 && args[0] == "--config";
            int first = showConfig ? 1 : 0;
            // The settings returned by SetDefault are the ones the task runs, as the tests'
            // Configure helper relies on, so editing them needs no SetConfig.
            CommandInfo info = (CommandInfo)configure.SetDefault();
            if (args.Length > first)
            {
                info.Command = args[first];
            }
            if (args.Length > first + 1)
            {
                info.Arguments = args[first + 1];
            }
            if (showConfig)
            {
                // On Cancel, ShowConfig hands back the same info, so SetConfig keeps the
                // command-line values.
                configure.SetConfig(configure.ShowConfig(info));
            }

            // The handlers are attached before Execute, so output raised during the run is
            // printed.
            progress.ProgressMessageUpdated += delegate { Console.WriteLine("[progress] " + progress.ProgressMessage); };
            diagnostics.MessageUpdated += delegate { Console.WriteLine(diagnostics.LastMessage.Message); };
            execute.ExecutionStatusUpdated += delegate { Console.WriteLine("[status] " + execute.Status); };
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling the key press keeps the host alive, so Abort can stop the command and
                // the final status still prints.
                e.Cancel = true;
                execute.Abort();
            };

            bool failed = false;
            try
            {
                execute.Execute(0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                failed = true;
            }
            // Finalize runs even after an exception. The tests show that it reports a command that
            // did not start, and that it ends a background run.
            execute.Finalize();
            Console.WriteLine("Status: " + execute.Status);
            // Only an exception or Error gives exit code 1; Stopped still gives 0.
            return (failed || execute.Status == StatusType.Error) ? 1 : 0;
        }
    }
}
