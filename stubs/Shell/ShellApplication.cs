// Stand-in for Explorer's Shell.Application automation object, for running the pane under Mono.
// Its windows come from the text file named by SHELL_STANDIN, one window a line, fields split by
// tabs: HWND, folder (a path, or "::{CLSID}" for a virtual folder), the selected names split by
// '|', the search box text, and 1 when the search box has focus. The file is read on every
// Windows() call; selection and navigation are written back to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ShellStandIn
{
    [ProgId("Shell.Application")]
    public class ShellApplication
    {
        public ShellWindows Windows()
        {
            return new ShellWindows(StandInFile.Read().Select(record => new ShellWindow(record.Hwnd)).ToList());
        }
    }

    public class ShellWindows
    {
        private readonly List<ShellWindow> windows;
        internal ShellWindows(List<ShellWindow> windows) { this.windows = windows; }
        public int Count { get { return windows.Count; } }
        public ShellWindow Item(int index) { return index >= 0 && index < windows.Count ? windows[index] : null; }
    }

    public class ShellWindow
    {
        private readonly int hwnd;
        internal ShellWindow(int hwnd) { this.hwnd = hwnd; }
        public int HWND { get { return hwnd; } }
        public string FullName { get { return @"C:\Windows\explorer.exe"; } }
        public ShellDocument Document { get { return new ShellDocument(hwnd); } }

        public void Navigate(string target)
        {
            string folder = StandInFile.Resolve(target);
            Console.WriteLine("Shell stand-in: window " + hwnd + " navigates to " + folder);
            StandInFile.Update(hwnd, record => { record.Folder = folder; record.Selected = new List<string>(); });
        }

        /// <summary>
        /// Refresh does nothing in this stub, unlike Explorer, where it reloads the window's view.
        /// </summary>
        public void Refresh() { }

        /// <summary>
        /// ShowBrowserBar only prints the class id and show flag here, and ignores the size. In
        /// Explorer it shows or hides that browser bar in the window.
        /// </summary>
        public void ShowBrowserBar(object clsid, object show, object size)
        {
            Console.WriteLine("Shell stand-in: window " + hwnd + " ShowBrowserBar " + clsid + " " + show);
        }
    }

    public class ShellDocument
    {
        private readonly int hwnd;
        internal ShellDocument(int hwnd) { this.hwnd = hwnd; }
        private WindowRecord Record { get { return StandInFile.Read().First(record => record.Hwnd == hwnd); } }
        public ShellFolder Folder { get { return new ShellFolder(Record.Folder); } }

        public ShellItems SelectedItems()
        {
            WindowRecord record = Record;
            return new ShellItems(record.Selected.Select(name => ShellItem.In(record.Folder, name)).ToList());
        }

        /// <summary>
        /// Whatever the flags, this stub replaces the whole selection with this one item. In
        /// Explorer the flags decide, and other items stay selected unless the deselect-others flag
        /// is given.
        /// </summary>
        public void SelectItem(ShellItem item, int flags)
        {
            StandInFile.Update(hwnd, record => record.Selected = new List<string> { item.Path.StartsWith("::", StringComparison.Ordinal) ? item.Path : item.Name });
            // SVSI_EDIT is both low bits.
            if ((flags & 3) == 3) Console.WriteLine("Shell stand-in: renaming began for " + item.Path);
        }

        public void InvokeVerb(string verb)
        {
            foreach (ShellItem item in SelectedItems().All) item.InvokeVerb(verb);
        }
    }

    public class ShellFolder
    {
        private readonly string path;
        internal ShellFolder(string path) { this.path = path; }
        public ShellItem Self { get { return ShellItem.In(path, path); } }

        public ShellItems Items()
        {
            if (!Directory.Exists(path)) return new ShellItems(new List<ShellItem>());
            return new ShellItems(Directory.GetFileSystemEntries(path).OrderBy(entry => entry, StringComparer.OrdinalIgnoreCase)
                .Select(entry => ShellItem.In(path, entry)).ToList());
        }

        public ShellItem ParseName(string name)
        {
            string full = System.IO.Path.Combine(path, name);
            return File.Exists(full) || Directory.Exists(full) ? ShellItem.In(path, full) : null;
        }
    }

    public class ShellItems
    {
        internal readonly List<ShellItem> All;
        internal ShellItems(List<ShellItem> items) { All = items; }
        public int Count { get { return All.Count; } }
        public ShellItem Item(int index) { return index >= 0 && index < All.Count ? All[index] : null; }
    }

    public class ShellItem
    {
        private readonly string path;
        private ShellItem(string path) { this.path = path; }

        // A name is a "::{CLSID}" virtual item, a rooted path, or a name in the folder.
        internal static ShellItem In(string folder, string name)
        {
            return new ShellItem(name.StartsWith("::", StringComparison.Ordinal) || System.IO.Path.IsPathRooted(name) ? name : System.IO.Path.Combine(folder, name));
        }

        public string Path { get { return path; } }

        public string Name
        {
            get
            {
                if (path.StartsWith("::", StringComparison.Ordinal)) return StandInFile.VirtualName(path);
                string name = System.IO.Path.GetFileName(path.TrimEnd('/'));
                return name.Length > 0 ? name : path;
            }
        }

        public string Type
        {
            get
            {
                if (path.StartsWith("::", StringComparison.Ordinal)) return "System Folder";
                if (Directory.Exists(path)) return "File Folder";
                string extension = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
                return extension.Length > 0 ? extension + " File" : "File";
            }
        }

        /// <summary>
        /// Only the delete verb has an effect in this stub, and it moves a real file or folder into
        /// the user's trash folder. Any other verb is only printed, where Explorer would carry it
        /// out.
        /// </summary>
        public void InvokeVerb(string verb)
        {
            Console.WriteLine("Shell stand-in: verb " + verb + " on " + path);
            if (verb != "delete" || path.StartsWith("::", StringComparison.Ordinal)) return;
            string trash = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/Trash/files");
            Directory.CreateDirectory(trash);
            string target = System.IO.Path.Combine(trash, Name);
            if (Directory.Exists(path)) Directory.Move(path, target); else File.Move(path, target);
        }
    }

    public class WindowRecord
    {
        public int Hwnd;
        public string Folder = string.Empty;
        public List<string> Selected = new List<string>();
        public string SearchText = string.Empty;
        public bool SearchFocused;
    }

    public static class StandInFile
    {
        private static readonly Dictionary<string, string> VirtualFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "My Computer" },
            { "::{208D2C60-3AEA-1069-A2D7-08002B30309D}", "My Network Places" },
            { "::{21EC2020-3AEA-1069-A2DD-08002B30309D}", "Control Panel" },
            { "::{645FF040-5081-101B-9F08-00AA002F954E}", "Recycle Bin" },
            { "::{BB06C0E4-D293-4f75-8A90-CB05B6477EEE}", "System" },
            { "::{7b81be6a-ce2b-4676-a29e-eb907a5126c5}", "Programs and Features" },
        };

        private static string FilePath { get { return Environment.GetEnvironmentVariable("SHELL_STANDIN"); } }

        public static List<WindowRecord> Read()
        {
            List<WindowRecord> records = new List<WindowRecord>();
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath)) return records;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = line.Split('\t');
                string Field(int index) { return index < fields.Length ? fields[index] : string.Empty; }
                records.Add(new WindowRecord
                {
                    Hwnd = int.Parse(Field(0)),
                    Folder = Field(1),
                    Selected = Field(2).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    SearchText = Field(3),
                    SearchFocused = Field(4) == "1",
                });
            }
            return records;
        }

        internal static void Update(int hwnd, Action<WindowRecord> change)
        {
            List<WindowRecord> records = Read();
            foreach (WindowRecord record in records.Where(record => record.Hwnd == hwnd)) change(record);
            File.WriteAllLines(FilePath, records.Select(record => string.Join("\t", record.Hwnd.ToString(), record.Folder,
                string.Join("|", record.Selected), record.SearchText, record.SearchFocused ? "1" : "0")));
        }

        internal static string VirtualName(string path)
        {
            string name;
            return VirtualFolders.TryGetValue(path, out name) ? name : path;
        }

        // shell: names of real folders resolve to their paths (kept as they are where Mono has no
        // such folder), the others to "::{CLSID}".
        internal static string Resolve(string target)
        {
            switch (target.ToLowerInvariant())
            {
                case "shell:desktop": return Special(Environment.SpecialFolder.DesktopDirectory, target);
                case "shell:personal": return Special(Environment.SpecialFolder.Personal, target);
                case "shell:common documents": return Special(Environment.SpecialFolder.CommonDocuments, target);
                case "shell:commonmusic": return Special(Environment.SpecialFolder.CommonMusic, target);
                case "shell:commonpictures": return Special(Environment.SpecialFolder.CommonPictures, target);
                case "shell:mycomputerfolder": return "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
                case "shell:networkplacesfolder": return "::{208D2C60-3AEA-1069-A2D7-08002B30309D}";
                case "shell:controlpanelfolder": return "::{21EC2020-3AEA-1069-A2DD-08002B30309D}";
                case "shell:recyclebinfolder": return "::{645FF040-5081-101B-9F08-00AA002F954E}";
            }
            return target.StartsWith("shell:::", StringComparison.OrdinalIgnoreCase) ? target.Substring(6) : target;
        }

        private static string Special(Environment.SpecialFolder folder, string target)
        {
            string path = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(path) ? target : path;
        }
    }
}
