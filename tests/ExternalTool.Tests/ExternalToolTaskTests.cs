/*
 * Exercises the ExternalTool factory and task end to end with real Unix commands: the roles the
 * factory hands out, configuration in code and in the dialog, exit codes, background runs,
 * stopping, and saving the factory. Each test configures the shared task and records what it
 * raises in the messages list and the statusEvents counter. xUnit creates a new class instance for
 * every test, so these start empty each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces;
using Rendalor.MMD.CombiTest.PlugIn.Interfaces.Datamodel;
using Rendalor.MMD.CombiTest.Task;
using Xunit;

namespace ExternalTool.Tests
{
    public class ExternalToolTaskTests
    {
        /// <summary>
        /// Messages may be raised off the test thread, as in AbortEndsSilentCommand, where Execute
        /// runs on a thread of its own, so writes to the list are locked.
        /// </summary>
        private List<string> messages = new List<string>();
        private int statusEvents;

        static ExternalToolTaskFactory CreateFactory()
        {
            return new ExternalToolTaskFactory("ExternalTool.dll", new Instrument(), null);
        }

        /// <summary>
        /// Configures the factory's task with the command and records what it raises.
        /// </summary>
        ExternalToolTask Configure(ExternalToolTaskFactory factory, string command, string arguments, bool background)
        {
            // The defaults object is edited in place. The task fetched afterwards is the same
            // object (see FactoryHandsOneTaskInAllRoles), so it runs these settings.
            CommandInfo info = (CommandInfo)factory.CreateConfigureObject().SetDefault();
            info.Command = command;
            info.Arguments = arguments;
            info.WaitForFinalizeBeforeClosing = background;
            // In background mode Execute waits 300 ms before returning, which is long enough for a
            // quick "exit 3" to finish (QuickBackgroundRunGetsStatusInExecute).
            info.ContinuationDelay = 300;
            return Listen((ExternalToolTask)factory.CreateExecuteObject());
        }

        ExternalToolTask Listen(ExternalToolTask task)
        {
            task.MessageUpdated += delegate
            {
                lock (messages)
                {
                    messages.Add(task.LastMessage.Message);
                }
            };
            task.ExecutionStatusUpdated += delegate { statusEvents++; };
            return task;
        }

        [Fact]
        public void FactoryHandsOneTaskInAllRoles()
        {
            ExternalToolTaskFactory factory = CreateFactory();
            object task = factory.CreateExecuteObject();

            Assert.IsType<ExternalToolTask>(task);
            // Every role comes back as the one task instance.
            Assert.Same(task, factory.CreateInitializeObject());
            Assert.Same(task, factory.CreateConfigureObject());
            Assert.Same(task, factory.CreateProgressObject());
            Assert.Same(task, factory.CreateDiagnosticsObject());
            Assert.True(factory.CanInitialize && factory.CanConfigure && factory.CanExecute);
            Assert.True(factory.CreateInitializeObject().Initialize(new RunSettings()));
        }

        [Fact]
        public void ConfigureInCodeTakesOnlyCommandInfo()
        {
            IConfigure configure = CreateFactory().CreateConfigureObject();
            CommandInfo defaults = (CommandInfo)configure.SetDefault();
            CommandInfo info = new CommandInfo();

            Assert.Equal("", defaults.Command);
            Assert.True(defaults.OutputToProgressWindow);
            Assert.False(defaults.WaitForFinalizeBeforeClosing);
            // SetConfig accepts only a CommandInfo: anything else gives false, and SetConfigRef
            // gives null.
            Assert.True(configure.SetConfig(info));
            Assert.Same(info, configure.SetConfigRef(info, 1));
            Assert.False(configure.SetConfig("not settings"));
            Assert.Null(configure.SetConfigRef("not settings", 1));
        }

        [Fact]
        public void ConfigureInDialog()
        {
            IConfigure configure = CreateFactory().CreateConfigureObject();
            CommandInfo given = new CommandInfo();
            given.Command = "/bin/true";

            CommandInfo edited = (CommandInfo)AnswerDialog(configure, given, true);
            Assert.Equal("/bin/echo", edited.Command);
            Assert.Equal("hello", edited.Arguments);
            Assert.False(edited.OutputToProgressWindow);
            Assert.True(edited.WaitForFinalizeBeforeClosing);
            Assert.Equal(250, edited.ContinuationDelay);

            // Cancel returns the very object given, even though the fields were edited first.
            Assert.Same(given, AnswerDialog(configure, given, false));
        }

        /// <summary>
        /// Shows the step's dialog and, once it is open, fills its fields and presses OK or Cancel.
        /// </summary>
        static object AnswerDialog(IConfigure configure, CommandInfo given, bool pressOk)
        {
            // This is a WinForms timer, so it ticks inside the modal loop of ShowDialog on this
            // thread. It polls every 100 ms until the dialog is open.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // ActiveForm is null when the test process lacks focus, so the first open form is
                // used instead.
                Form form = Form.ActiveForm ?? (Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null);
                if (form == null)
                {
                    return;
                }
                // The timer is stopped before the dialog closes, so a later tick cannot act on it
                // again.
                timer.Stop();
                Assert.Equal(given.Command, form.Controls["Command"].Text);
                form.Controls["Command"].Text = "/bin/echo";
                form.Controls["Arguments"].Text = "hello";
                ((CheckBox)form.Controls["OutputToProgressWindow"]).Checked = false;
                ((CheckBox)form.Controls["WaitForFinalizeBeforeClosing"]).Checked = true;
                ((NumericUpDown)form.Controls["ContinuationDelay"]).Value = 250;
                ((Button)(pressOk ? form.AcceptButton : form.CancelButton)).PerformClick();
            };
            // The timer has to be started first, because ShowConfig blocks until the dialog
            // closes.
            timer.Start();
            try
            {
                return configure.ShowConfig(given);
            }
            finally
            {
                timer.Dispose();
            }
        }

        [Fact]
        public void RunStreamsLinesAndReportsSuccess()
        {
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"echo one; echo two\"", false);

            Assert.True(task.Execute(0));
            Assert.Equal(StatusType.Success, task.Status);
            // A plain run raises exactly two status updates.
            Assert.Equal(2, statusEvents);
            Assert.True(task.Finalize());
            // Each output line becomes one message, in order, followed by the success message.
            Assert.Equal(new[] { "one", "two", "External Tool '/bin/sh' Successful." }, messages);
        }

        [Fact]
        public void NonzeroExitCodeIsError()
        {
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"exit 3\"", false);

            Assert.False(task.Execute(0));
            Assert.Equal(StatusType.Error, task.Status);
            task.Finalize();
            Assert.Equal("External Tool Exit Code: 3", task.LastMessage.Message);
        }

        [Fact]
        public void MissingCommandDidNotStart()
        {
            ExternalToolTask task = Configure(CreateFactory(), "/no/such/command", "", false);

            // A command that cannot start makes Execute throw, and Finalize then explains the
            // failure.
            Assert.ThrowsAny<Exception>(delegate { task.Execute(0); });
            task.Finalize();
            Assert.Equal("External Tool '/no/such/command' did not start.", task.LastMessage.Message);
        }

        [Fact]
        public void BackgroundRunIsReusedAndEndedByFinalize()
        {
            // echo $$ prints the shell's process id, and exec replaces the shell with sleep under
            // that same id, so messages[0] identifies the process Finalize must end.
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"echo $$; exec sleep 30\"", true);
            int progressMessages = 0;
            task.ProgressMessageUpdated += delegate { progressMessages++; };

            Assert.True(task.Execute(0));
            Assert.Equal(StatusType.Running, task.Status);
            // A second Execute while the command runs reuses it rather than starting another,
            // giving two progress messages in all.
            Assert.True(task.Execute(0));
            Assert.Equal(2, progressMessages);

            int processId = int.Parse(messages[0]);
            task.Finalize();
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to 5 s for the killed process to disappear.
            while (IsRunning(processId) && watch.ElapsedMilliseconds < 5000)
            {
                System.Threading.Thread.Sleep(50);
            }
            Assert.False(IsRunning(processId));
            Assert.Equal(StatusType.Error, task.Status);
            Assert.NotEqual("External Tool '/bin/sh' Successful.", task.LastMessage.Message);
        }

        static bool IsRunning(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as not running.
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        [Fact]
        public void QuickBackgroundRunGetsStatusInExecute()
        {
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"exit 3\"", true);

            // The command exits within the 300 ms delay, so Execute already returns its Error
            // status.
            Assert.False(task.Execute(0));
            Assert.Equal(StatusType.Error, task.Status);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StopKillsRunningCommand(bool useAbort)
        {
            // The loop prints a line every 50 ms forever. The first message triggers Abort or
            // StopRequest, and Execute still returns true, with status Stopped.
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"while true; do echo line; sleep 0.05; done\"", false);
            task.MessageUpdated += delegate
            {
                if (useAbort)
                {
                    task.Abort();
                }
                else
                {
                    task.StopRequest();
                }
            };

            Assert.True(task.Execute(0));
            Assert.Equal(StatusType.Stopped, task.Status);
            Assert.Equal("External tool process stopped.", task.LastMessage.Message);
        }

        [Fact]
        public void AbortEndsSilentCommand()
        {
            ExternalToolTask task = Configure(CreateFactory(), "/bin/sh", "-c \"echo start; exec sleep 20\"", false);
            System.Threading.ManualResetEvent started = new System.Threading.ManualResetEvent(false);
            task.MessageUpdated += delegate { started.Set(); };
            // Execute blocks, so it runs on its own thread. The test waits for the first line,
            // then 200 ms more so the command is silent in sleep, aborts, and requires the run to
            // end within 5 s.
            System.Threading.Thread run = new System.Threading.Thread(delegate () { task.Execute(0); });
            run.Start();

            Assert.True(started.WaitOne(5000));
            System.Threading.Thread.Sleep(200);
            task.Abort();
            Assert.True(run.Join(5000));
            Assert.Equal(StatusType.Stopped, task.Status);
        }

        [Fact]
        public void SavedFactoryRunsSavedCommand()
        {
            ExternalToolTaskFactory factory = CreateFactory();
            CommandInfo info = new CommandInfo();
            info.Command = "/bin/echo";
            info.Arguments = "saved";
            factory.CreateConfigureObject().SetConfig(info);

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            // This round trip shows that settings given through SetConfig survive serialization of
            // the factory, and that the reloaded factory's task runs them.
            formatter.Serialize(stream, factory);
            stream.Position = 0;
            ExternalToolTaskFactory reloaded = (ExternalToolTaskFactory)formatter.Deserialize(stream);
            ExternalToolTask task = Listen((ExternalToolTask)reloaded.CreateExecuteObject());

            Assert.True(task.Execute(0));
            Assert.Equal("saved", messages[0]);
        }
    }
}
