/*
 * Runs two kinds of actions for the task pane. One invokes a shell verb on the selected item in
 * the owning Explorer window through late-bound COM calls. The other reads a saved setting, turns
 * it into an http, https or mailto address, checks it and opens it through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        void InvokeSelectedShellVerb(string verb)
        {
            try
            {
                // Because of dynamic, member calls resolve at runtime, so any failure lands in the
                // empty catch and the verb silently does nothing.
                dynamic owner = FindOwningExplorerWindow();
                if (owner == null) return;

                var selected = owner.Document.SelectedItems();
                if (selected == null || selected.Count == 0) return;
                // Only the first selected item receives the verb, even when several are selected.
                var item = selected.Item(0);
                item.InvokeVerb(verb);
            }
            catch { }
        }

        void OpenConfiguredRoute(string settingName, string displayName)
        {
            string raw = ReadTextSetting(settingName).Trim();
            if (String.IsNullOrEmpty(raw))
            {
                MessageBox.Show(this, "Set " + displayName + " in XP Task Pane Settings first.", "XP Task Pane", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After the notice, the settings dialog opens so the value can be entered right
                // away.
                ShowSettings(this, EventArgs.Empty);
                return;
            }

            string target = raw;
            if (settingName == "MyEmail" && raw.IndexOf('@') > 0 && raw.IndexOf("://", StringComparison.Ordinal) < 0 && !raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                target = "mailto:" + raw;
            else if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                target = "https://" + raw;

            Uri uri;
            // The result must parse as an absolute URI with one of the three allowed schemes.
            // Otherwise a warning shows the raw saved text.
            if (!Uri.TryCreate(target, UriKind.Absolute, out uri) ||
                (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "The saved " + displayName + " address is not valid.\n\n" + raw, "XP Task Pane", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // UseShellExecute hands the address to the registered browser or mail handler, and any
            // launch error appears as a message.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Windows could not open that address.\n\n" + ex.Message, "XP Task Pane", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
