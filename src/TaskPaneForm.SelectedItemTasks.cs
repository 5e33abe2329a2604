/*
 * Maps a numbered task-pane action for the current selection to an Explorer operation, and finds
 * the Explorer window that owns the pane by matching window handles among the shell's open
 * windows. RunSelectedItemTask reads shared selection state (selectedTaskProfile, selectedPath,
 * selectedIsFolder), which must be set before a task runs.
 */
using System;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Returns null when no shell window's HWND matches or when any shell call throws.
        /// </summary>
        private object FindOwningExplorerWindow()
        {
            try
            {
                IntPtr expectedExplorerHandle = GetOwningExplorerHandle();
                dynamic shellWindows = ((dynamic)shellApplication).Windows();
                for (int index = 0; index < shellWindows.Count; index++)
                {
                    dynamic candidate = shellWindows.Item(index);
                    // HWND is converted through Int64 so it can be compared with the expected
                    // handle as an IntPtr.
                    if (candidate != null && new IntPtr(Convert.ToInt64(candidate.HWND)) == expectedExplorerHandle) return candidate;
                }
            }
            catch
            {
            }
            return null;
        }

        private void RunSelectedItemTask(int task)
        {
            // Restricted shell objects support only rename (0) and delete (1); any other number
            // does nothing.
            if (selectedTaskProfile == SelectedTaskProfile.RestrictedShellObject)
            {
                if (task == 0) BeginExplorerRename();
                else if (task == 1) InvokeSelectedShellVerb("delete");
                return;
            }

            if (string.IsNullOrEmpty(selectedPath) || selectedPath.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) return;
            if (task == 0)
            {
                BeginExplorerRename();
                return;
            }
            if (task == 1)
            {
                MoveOrCopySelection(true);
                return;
            }
            if (task == 2)
            {
                MoveOrCopySelection(false);
                return;
            }
            // Task numbers from 4 upward differ by kind: a folder has 4 sharing, 5 email and 6
            // delete, while a file has 4 email and 5 delete.
            if (selectedIsFolder && task == 4)
            {
                OpenSharingProperties();
                return;
            }
            if ((selectedIsFolder && task == 6) || (!selectedIsFolder && task == 5))
            {
                DeleteSelection();
                return;
            }
            if (task == 3)
            {
                OpenConfiguredRoute("MyWebsite", "My website");
                return;
            }
            if ((selectedIsFolder && task == 5) || (!selectedIsFolder && task == 4))
            {
                OpenConfiguredRoute("MyEmail", "My email");
            }
        }
    }
}
