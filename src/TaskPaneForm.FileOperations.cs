/*
 * Runs the task pane's file and folder commands, either on the selection kept in shared form
 * fields (selectedPath, selectedName, selectedIsFolder) or on the folder shown by the owning
 * Explorer window. FindOwningExplorerWindow returns that window as a late-bound COM object, which
 * is driven through dynamic calls. Copy, move and delete go through SHFileOperation, and the
 * sharing commands go through SHObjectProperties. Each command checks that its path exists before
 * acting and returns quietly when it does not.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Creates a uniquely named folder in the Explorer window's current folder and refreshes
        /// the view. It then polls until the new item appears so it can be put straight into rename
        /// mode. Any COM or file-system exception ends the command without a message.
        /// </summary>
        private void CreateNewFolderInCurrentExplorer()
        {
            try
            {
                object explorer = FindOwningExplorerWindow();
                if (explorer == null)
                    return;

                dynamic current = explorer;

                string parent = Convert.ToString((object)current.Document.Folder.Self.Path);
                // Nothing is created unless the view reports a path that is an existing directory.
                if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                    return;

                string name = "New folder";
                string path = Path.Combine(parent, name);
                int attempt = 2;
                // A file with the same name also blocks a name. Example: with "New folder" and
                // "New folder (2)" present, the loop rejects both and settles on "New folder (3)".
                while (Directory.Exists(path) || File.Exists(path))
                {
                    name = "New folder (" + attempt.ToString(CultureInfo.InvariantCulture) + ")";
                    path = Path.Combine(parent, name);
                    attempt++;
                }
                Directory.CreateDirectory(path);
                current.Refresh();

                // The refreshed view may not list the new folder at once. So a 120 ms timer
                // retries up to five times, about 600 ms in all, and stops early once the item is
                // found.
                var timer = new Timer { Interval = 120 };
                string pendingName = name;
                int attempts = 0;
                timer.Tick += delegate
                {
                    attempts++;
                    try
                    {
                        int count = Convert.ToInt32(current.Document.Folder.Items().Count);
                        for (int index = 0; index < count; index++)
                        {
                            dynamic item = current.Document.Folder.Items().Item(index);
                            // Items are matched by display name, ignoring case. The rename verb
                            // then acts on the item selected just before it.
                            if (!string.Equals(Convert.ToString((object)item.Name), pendingName, StringComparison.OrdinalIgnoreCase))
                                continue;

                            current.Document.SelectItem(item, 15);
                            current.Document.InvokeVerb("rename");
                            timer.Stop();
                            break;
                        }
                    }
                    catch { }

                    // A tick that throws, for example because the view is not ready, still counts
                    // as an attempt, so the timer stops by the fifth tick at the latest.
                    if (attempts >= 5)
                        timer.Stop();
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Copies or moves the current selection into a folder the user picks, with the picker
        /// starting at the item's parent folder.
        /// </summary>
        private void MoveOrCopySelection(bool move)
        {
            string source = selectedPath;
            string sourceName = selectedName;
            if (string.IsNullOrWhiteSpace(source) || (!File.Exists(source) && !Directory.Exists(source)))
                return;

            string destination = null;
            using (var picker = new FolderBrowserDialog())
            {
                picker.Description = "Select the place where you want to " + (move ? "move" : "copy")
                                   + " '" + sourceName + "'.";
                picker.ShowNewFolderButton = true;
                // Trailing separators are trimmed first, so a folder path such as C:\Data\ yields
                // C:\ as its parent rather than C:\Data.
                string sourceParent = Path.GetDirectoryName(
                    source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrEmpty(sourceParent) && Directory.Exists(sourceParent))
                    picker.SelectedPath = sourceParent;
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;
                destination = picker.SelectedPath;
            }

            if (string.IsNullOrEmpty(destination) || !Directory.Exists(destination))
                return;
            // The source is checked again because it can disappear while the modal picker is open.
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                MessageBox.Show(this, "'" + sourceName + "' is no longer available.",
                                move ? "Move Items" : "Copy Items", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // When the pane is embedded, an ancestor of the form's handle owns the shell dialogs
            // instead of the form itself. pFrom and pTo get extra terminators because
            // SHFileOperation reads them as double-null-terminated lists.
            SHFILEOPSTRUCT operation = new SHFILEOPSTRUCT
            {
                hwnd = embeddedParent != IntPtr.Zero ? GetAncestor(Handle, 2) : Handle,
                wFunc = move ? 1u : 2u,
                pFrom = source + "\0\0",
                pTo = destination + "\0\0",
                fFlags = 0x0340,
                lpszProgressTitle = move ? "Move Items" : "Copy Items"
            };
            int result = SHFileOperation(ref operation);
            if (result != 0)
            {
                // A nonzero result is reported with the system message for that code plus its hex
                // value.
                string message = new Win32Exception(result).Message;
                MessageBox.Show(this, "Windows could not " + (move ? "move" : "copy") + " '" + sourceName
                                + "'.\r\n\r\n" + message + " (0x" + result.ToString("X") + ")",
                                move ? "Move Items" : "Copy Items", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // If the user cancelled in the shell's dialogs, the view is not refreshed.
            if (operation.fAnyOperationsAborted)
                return;

            // The operation has already finished at this point, so a failed refresh is ignored.
            try
            {
                object explorer = FindOwningExplorerWindow();
                dynamic current = explorer;
                if (explorer != null)
                    current.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// Opens the shell properties sheet on its Sharing page for the selected folder; files and
        /// missing folders are ignored.
        /// </summary>
        private void OpenSharingProperties()
        {
            if (!selectedIsFolder || !Directory.Exists(selectedPath))
                return;
            IntPtr owner = embeddedParent != IntPtr.Zero ? GetAncestor(Handle, 2) : Handle;
            SHObjectProperties(owner, 0x00000002, selectedPath, "Sharing");
        }

        /// <summary>
        /// Returns the Explorer window's current folder. It returns an empty string when there is
        /// no window, when the path is not an existing directory, or when any COM call throws, so
        /// callers test for empty instead of catching.
        /// </summary>
        private string GetCurrentExplorerFolderPath()
        {
            try
            {
                object explorer = FindOwningExplorerWindow();
                if (explorer == null)
                    return string.Empty;

                dynamic current = explorer;
                string path = Convert.ToString((object)current.Document.Folder.Self.Path);
                return Directory.Exists(path) ? path : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void OpenCurrentFolderSharingProperties()
        {
            string path = GetCurrentExplorerFolderPath();
            if (string.IsNullOrEmpty(path))
                return;
            IntPtr owner = embeddedParent != IntPtr.Zero ? GetAncestor(Handle, 2) : Handle;
            SHObjectProperties(owner, 0x00000002, path, "Sharing");
        }

        private void DeleteSelection()
        {
            if (!File.Exists(selectedPath) && !Directory.Exists(selectedPath))
                return;

            // Drive roots are never deleted. For C:\ the root and the path both trim to C:, so
            // they match and the method returns.
            if (selectedIsFolder)
            {
                string root = Path.GetPathRoot(selectedPath);
                if (!string.IsNullOrEmpty(root)
                    && string.Equals(root.TrimEnd(Path.DirectorySeparatorChar), selectedPath.TrimEnd(Path.DirectorySeparatorChar),
                                     StringComparison.OrdinalIgnoreCase))
                    return;
            }

            string noun = selectedIsFolder ? "folder" : "file";
            // The delete goes ahead only on an explicit Yes.
            DialogResult answer = ShowDeleteConfirmation(noun);
            if (answer != DialogResult.Yes)
                return;

            SHFILEOPSTRUCT operation = new SHFILEOPSTRUCT
            {
                hwnd = embeddedParent != IntPtr.Zero ? GetAncestor(Handle, 2) : Handle,
                wFunc = 3u,
                pFrom = selectedPath + '\0',
                pTo = null,
                fFlags = 0x0040,
                lpszProgressTitle = "Delete"
            };
            SHFileOperation(ref operation);
        }
    }
}
