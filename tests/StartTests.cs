/*
 * Checks the pane's start state and its pure decisions: the section order and layout of the
 * floating pane, the codes HitTest gives for headers and rows, how a path and display name map to
 * a task mode and an Other Places mode, and how settings are read back from the registry or, when
 * a value is missing there, from the routes.dat backup under HOME.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace XPExplorerTaskPane.Tests
{
    public class StartTests
    {
        [Fact]
        public void FloatingPaneLaysOutItsSectionsInDisplayOrder()
        {
            // Created so the floating pane has a Pictures folder to show.
            Directory.CreateDirectory(Path.Combine(Pane.Home, "Pictures"));
            using (Pane pane = new Pane())
            {
                // The floating prototype shows My Pictures: Picture Tasks first, collapsed.
                Assert.Equal(new[] { 3, 0, 1, 2 }, pane.Get<int[]>("DisplaySectionOrder"));
                // Each top must be greater than the bottom of the section before it, so sections
                // follow the display order without overlap; starting at 0 requires the first top
                // to lie below the very top.
                int bottom = 0;
                foreach (int section in pane.Get<int[]>("DisplaySectionOrder"))
                {
                    int top = (int)pane.Call("SectionTop", section);
                    Assert.True(top > bottom, "section " + section + " starts below the one before");
                    bottom = top + (int)pane.Call("HeightFor", section);
                }
                // Section 3 starts collapsed, so its height is only the 25-pixel header.
                Assert.Equal(25, (int)pane.Call("HeightFor", 3));
                Assert.Equal("Pictures", pane.Get<string[]>("detailsLines")[0]);
            }
        }

        [Fact]
        public void HitTestGivesHeaderAndRowCodes()
        {
            Directory.CreateDirectory(Path.Combine(Pane.Home, "Pictures"));
            using (Pane pane = new Pane())
            {
                // A header code is 100 plus the section number, so a point 10 pixels into section
                // 3 gives 103.
                foreach (int section in new[] { 3, 0, 1, 2 }) Assert.Equal(100 + section, pane.HitTest(pane.Row(section, 10)));
                // Rows of section 0 give their own index, so 40, 70 and 100 pixels in give 0, 1
                // and 2.
                Assert.Equal(0, pane.HitTest(pane.Row(0, 40)));
                Assert.Equal(1, pane.HitTest(pane.Row(0, 70)));
                Assert.Equal(2, pane.HitTest(pane.Row(0, 100)));
                Assert.Equal(600, pane.HitTest(pane.Row(1, 40)));
                // Links of section 1 count up from 600, and 37 + 3 * 21 + 5 = 105 pixels in is
                // expected to give 603.
                Assert.Equal(603, pane.HitTest(pane.Row(1, 37 + 3 * 21 + 5)));
                // At x 5 the same height lies left of the rows, so the result is -1.
                Assert.Equal(-1, pane.HitTest(new System.Drawing.Point(5, pane.Row(0, 40).Y)));
                // Picture Tasks start collapsed; expanded, their rows follow the header.
                pane.Click(pane.Row(3, 10));
                // Picture Tasks rows count up from 400.
                Assert.Equal(400, pane.HitTest(pane.Row(3, 40)));
            }
        }

        [Fact]
        public void ModesFollowTheFolderUnderHome()
        {
            // For an ordinary folder, the display name "x" leaves Home as a plain Folder.
            object folder = Pane.CallStatic("DetectTaskMode", Pane.Home, "x");
            object computer = Pane.CallStatic("DetectTaskMode", "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "");
            Assert.Equal("Folder", folder.ToString());
            Assert.Equal("MyComputer", computer.ToString());
            // An empty path is matched by its display name alone.
            Assert.Equal("MyComputer", Pane.CallStatic("DetectTaskMode", "", "This PC").ToString());
            Func<string, string, object, string> places = (path, name, mode) => Pane.CallStatic("DetectOtherPlacesMode", path, name, mode).ToString();
            Assert.Equal("MyComputer", places("", "", computer));
            // A trailing slash on HOME still counts as My Documents.
            Assert.Equal("MyDocuments", places(Pane.Home + "/", "", folder));
            Assert.Equal("Desktop", places(Path.Combine(Pane.Home, "Desktop"), "", folder));
            // This shell identifier, with the display name Desktop, also maps to Desktop.
            Assert.Equal("Desktop", places("::{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "Desktop", folder));
            // Temp makes a Desktop-prefixed folder beside HOME/Desktop, and it stays Default
            // despite the name, so the name alone does not decide the mode for a real path.
            Assert.Equal("Default", places(Pane.Temp("Desktop"), "Desktop", folder));
            Assert.Equal("Music", places(Path.Combine(Pane.Home, "Music"), "", folder));
            Assert.Equal("Pictures", places(Path.Combine(Pane.Home, "Pictures"), "", folder));
            Assert.True((bool)Pane.CallStatic("IsPicturesPath", Path.Combine(Pane.Home, "Pictures", "2024")));
            // The match stops at a path separator: Pictures2 shares the prefix but does not lie
            // inside Pictures.
            Assert.False((bool)Pane.CallStatic("IsPicturesPath", Path.Combine(Pane.Home, "Pictures2")));
            Assert.True((bool)Pane.CallStatic("IsMusicPath", Path.Combine(Pane.Home, "Music", "Album")));
            Assert.False((bool)Pane.CallStatic("IsMusicPath", Path.Combine(Pane.Home, "Music Backup")));
            // A shell identifier is never treated as a Music path.
            Assert.False((bool)Pane.CallStatic("IsMusicPath", "::{1CF1260C-4DD0-4EBB-811F-33C572699FDE}"));
        }

        [Fact]
        public void SettingsComeFromTheRegistryOrTheRoutesBackup()
        {
            // The value holds '=' and '/', and both must survive the round trip through both
            // stores.
            Pane.CallStatic("WriteTextSetting", "MyWebsite", "example.org/a=b");
            Pane.CallStatic("WriteTextSetting", "MyEmail", "me@example.org");
            Assert.Equal("example.org/a=b", Pane.CallStatic("ReadTextSetting", "MyWebsite"));
            // A value gone from the registry is read from routes.dat.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\XP Explorer Task Pane")) key.DeleteValue("MyWebsite");
            // With the registry value deleted, the same text must come back from the backup file.
            Assert.Equal("example.org/a=b", Pane.CallStatic("ReadTextSetting", "MyWebsite"));
            // routes.dat keeps one Name=value line for each setting, and the value there is not in
            // plain text.
            Assert.Contains("MyEmail=bWVAZXhhbXBsZS5vcmc=", File.ReadAllLines(Path.Combine(Pane.Home, ".local/share/XP Explorer Task Pane/routes.dat")));
            Pane.CallStatic("WriteSetting", "AutoShow", false);
            // A stored false wins over the default of true.
            Assert.False((bool)Pane.CallStatic("ReadSetting", "AutoShow", true));
            // A value that is not a number falls back.
            Pane.Setting("AutoShow", "yes");
            // A stored value that cannot be parsed gives back the default of true.
            Assert.True((bool)Pane.CallStatic("ReadSetting", "AutoShow", true));
        }
    }
}
