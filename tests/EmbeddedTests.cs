using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XPExplorerTaskPane.Tests
{
    public class EmbeddedTests
    {
        private const string RecycleBin = "::{645FF040-5081-101B-9F08-00AA002F954E}";

        [Fact]
        public void FollowsTheFolderAndSelectionOfItsExplorerWindow()
        {
            string folder = Pane.Temp("follow");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // The second argument is written as the window's selection field, so "a.txt|sub"
            // selects two entries of the folder.
            using (Pane pane = new Pane(folder, "a.txt|sub"))
            {
                pane.Refresh();
                Assert.Equal("Rename this file", ((string[])pane.Call("CurrentTaskLabels"))[0]);
                Assert.Equal(new[] { "a.txt", "TXT File" }, pane.Get<string[]>("detailsLines").Take(2));
                Assert.Equal(200, pane.HitTest(pane.Row(0, 40)));

                pane.Explorer(folder, "sub");
                pane.Refresh();
                Assert.Equal(7, ((string[])pane.Call("CurrentTaskLabels")).Length);

                pane.Explorer(folder);
                pane.Refresh();
                Assert.Equal("", pane.Get<string>("selectedPath"));
                Assert.Equal(Path.GetFileName(folder), pane.Get<string[]>("detailsLines")[0]);
                Assert.Equal(0, pane.HitTest(pane.Row(0, 40)));

                pane.Explorer("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}");
                pane.Refresh();
                Assert.Equal("System Tasks", pane.Call("SectionTitle", 0));
                Assert.Equal(300, pane.HitTest(pane.Row(0, 40)));

                string pictures = Path.Combine(Pane.Home, "Pictures", "Holiday");
                Directory.CreateDirectory(pictures);
                pane.Explorer(pictures);
                pane.Refresh();
                Assert.Equal(new[] { 3, 0, 1, 2 }, pane.Get<int[]>("DisplaySectionOrder"));

                foreach (string item in new[] { RecycleBin, "::{208D2C60-3AEA-1069-A2D7-08002B30309D}" })
                {
                    pane.Explorer(Pane.Home, item);
                    pane.Refresh();
                    Assert.Equal(new[] { "Rename this item", "Delete this item" }, pane.Call("CurrentTaskLabels"));
                }
                Assert.Equal("shell:My Network Places", pane.Get<string>("selectedPath"));
            }
        }

        [Fact]
        public void FolderTasksActOnTheOpenFolder()
        {
            string folder = Pane.Temp("tasks");
            using (Pane pane = new Pane(folder))
            {
                pane.Refresh();
                // The first row with nothing selected makes a new folder. The pane's SelectItem
                // call writes its name into field 2, the selection, which WaitFor polls.
                pane.Click(pane.Row(0, 40));
                Assert.True(Pane.WaitFor(() => pane.ExplorerFields[2] == "New folder"));
                // The selection is reset so the wait below only succeeds once the second folder,
                // whose name is now taken, has been selected.
                pane.Explorer(folder);
                pane.Refresh();
                string output = Pane.Captured(() =>
                {
                    pane.Click(pane.Row(0, 40));
                    Pane.WaitFor(() => pane.ExplorerFields[2] == "New folder (2)");
                    // Past the retry timer's five ticks: the rename, once begun, is not begun again.
                    Pane.Wait(700);
                });
                Assert.Single(output.Split('\n'), line => line.Contains("renaming began for " + Path.Combine(folder, "New folder (2)")));
                Assert.Equal(new[] { "New folder", "New folder (2)" }, Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(name => name));

                // Without a saved website the pane says so and opens its settings.
                Pane.Setting("MyWebsite", "");
                pane.Explorer(folder);
                pane.Refresh();
                pane.Click(pane.Row(0, 70));
                Assert.Equal(new[] { "XP Task Pane", "XP Task Pane Settings" }, pane.Dialogs);

                // A virtual location has no folder to make one in.
                pane.Explorer("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}");
                // Called directly, because the location is the My Computer CLSID and has no folder
                // path. The directory count staying at 2 shows nothing was created.
                pane.Call("CreateNewFolderInCurrentExplorer");
                Assert.Equal(2, Directory.GetDirectories(folder).Length);
            }
        }

        [Fact]
        public void ItemTasksRenameCopyMoveAndDeleteTheSelection()
        {
            string folder = Pane.Temp("items");
            string destination = Pane.Temp("destination");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            using (Pane pane = new Pane(folder, "a.txt"))
            {
                pane.Refresh();
                Assert.Contains("renaming began for " + Path.Combine(folder, "a.txt"), Pane.Captured(() => pane.Call("RunSelectedItemTask", 0)));

                // The folder dialog is answered with the other folder: the file is copied there.
                pane.Answer(dialog => ChooseFolder(dialog, Path.GetFileName(destination)));
                // Task 2 copies, and ChooseFolder picks the destination by its folder name in the
                // dialog's tree.
                pane.Call("RunSelectedItemTask", 2);
                Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
                // Again: the name is taken there, which the pane reports.
                pane.Call("RunSelectedItemTask", 1);
                // The answer set above still holds for this move, so it targets the same
                // destination. That destination now has an a.txt, and the pane's "Move Items"
                // notice is the last dialog.
                Assert.Equal("Move Items", pane.Dialogs.Last());
                Assert.True(File.Exists(Path.Combine(folder, "a.txt")));

                // No keeps the file; Yes sends it to the trash.
                pane.Answer(dialog => DialogResult.No);
                // Task 5 deletes, after a confirmation that is answered No here and Yes below.
                pane.Call("RunSelectedItemTask", 5);
                Assert.Equal("Confirm File Delete", pane.Dialogs.Last());
                Assert.True(File.Exists(Path.Combine(folder, "a.txt")));
                pane.Answer(dialog => DialogResult.Yes);
                pane.Call("RunSelectedItemTask", 5);
                Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
                // ShellItem.InvokeVerb moves a deleted item to .local/share/Trash/files under the
                // user profile, which the test expects under Pane.Home.
                Assert.True(File.Exists(Path.Combine(Pane.Home, ".local/share/Trash/files/a.txt")));
            }
        }

        [Fact]
        public void ItemTasksLeaveAloneWhatTheyCannotActOn()
        {
            string folder = Pane.Temp("guards");
            File.WriteAllText(Path.Combine(folder, "gone.txt"), "g");
            using (Pane pane = new Pane(folder, "gone.txt"))
            {
                pane.Refresh();
                // The source is removed while the folder dialog is open.
                pane.Answer(dialog =>
                {
                    // Only the folder dialog deletes the file. Every dialog, including the later
                    // notice, is answered OK.
                    if (dialog.Text == "Browse For Folder") File.Delete(Path.Combine(folder, "gone.txt"));
                    return DialogResult.OK;
                });
                pane.Call("RunSelectedItemTask", 1);
                // With the source gone, the move ends in the "Move Items" notice instead of moving
                // anything.
                Assert.Equal(new[] { "Browse For Folder", "Move Items" }, pane.Dialogs);

                // Nothing selected, a drive root, or the Recycle Bin: no dialog, nothing moved.
                pane.Explorer(folder);
                pane.Refresh();
                pane.Call("RunSelectedItemTask", 1);
                // "/" is rooted, so ShellItem.In keeps it as is, and the selection is a drive root
                // for the pane under Mono.
                pane.Explorer("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "/");
                pane.Refresh();
                pane.Call("RunSelectedItemTask", 6);
                // Still the two dialogs from the first move: neither guarded call opened one.
                Assert.Equal(2, pane.Dialogs.Count);
                pane.Explorer(Pane.Home, RecycleBin);
                pane.Refresh();
                string output = Pane.Captured(() => pane.Call("RunSelectedItemTask", 1));
                Assert.Contains("verb delete on " + RecycleBin, output);

                output = Pane.Captured(() => pane.Form.ContextMenuStrip.Items[1].PerformClick());
                Assert.Contains("ShowBrowserBar {6B44C1E7-2E87-4F93-A0F2-7D8E91A8D521} False", output);
            }
        }

        // Picks the folder by name in the folder dialog's tree, then presses OK.
        private static DialogResult ChooseFolder(Form dialog, string name)
        {
            // Any other dialog, such as a later notice, is simply answered OK.
            if (dialog.Text != "Browse For Folder") return DialogResult.OK;
            // The tree and the button are searched among nested controls too, through Controls.
            TreeView tree = Controls(dialog).OfType<TreeView>().First();
            tree.SelectedNode = Nodes(tree.Nodes).First(node => node.Text == name);
            Controls(dialog).OfType<Button>().First(button => button.Text == "OK").PerformClick();
            // Returns whatever result pressing OK left on the dialog.
            return dialog.DialogResult;
        }

        /// <summary>
        /// Depth first, each control before its children, over the whole control tree under parent.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
        }

        /// <summary>
        /// Depth first over all tree levels, so a folder nested under others is still found by its
        /// text.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().SelectMany(node => new[] { node }.Concat(Nodes(node.Nodes)));
        }
    }
}
