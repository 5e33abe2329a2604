/*
 * Partial task pane form that opens places in the Explorer window hosting the pane, confirms
 * deletes, and handles pane mouse, key and layout events. When embeddedParent is set, the form is
 * reparented into that window as a child, and navigation goes through the stored shell automation
 * object to the matching top-level Explorer window. When that fails or the pane floats, paths are
 * shell-executed instead. Nested helper classes carry state for search-box focus changes and for
 * locating an on-screen rename edit box.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Drawing;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Section display orders index into expanded; picture folders put section 3 first and
        /// music folders section 4, each followed by the three common sections.
        /// </summary>
        private static readonly int[] NormalSectionOrder = { 0, 1, 2 };
        private static readonly int[] PictureSectionOrder = { 3, 0, 1, 2 };
        private static readonly int[] MusicSectionOrder = { 4, 0, 1, 2 };

        private struct OtherPlaceEntry
        {
            public readonly string Label;
            public readonly OtherPlaceTarget Target;
            public OtherPlaceEntry(string label, OtherPlaceTarget target)
            {
                Label = label;
                Target = target;
            }
        }

        private const int GroupGap = 13;
        /// <summary>
        /// One flag per section 0–4, matching header hit codes 100–104; only the first three start
        /// open.
        /// </summary>
        private readonly bool[] expanded = { true, true, true, false, false };
        /// <summary>
        /// Hit code under the mouse, or -1 for none; cleared on mouse leave.
        /// </summary>
        private int hotAction = -1;
        /// <summary>
        /// Set when a mouse-down toggled a section header.
        /// </summary>
        private bool headerHandledOnMouseDown;
        private object shellApplication;
        private string selectedName;
        private bool selectedIsFolder;
        /// <summary>
        /// IntPtr.Zero means the pane floats; otherwise this window is reparented into it, and only
        /// then can NavigateOwningExplorer succeed.
        /// </summary>
        private readonly IntPtr embeddedParent;

        [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string fileName, int iconIndex, IntPtr[] largeIcons, IntPtr[] smallIcons, uint iconCount);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Returns a fresh Icon the caller must dispose; every failure path, including any
        /// exception, returns a clone of the system warning icon.
        /// </summary>
        private Icon LoadCurrentRecycleBinIcon()
        {
            string iconReference = null;
            try
            {
                // The per-user DefaultIcon value is tried first so that a user-level icon choice
                // wins over the class-root default.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\DefaultIcon"))
                {
                    if (key != null)
                        iconReference = Convert.ToString(key.GetValue(null));
                }

                if (String.IsNullOrEmpty(iconReference))
                {
                    using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                        @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\DefaultIcon"))
                    {
                        if (key != null)
                            iconReference = Convert.ToString(key.GetValue(null));
                    }
                }

                if (String.IsNullOrEmpty(iconReference))
                    return (Icon)SystemIcons.Warning.Clone();

                // Only the last comma splits path from index, so "C:\x.dll,3" gives path
                // "C:\x.dll" and index 3; a non-numeric index leaves iconIndex at 0.
                var comma = iconReference.LastIndexOf(',');
                var iconPath = comma >= 0 ? iconReference.Substring(0, comma) : iconReference;
                var iconIndex = 0;
                if (comma >= 0)
                    int.TryParse(iconReference.Substring(comma + 1).Trim(), out iconIndex);

                // Quotes are stripped before expanding environment variables so a quoted path
                // becomes a plain file name for ExtractIconEx.
                iconPath = Environment.ExpandEnvironmentVariables(iconPath.Trim().Trim('"'));
                var large = new IntPtr[1];
                var small = new IntPtr[1];
                if (ExtractIconEx(iconPath, iconIndex, large, small, 1) == 0)
                    return (Icon)SystemIcons.Warning.Clone();

                // The large icon is preferred; the small one is used only when no large icon was
                // returned.
                var handle = large[0] != IntPtr.Zero ? large[0] : small[0];
                if (handle == IntPtr.Zero)
                    return (Icon)SystemIcons.Warning.Clone();

                // The clone is taken first because Icon.FromHandle does not own the native handle,
                // which is destroyed just below.
                var icon = (Icon)Icon.FromHandle(handle).Clone();
                if (large[0] != IntPtr.Zero)
                    DestroyIcon(large[0]);
                // Skips the small handle when it equals the large one, so one handle is never
                // destroyed twice.
                if (small[0] != IntPtr.Zero && small[0] != large[0])
                    DestroyIcon(small[0]);
                return icon;
            }
            catch
            {
                return (Icon)SystemIcons.Warning.Clone();
            }
        }

        /// <summary>
        /// Builds and shows a modal Yes/No dialog with the recycle bin icon; kind is inserted into
        /// the message and the title says File or Folder from selectedIsFolder.
        /// </summary>
        private DialogResult ShowDeleteConfirmation(string kind)
        {
            using (var confirm = new Form())
            using (var recycleBinIcon = LoadCurrentRecycleBinIcon())
            {
                confirm.Text = "Confirm " + (selectedIsFolder ? "Folder" : "File") + " Delete";
                confirm.FormBorderStyle = FormBorderStyle.FixedDialog;
                confirm.StartPosition = FormStartPosition.CenterParent;
                confirm.ShowInTaskbar = false;
                confirm.MaximizeBox = false;
                confirm.MinimizeBox = false;
                confirm.ClientSize = new Size(430, 145);
                confirm.Font = SystemFonts.MessageBoxFont;

                var icon = new PictureBox();
                icon.SetBounds(20, 23, 40, 40);
                icon.SizeMode = PictureBoxSizeMode.CenterImage;
                icon.Image = recycleBinIcon.ToBitmap();

                var message = new Label();
                message.AutoSize = false;
                message.SetBounds(75, 21, 335, 62);
                message.Text = "Are you sure you want to move this " + kind + " to the Recycle Bin?\r\n\r\n" + selectedName;

                var yes = new Button();
                yes.Text = "Yes";
                yes.DialogResult = DialogResult.Yes;
                yes.SetBounds(258, 103, 75, 25);

                var no = new Button();
                no.Text = "No";
                no.DialogResult = DialogResult.No;
                no.SetBounds(339, 103, 75, 25);

                confirm.Controls.AddRange(new Control[] { icon, message, yes, no });
                confirm.AcceptButton = yes;
                // Escape triggers No through CancelButton; the returned result is whatever button
                // or close action ended the dialog.
                confirm.CancelButton = no;
                // Initial focus sits on No rather than Yes.
                confirm.ActiveControl = no;
                var result = confirm.ShowDialog(this);
                // The bitmap from ToBitmap is a separate object that disposing the form does not
                // release, so it is disposed here.
                if (icon.Image != null)
                    icon.Image.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Left clicks on a header (hit codes 100–104) toggle that section and animate; returning
        /// there keeps a header click from also starting a window drag.
        /// </summary>
        private void OnPaneMouseDown(object sender, MouseEventArgs e)
        {
            // A click is a reliable final opportunity to dismiss a stale folder tooltip.
            CancelToolTip();

            if (e.Button == MouseButtons.Left)
            {
                var action = HitTest(e.Location);
                if (action >= 100 && action <= 104)
                {
                    // Header code 102, for example, toggles section 2.
                    var section = action - 100;
                    expanded[section] = !expanded[section];
                    headerHandledOnMouseDown = true;
                    StartLayoutAnimation(true);
                    return;
                }
            }

            // Floating prototype only: allow dragging from blank space.
            if (embeddedParent == IntPtr.Zero && e.Button == MouseButtons.Left && HitTest(e.Location) < 0)
            {
                ReleaseCapture();
                // WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the drag as one on a title
                // bar, moving the floating form.
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Shows an informational message naming the task instead of performing it.
        /// </summary>
        private static void Placeholder(string task)
        {
            MessageBox.Show(task + "\n\nThe visual control works. This action will be connected to the active Explorer window in the next phase.", "XP Explorer Task Pane - Prototype", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns true only when the pane is embedded and a shell window whose HWND equals this
        /// pane's root ancestor (GA_ROOT) was told to navigate; any exception or no match yields
        /// false so callers can fall back.
        /// </summary>
        private bool NavigateOwningExplorer(string target)
        {
            if (embeddedParent == IntPtr.Zero || String.IsNullOrEmpty(target))
                return false;

            try
            {
                var hwnd = GetAncestor(Handle, 2);
                dynamic shell = shellApplication;
                dynamic windows = shell.Windows();
                for (int i = 0; i < windows.Count; i++)
                {
                    dynamic item = windows.Item(i);
                    // HWND is converted through Int64 so it compares with the native handle on
                    // both 32- and 64-bit processes.
                    if (item == null || new IntPtr(Convert.ToInt64(item.HWND)) != hwnd)
                        continue;
                    item.Navigate(target);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Empty paths are ignored; otherwise the hosting Explorer navigates, or the path is
        /// shell-executed as a new process.
        /// </summary>
        private void OpenPath(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;
            if (!NavigateOwningExplorer(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Falls back to starting explorer.exe with shellPath as its argument when the hosting
        /// window cannot be navigated.
        /// </summary>
        private void OpenExplorer(string shellPath)
        {
            if (!NavigateOwningExplorer(shellPath))
                Process.Start(new ProcessStartInfo("explorer.exe", shellPath) { UseShellExecute = true });
        }

        /// <summary>
        /// Runs once the handle exists: reparents into embeddedParent, swaps WS_POPUP for WS_CHILD
        /// so the form behaves as a child window, then pins it to the parent's client origin.
        /// </summary>
        private void OnAttachToEmbeddedParent(object sender, EventArgs e)
        {
            SetParent(Handle, embeddedParent);
            var style = GetWindowLong(Handle, -16); // GWL_STYLE
            // unchecked is required because 0x80000000 does not fit in a signed int constant.
            SetWindowLong(Handle, -16, (style | 0x40000000 /*WS_CHILD*/) & ~unchecked((int)0x80000000 /*WS_POPUP*/));
            Location = Point.Empty;
        }

        /// <summary>
        /// Clears hover state and cursor, then repaints so no action stays highlighted.
        /// </summary>
        private void OnPaneMouseLeave(object sender, EventArgs e)
        {
            CancelToolTip();
            hotAction = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        private void OnPaneKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Hide();
        }

        private void OnStartSearchFocusWatcher(object sender, EventArgs e) { StartSearchFocusWatcher(); }

        /// <summary>
        /// All three layout-related events only queue a refresh, so repeated events can share one
        /// pass.
        /// </summary>
        private void OnScrollableLayoutChanged(object sender, EventArgs e) { QueueScrollableLayoutRefresh(); }

        private void OnScrollableLayout(object sender, LayoutEventArgs e) { QueueScrollableLayoutRefresh(); }

        private void OnScrollableSizeChanged(object sender, EventArgs e) { QueueScrollableLayoutRefresh(); }

        /// <summary>
        /// Carries one search-focus observation to apply on the form; Apply does nothing once the
        /// form is disposed or disposing.
        /// </summary>
        private sealed class SearchFocusUpdate
        {
            public AutomationElement element;
            public bool ownSearchBox;
            public TaskPaneForm owner;
            public void Apply()
            {
                if (owner.IsDisposed || owner.Disposing)
                    return;

                if (ownSearchBox)
                {
                    owner.activeSearchBox = element;
                    owner.searchBoxFocused = true;
                    owner.EnterSearchSafeMode();
                }
                else
                {
                    // Losing focus clears only the flag; activeSearchBox keeps its last element.
                    owner.searchBoxFocused = false;
                }
            }
        }
        /// <summary>
        /// Child-window enumeration callback that always returns true so every child is inspected,
        /// keeping the visible "Edit" window of plausible size whose top edge is nearest
        /// pendingRenameLabelY.
        /// </summary>
        private sealed class RenameEditSearch
        {
            public IntPtr bestEdit;
            public TaskPaneNativeRect bestRect;
            public int bestDistance;
            public TaskPaneForm owner;
            public bool InspectChildWindow(IntPtr child, IntPtr data)
            {
                if (!IsWindowVisible(child) || !String.Equals(WindowClassName(child), "Edit", StringComparison.Ordinal))
                    return true;
                TaskPaneNativeRect rect;
                if (!GetWindowRect(child, out rect))
                    return true;
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                if (width < 20 || width > 500 || height < 12 || height > 80)
                    return true;
                // With the label at y=400, an edit whose top is at 410 gives distance 10, accepted
                // if under 60 and below the current bestDistance.
                int distance = Math.Abs(rect.Top - owner.pendingRenameLabelY);
                if (distance < 60 && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestEdit = child;
                    bestRect = rect;
                }
                return true;
            }
        }
        private sealed partial class RenameState
        {
            /// <summary>
            /// Holds a rename in progress: the pending name, how many attempts were made, its
            /// timer, and the owning form.
            /// </summary>
            public string pendingName;
            public int attempts;
            public Timer renameTimer;
            public TaskPaneForm owner;
        }
    }
}
