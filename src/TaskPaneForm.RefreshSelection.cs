/*
 * Keeps the task pane in step with the Explorer window that owns it, reading that window's folder
 * and selection through late-bound shell COM calls. The folder decides the task mode, the
 * other-places mode and the picture or music flags, and a change to any of them restarts the
 * layout animation. The first selected item, or the folder itself when nothing is selected, is
 * then shown as either a file-system item or a virtual one.
 */
using System;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        private void RefreshExplorerSelection(object sender, EventArgs e)
        {
            if (searchSafeMode) return;
            // Every exception is swallowed below, so a failure leaves the pane showing its previous
            // state.
            try
            {
                dynamic shellWindows = ((dynamic)shellApplication).Windows();

                IntPtr targetHandle = GetOwningExplorerHandle();
                for (int i = 0; i < shellWindows.Count; i++)
                {
                    dynamic window = shellWindows.Item(i);
                    if (window == null) continue;

                    // Convert.ToInt64 accepts the handle whether the shell reports it as a 32-bit
                    // or a 64-bit number.
                    IntPtr windowHandle = new IntPtr(Convert.ToInt64(window.HWND));
                    if (windowHandle != targetHandle) continue;
                    string fullName = Convert.ToString(window.FullName);
                    // The window collection can also hold windows hosted by other programs, so
                    // only those run by explorer.exe are used.
                    if (!fullName.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;

                    dynamic document = window.Document;
                    if (document == null) continue;
                    dynamic folder = document.Folder.Self;
                    string folderPath = Convert.ToString(folder.Path);
                    string folderName = Convert.ToString(folder.Name);
                    ExplorerTaskMode detectedTaskMode = DetectTaskMode(folderPath, folderName);
                    OtherPlacesMode detectedOtherPlacesMode = DetectOtherPlacesMode(folderPath, folderName, detectedTaskMode);
                    bool picturesFolder = IsPicturesPath(folderPath);
                    // Music is tested only when pictures did not match, so at most one of the two
                    // flags is set.
                    bool musicFolder = !picturesFolder && IsMusicPath(folderPath);
                    currentExplorerFolderPath = folderPath ?? string.Empty;
                    // The animation restarts only when one of these four values changed, so
                    // repeated refreshes of the same folder leave the layout alone.
                    if (this.taskMode != detectedTaskMode || this.otherPlacesMode != detectedOtherPlacesMode || this.showingPictureTasks != picturesFolder || this.showingMusicTasks != musicFolder)
                    {
                        this.taskMode = detectedTaskMode;
                        this.otherPlacesMode = detectedOtherPlacesMode;
                        this.showingPictureTasks = picturesFolder;
                        this.showingMusicTasks = musicFolder;
                        StartLayoutAnimation(false);
                    }

                    dynamic selected = document.SelectedItems();
                    if (selected == null) continue;
                    bool itemSelected = selected.Count > 0;
                    dynamic shellItem;
                    if (itemSelected)
                    {
                        // With several items selected, only the first is shown.
                        shellItem = selected.Item(0);
                    }
                    else
                    {
                        shellItem = document.Folder.Self;
                    }

                    string shellPath = Convert.ToString(shellItem.Path);
                    string shellName = Convert.ToString(shellItem.Name);
                    string label = itemSelected ? Convert.ToString(shellItem.Type) : "System Folder";
                    // A path that is empty or starts with "::" names a shell namespace object
                    // rather than a file, so its display name is used instead.
                    if (IsRecycleBinShellItem(shellPath, shellName)) ApplyVirtualExplorerItem("Recycle Bin", label, itemSelected);
                    else if (string.IsNullOrEmpty(shellPath) || shellPath.StartsWith("::", StringComparison.Ordinal)) ApplyVirtualExplorerItem(shellName, label, itemSelected);
                    else ApplyExplorerItem(shellPath, itemSelected);
                    // Handling stops at the first matching window.
                    break;
                }
            }
            catch
            {
            }
        }
    }
}
