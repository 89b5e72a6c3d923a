/*
 * Builds the step's settings dialog entirely in code, with one control per CommandInfo setting,
 * prefills those controls from the settings it is given and, on OK, reads them back into a new
 * CommandInfo. AddField gives each control the setting's name, so callers can reach it by key
 * through Controls["Command"] and the like, as the tests do. ShowConfig creates, shows and
 * disposes the form in one call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExternalTool
{
    /// <summary>
    /// The step's configuration dialog, built in code. Each field is named after the setting it edits.
    /// </summary>
    public class ConfigForm : Form
    {
        private TextBox command = new TextBox();
        private TextBox arguments = new TextBox();
        private CheckBox outputToProgressWindow = new CheckBox();
        private CheckBox waitForFinalizeBeforeClosing = new CheckBox();
        private NumericUpDown continuationDelay = new NumericUpDown();

        public ConfigForm(CommandInfo info)
        {
            Text = "External Tool";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(420, 220);

            AddField("Command", "Command:", command, 10);
            AddField("Arguments", "Arguments:", arguments, 40);
            AddField("OutputToProgressWindow", "Output to progress window", outputToProgressWindow, 70);
            AddField("WaitForFinalizeBeforeClosing", "Wait for Finalize before closing", waitForFinalizeBeforeClosing, 100);
            AddField("ContinuationDelay", "Continuation delay (ms):", continuationDelay, 130);
            // NumericUpDown has a default Maximum of 100, so this must be raised before Value is
            // assigned below, or any delay above 100 ms would throw.
            continuationDelay.Maximum = int.MaxValue;

            command.Text = info.Command;
            arguments.Text = info.Arguments;
            outputToProgressWindow.Checked = info.OutputToProgressWindow;
            waitForFinalizeBeforeClosing.Checked = info.WaitForFinalizeBeforeClosing;
            continuationDelay.Value = info.ContinuationDelay;

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(250, 180);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(335, 180);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter and Escape press these buttons, and the DialogResult on each closes the modal
            // dialog with that result.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Check boxes carry their caption themselves across the full width; other controls get a
        /// separate label at x 10 and sit at x 160. The label is set 3 px lower so its text lines
        /// up with the field's.
        /// </summary>
        void AddField(string name, string caption, Control field, int top)
        {
            field.Name = name;
            if (field is CheckBox)
            {
                field.Text = caption;
                field.SetBounds(10, top, 400, 24);
            }
            else
            {
                Label label = new Label();
                label.Text = caption;
                label.SetBounds(10, top + 3, 150, 24);
                Controls.Add(label);
                field.SetBounds(160, top, 250, 24);
            }
            Controls.Add(field);
        }

        /// <summary>
        /// Shows the dialog prefilled from info. OK returns the edited settings; Cancel returns info.
        /// </summary>
        public static CommandInfo ShowConfig(CommandInfo info)
        {
            // A null info still opens a dialog with default values, but Cancel then returns that
            // null.
            using (ConfigForm form = new ConfigForm(info ?? new CommandInfo()))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return info;
                }

                // A fresh object is built, so the info passed in is never changed, even on OK.
                CommandInfo edited = new CommandInfo();
                edited.Command = form.command.Text;
                edited.Arguments = form.arguments.Text;
                edited.OutputToProgressWindow = form.outputToProgressWindow.Checked;
                edited.WaitForFinalizeBeforeClosing = form.waitForFinalizeBeforeClosing.Checked;
                // The cast cannot overflow, because Maximum is int.MaxValue and the control has no
                // decimal places.
                edited.ContinuationDelay = (int)form.continuationDelay.Value;
                return edited;
            }
        }
    }
}
