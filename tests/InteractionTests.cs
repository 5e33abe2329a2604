using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace XPExplorerTaskPane.Tests
{
    public class InteractionTests
    {
        [Fact]
        public void HeaderClickTogglesItsSectionThroughTheAnimation()
        {
            using (Pane pane = new Pane())
            {
                // Section 1 starts expanded, and the press alone collapses it before any mouse-up
                // arrives.
                MouseEventArgs header = new MouseEventArgs(MouseButtons.Left, 1, 60, pane.Row(1, 10).Y, 0);
                pane.Call("OnPaneMouseDown", pane.Form, header);
                Assert.False(pane.Expanded(1));
                // Opacity below 1 shows that the content fade has begun.
                Assert.True(pane.Get<float>("drawingContentOpacity") < 1f);
                pane.Call("OnPaneMouseUp", pane.Form, header);
                // The release after a handled press must not toggle the section back, and it
                // clears the flag that the press set.
                Assert.False(pane.Get<bool>("headerHandledOnMouseDown"));
                // A height of 25 is a collapsed section with only its header, reached once the
                // animation has run out.
                Assert.True(Pane.WaitFor(() => (int)pane.Call("HeightFor", 1) == 25));
                Assert.Equal(1f, pane.Get<float>("drawingContentOpacity"));
                pane.Click(pane.Row(1, 10));
                Assert.True(pane.Expanded(1));
                // Code 600 is the first link of section 1, which can be hit again now that the
                // section is open.
                Assert.Equal(600, pane.HitTest(pane.Row(1, 40)));
                // The watch timer would have recorded any dialog, so an empty list means none
                // opened.
                Assert.Empty(pane.Dialogs);
            }
        }

        [Fact]
        public void HoverMakesALinkHotWithTheHandCursor()
        {
            using (Pane pane = new Pane())
            {
                // Row 40 of section 1 is link 600, so hovering there should set hotAction and the
                // hand cursor.
                pane.Call("OnPaneMouseMove", pane.Form, new MouseEventArgs(MouseButtons.None, 0, 60, pane.Row(1, 40).Y, 0));
                Assert.Equal(600, pane.Get<int>("hotAction"));
                Assert.Equal(Cursors.Hand, pane.Form.Cursor);
                // The point (5, 5) hits nothing, so hotAction goes back to -1.
                pane.Call("OnPaneMouseMove", pane.Form, new MouseEventArgs(MouseButtons.None, 0, 5, 5, 0));
                Assert.Equal(-1, pane.Get<int>("hotAction"));
                Assert.Equal(Cursors.Default, pane.Form.Cursor);
            }
        }

        [Fact]
        public void FloatingPaneShowsPlaceholdersForTasksWithoutAnAction()
        {
            // Created so the floating pane has a Pictures folder to show, with Picture Tasks as
            // section 3.
            Directory.CreateDirectory(Path.Combine(Pane.Home, "Pictures"));
            using (Pane pane = new Pane())
            {
                pane.Answer(dialog => DialogResult.OK);
                // Making a folder needs an owning Explorer window; a slide show has no action yet.
                pane.Click(pane.Row(0, 40));
                // Section 3 starts collapsed, so its header is clicked before its first row can be
                // hit.
                pane.Click(pane.Row(3, 10));
                pane.Click(pane.Row(3, 40));
                // There is one prototype caption for each placeholder click, and the answer
                // handler closes each dialog with OK.
                Assert.Equal(new[] { "XP Explorer Task Pane - Prototype", "XP Explorer Task Pane - Prototype" }, pane.Dialogs);
                // The first context menu item opens the settings dialog, which is recorded as the
                // third caption.
                pane.Form.ContextMenuStrip.Items[0].PerformClick();
                Assert.Equal("XP Task Pane Settings", pane.Dialogs[2]);
            }
        }

        [Fact]
        public void OtherPlacesAndShopForMusicOnlineGoWhereTheyShould()
        {
            string music = Path.Combine(Pane.Home, "Music");
            Directory.CreateDirectory(music);
            // An empty SoulseekPath sends the link down its website branch.
            Pane.Setting("SoulseekPath", "");
            using (Pane pane = new Pane(music))
            {
                pane.Refresh();
                Assert.Equal(new[] { 4, 0, 1, 2 }, pane.Get<int[]>("DisplaySectionOrder"));
                // Section 4 leads the Music order and must be expanded before its rows can be hit.
                pane.Click(pane.Row(4, 10));
                Assert.True(pane.Expanded(4));
                // With no Soulseek path saved, the owning window opens the website.
                pane.Click(pane.Row(4, 34 + 20 + 5));
                Assert.Equal("https://www.slsknet.org/", pane.ExplorerFields[1]);

                string marker = Path.Combine(Pane.Home, "soulseek-ran");
                string soulseek = Path.Combine(Pane.Temp("bin"), "soulseek");
                // A shell script that only touches the marker file, so a launch can be seen
                // without a real client.
                File.WriteAllText(soulseek, "#!/bin/sh\ntouch '" + marker + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x " + soulseek).WaitForExit();
                Pane.Setting("SoulseekPath", soulseek);
                pane.Explorer(music);
                pane.Refresh();
                pane.Click(pane.Row(4, 34 + 20 + 5));
                // The marker appears only if the pane started the configured program.
                Assert.True(Pane.WaitFor(() => File.Exists(marker)));

                // Other Places in Music: My Documents first.
                pane.Click(pane.Row(1, 40));
                Assert.Equal(Pane.Home, pane.ExplorerFields[1]);
            }
        }
    }
}
