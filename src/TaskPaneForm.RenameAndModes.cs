/*
 * Starts an in-place rename of the first selected item in the owning Explorer window, then keeps
 * moving Explorer's edit box so its left edge lines up with where that item's name label was.
 * BeginExplorerRename records the label's screen position through UI Automation before it asks the
 * shell view to enter edit mode. AlignExplorerRenameEditor is the timer handler, and it reads that
 * stored position and window handle on each tick. The remaining static helpers sort a folder into
 * a task mode and an "other places" mode from its path or display name. They also test whether a
 * path is an exact special folder, a drive root, or inside the pictures or music folders.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Every failure in the late-bound COM calls is swallowed, so a missing window, an empty
        /// selection or a shell error leaves nothing changed. If no label position was captured,
        /// the first timer tick sees the int.MinValue sentinel and stops the timer straight away.
        /// </summary>
        private void BeginExplorerRename()
        {
            try
            {
                dynamic explorer = FindOwningExplorerWindow();
                if (explorer == null)
                {
                    return;
                }

                dynamic document = explorer.Document;
                dynamic items = document.SelectedItems();
                if (items == null || items.Count == 0)
                {
                    return;
                }

                dynamic item = items.Item(0);

                // The HWND comes back as a late-bound number, so it goes through Int64 to build a
                // full pointer-sized handle.
                IntPtr hwnd = new IntPtr(Convert.ToInt64(explorer.HWND));
                CaptureRenameLabelPosition(hwnd);
                SetForegroundWindow(hwnd);

                // SVSI_EDIT | SVSI_DESELECTOTHERS | SVSI_ENSUREVISIBLE | SVSI_FOCUSED
                document.SelectItem(item, 31);
                // The attempt counter is reset here so each rename gets its own budget of 18
                // alignment ticks.
                renameExplorer = hwnd;
                renameAlignmentAttempts = 0;
                renameAlignmentTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both coordinates are set to int.MinValue first, so any early return or exception leaves
        /// the "no position" state that stops the alignment timer. The search takes the first
        /// selected descendant, then the first descendant inside it whose Name property equals
        /// "Name". BoundingRectangle is in screen coordinates and is rounded to whole pixels.
        /// </summary>
        private void CaptureRenameLabelPosition(IntPtr explorer)
        {
            pendingRenameLabelX = int.MinValue;
            pendingRenameLabelY = int.MinValue;

            try
            {
                AutomationElement root = AutomationElement.FromHandle(explorer);

                AutomationElement selected = root.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    SelectionItemPattern.IsSelectedProperty, true));
                if (selected == null)
                {
                    return;
                }

                AutomationElement label = selected.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.NameProperty, "Name"));
                if (label == null)
                {
                    return;
                }

                System.Windows.Rect rect = label.Current.BoundingRectangle;
                if (rect.IsEmpty)
                {
                    return;
                }

                pendingRenameLabelX = (int)Math.Round(rect.X);
                pendingRenameLabelY = (int)Math.Round(rect.Y);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The buffer holds 96 characters, so a longer class name comes back truncated, and only an
        /// exact "Edit" match matters to the caller.
        /// </summary>
        private static string WindowClassName(IntPtr hwnd)
        {
            StringBuilder value = new StringBuilder(96);
            GetClassName(hwnd, value, value.Capacity);
            return value.ToString();
        }

        /// <summary>
        /// The timer is not stopped after a successful move, so the edit box is repositioned on
        /// every tick until the counter passes 18. When the 19th tick raises the counter to 19, the
        /// handler stops the timer instead of moving anything.
        /// </summary>
        private void AlignExplorerRenameEditor(object sender, EventArgs e)
        {
            renameAlignmentAttempts++;
            if (renameAlignmentAttempts > 18 || renameExplorer == IntPtr.Zero || pendingRenameLabelX == int.MinValue)
            {
                renameAlignmentTimer.Stop();
                return;
            }

            IntPtr bestEdit = IntPtr.Zero;
            TaskPaneNativeRect bestRect = new TaskPaneNativeRect();
            int bestDistance = int.MaxValue;

            // Every child window of the Explorer handle is checked, and the closest "Edit" window
            // is kept by Manhattan distance from its top-left corner to the captured label corner.
            // With the label at (200,300), an edit at (195,302) scores 7 and beats one at
            // (400,300), which scores 200. Returning true keeps the enumeration going.
            EnumChildWindows(renameExplorer, delegate(IntPtr child, IntPtr data)
            {
                if (!string.Equals(WindowClassName(child), "Edit", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                TaskPaneNativeRect rect;
                if (!GetWindowRect(child, out rect))
                {
                    return true;
                }

                int distance = Math.Abs(rect.Left - pendingRenameLabelX) + Math.Abs(rect.Top - pendingRenameLabelY);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestEdit = child;
                    bestRect = rect;
                }

                return true;
            }, IntPtr.Zero);

            if (bestEdit == IntPtr.Zero)
            {
                return;
            }

            IntPtr parent = GetParent(bestEdit);
            if (parent == IntPtr.Zero)
            {
                return;
            }

            // The edit keeps its current top and takes only the label's X. The screen point is
            // turned into the parent's client coordinates because SetWindowPos positions a child
            // window in those coordinates.
            TaskPaneNativePoint point = new TaskPaneNativePoint
            {
                X = pendingRenameLabelX,
                Y = bestRect.Top
            };

            if (!ScreenToClient(parent, ref point))
            {
                return;
            }

            // -16 is GWL_STYLE, and this clears only the lowest style bit on the chosen edit
            // window before it is moved.
            int style = GetWindowLong(bestEdit, -16);
            SetWindowLong(bestEdit, -16, style & ~1);
            // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE
            SetWindowPos(bestEdit, IntPtr.Zero, point.X, point.Y, 0, 0, 21u);
        }

        /// <summary>
        /// The GUID text may appear anywhere in the path, as in a "::{...}" shell path. Otherwise
        /// the display name must match one of the two names exactly, ignoring case. A null name
        /// never matches, so the result is Folder.
        /// </summary>
        private static ExplorerTaskMode DetectTaskMode(string folderPath, string folderName)
        {
            if ((!string.IsNullOrEmpty(folderPath) &&
                folderPath.IndexOf("20D04FE0-3AEA-1069-A2D8-08002B30309D", StringComparison.OrdinalIgnoreCase) >= 0) ||
                string.Equals(folderName, "My Computer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(folderName, "This PC", StringComparison.OrdinalIgnoreCase))
            {
                return ExplorerTaskMode.MyComputer;
            }

            return ExplorerTaskMode.Folder;
        }

        /// <summary>
        /// Shell namespace paths that start with "::" cannot be real file-system paths and are
        /// rejected. Both sides go through GetFullPath and lose trailing separators, so
        /// "C:\Users\a\Music\" equals "C:\Users\a\Music". Any exception from an invalid path yields
        /// false.
        /// </summary>
        private static bool IsExactFolderPath(string folderPath, Environment.SpecialFolder specialFolder)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || folderPath.StartsWith("::", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                string expected = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrWhiteSpace(expected))
                {
                    return false;
                }

                string normalizedPath = Path.GetFullPath(folderPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string normalizedExpected = Path.GetFullPath(expected).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);

                return string.Equals(normalizedPath, normalizedExpected, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For "C:\", the normalized path is "C:" and its trimmed root is also "C:", so the result
        /// is true. For "C:\Data", the root "C:" differs and the result is false. A bare UNC share
        /// such as \\server\share is its own root, so it also returns true.
        /// </summary>
        private static bool IsDriveRootPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || folderPath.StartsWith("::", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                string normalized = Path.GetFullPath(folderPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string root = Path.GetPathRoot(normalized).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);

                return string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The checks run in priority order, and the first match wins. Desktop matches by exact
        /// path, or by display name only when the path is empty or a "::" shell path. The special
        /// folders need exact matches, so a subfolder of Music falls through to DriveRoot or
        /// Default.
        /// </summary>
        private static OtherPlacesMode DetectOtherPlacesMode(string folderPath, string folderName, ExplorerTaskMode detectedTaskMode)
        {
            if (detectedTaskMode == ExplorerTaskMode.MyComputer)
            {
                return OtherPlacesMode.MyComputer;
            }

            if (IsExactFolderPath(folderPath, Environment.SpecialFolder.DesktopDirectory) ||
                ((string.IsNullOrEmpty(folderPath) || folderPath.StartsWith("::", StringComparison.Ordinal)) &&
                 string.Equals(folderName, "Desktop", StringComparison.OrdinalIgnoreCase)))
            {
                return OtherPlacesMode.Desktop;
            }

            if (IsExactFolderPath(folderPath, Environment.SpecialFolder.Personal))
            {
                return OtherPlacesMode.MyDocuments;
            }

            if (IsExactFolderPath(folderPath, Environment.SpecialFolder.MyMusic))
            {
                return OtherPlacesMode.Music;
            }

            if (IsExactFolderPath(folderPath, Environment.SpecialFolder.MyPictures))
            {
                return OtherPlacesMode.Pictures;
            }

            if (IsDriveRootPath(folderPath))
            {
                return OtherPlacesMode.DriveRoot;
            }

            return OtherPlacesMode.Default;
        }

        /// <summary>
        /// Both the user and the common pictures folders count, and an empty candidate is skipped.
        /// Subfolders match because the prefix ends in a separator, so "C:\Pics\2024" matches
        /// "C:\Pics" but "C:\Pics2" does not. An exception falls out of the catch to the final
        /// false.
        /// </summary>
        private static bool IsPicturesPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || folderPath.StartsWith("::", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                string normalized = Path.GetFullPath(folderPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string[] candidates = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures)
                };

                foreach (string candidate in candidates)
                {
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        continue;
                    }

                    string normalizedCandidate = Path.GetFullPath(candidate).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    if (string.Equals(normalized, normalizedCandidate, StringComparison.OrdinalIgnoreCase) ||
                        normalized.StartsWith(normalizedCandidate + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// This works like IsPicturesPath but uses the user and common music folders.
        /// "D:\Music\Albums" matches "D:\Music", while "D:\MusicOld" does not.
        /// </summary>
        private static bool IsMusicPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || folderPath.StartsWith("::", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                string normalized = Path.GetFullPath(folderPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string[] candidates = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic)
                };

                foreach (string candidate in candidates)
                {
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        continue;
                    }

                    string normalizedCandidate = Path.GetFullPath(candidate).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    if (string.Equals(normalized, normalizedCandidate, StringComparison.OrdinalIgnoreCase) ||
                        normalized.StartsWith(normalizedCandidate + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
