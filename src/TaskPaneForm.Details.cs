using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        // The first line is the item's name, drawn bold; the rest are its properties.
        private string[] detailsLines = new string[0];
        private static readonly Font DetailsNameFont = new Font("Tahoma", 8.25f, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>
        /// True for a path that contains this GUID text, or for the display name "Recycle Bin";
        /// both tests ignore case.
        /// </summary>
        private static bool IsRecycleBinShellItem(string path, string name)
        {
            return (path ?? string.Empty).IndexOf("645FF040-5081-101B-9F08-00AA002F954E", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(name, "Recycle Bin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file-system item: the selected one, or with nothing selected the open folder, whose
        /// path is then not kept as the selection, so the folder tasks show.
        /// </summary>
        private void ApplyExplorerItem(string path, bool itemSelected)
        {
            // path must not be null. Trailing separators are removed so that Path.GetFileName of
            // "C:\Work\Docs\" gives "Docs" and not an empty string.
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A Unix root trims to nothing.
            bool isRoot = IsDriveRootPath(path) || trimmed.Length == 0;
            // A root has no file name, so its full path, such as "C:\", becomes the name.
            string name = isRoot ? path : Path.GetFileName(trimmed);
            bool isFolder = Directory.Exists(path);
            string[] lines;
            try
            {
                if (isRoot)
                {
                    // Every root is labelled "Local Disk". A drive that is not ready throws
                    // IOException here, and then only the name line is shown.
                    DriveInfo drive = new DriveInfo(path);
                    lines = new[] { name, "Local Disk", "Free Space: " + FormatSize(drive.AvailableFreeSpace), "Total Size: " + FormatSize(drive.TotalSize) };
                }
                else if (isFolder)
                {
                    lines = new[] { name, "File Folder", "Date Modified: " + FormatDate(Directory.GetLastWriteTime(path)) };
                }
                else if (File.Exists(path))
                {
                    FileInfo file = new FileInfo(path);
                    // "report.txt" gives "TXT File". A name with no extension gives just "File".
                    string extension = file.Extension.TrimStart('.').ToUpperInvariant();
                    lines = new[] { name, extension.Length > 0 ? extension + " File" : "File", "Date Modified: " + FormatDate(file.LastWriteTime), "Size: " + FormatSize(file.Length) };
                }
                else lines = new[] { name };
            }
            catch (IOException)
            {
                lines = new[] { name };
            }
            ApplySelection(itemSelected ? path : string.Empty, name, isFolder, SelectedTaskProfile.FileSystemItem, lines);
        }

        /// <summary>
        /// A shell item with no file-system path, such as the Recycle Bin; once selected it offers
        /// only the restricted tasks, and its "shell:" path keeps it from the file steps.
        /// </summary>
        private void ApplyVirtualExplorerItem(string name, string label, bool itemSelected)
        {
            ApplySelection(itemSelected ? "shell:" + name : string.Empty, name, false,
                itemSelected ? SelectedTaskProfile.RestrictedShellObject : SelectedTaskProfile.FileSystemItem,
                string.IsNullOrEmpty(label) ? new[] { name } : new[] { name, label });
        }

        private void ApplySelection(string path, string name, bool isFolder, SelectedTaskProfile profile, string[] lines)
        {
            // The lines are compared as joined text. A repeat of the same item starts no
            // animation. Before the handle exists, the fields are still stored but nothing
            // animates.
            bool changed = path != selectedPath || isFolder != selectedIsFolder || profile != selectedTaskProfile
                || string.Join("\n", lines) != string.Join("\n", detailsLines);
            selectedPath = path;
            selectedName = name;
            selectedIsFolder = isFolder;
            selectedTaskProfile = profile;
            detailsLines = lines;
            if (changed && IsHandleCreated) StartLayoutAnimation(false);
        }

        private int DetailsTextHeight()
        {
            int height = 0;
            for (int i = 0; i < detailsLines.Length; i++)
                height += DetailsLineSize(i).Height + (i == 0 ? 6 : 2);
            return height;
        }

        private Size DetailsLineSize(int line)
        {
            return TextRenderer.MeasureText(detailsLines[line], line == 0 ? DetailsNameFont : LinkMeasureFont,
                new Size(GroupWidth - 24, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        private static string FormatDate(DateTime value)
        {
            // The invariant culture keeps English day and month names and the 12-hour clock,
            // whatever the user's regional settings.
            return value.ToString("dddd, MMMM dd, yyyy, h:mm tt", CultureInfo.InvariantCulture);
        }

        private static string FormatSize(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Each step divides by 1024 and stops at TB. So 1536 gives "1.5 KB", 1023 stays "1023
            // bytes", and 1024 TB or more stays in TB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // "0.##" drops trailing zeros, so exactly 2 MB shows as "2 MB".
            return unit == 0 ? bytes.ToString(CultureInfo.InvariantCulture) + " bytes" : size.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
