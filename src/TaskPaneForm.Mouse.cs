using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        private readonly ToolTip folderToolTip = new ToolTip();

        private void CancelToolTip()
        {
            folderToolTip.Hide(this);
        }

        private void OnPaneMouseMove(object sender, MouseEventArgs e)
        {
            // Action codes run as follows: below 100 for folder tasks, the 200s for selected-item
            // tasks, the 300s for system tasks, the 400s for pictures, the 500s for music, and 600
            // and up for Other Places by index, so 602 is the third place.
            int action = HitTest(e.Location);
            Cursor = action >= 0 ? Cursors.Hand : Cursors.Default;
            // The tooltip and the repaint change only when the hovered action changes.
            if (action == hotAction) return;
            hotAction = action;
            CancelToolTip();
            // Other Places links name the folder that they open.
            if (action >= 600)
                folderToolTip.Show(OtherPlaceShellPath(CurrentOtherPlaces()[action - 600].Target), this, e.X + 12, e.Y + 20, 4000);
            Invalidate();
        }

        private void OnPaneMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // The header already toggled its group on mouse down.
            if (headerHandledOnMouseDown)
            {
                headerHandledOnMouseDown = false;
                return;
            }
            int action = HitTest(e.Location);
            // A negative code means no link was hit. Codes from 100 to 199 are not run here.
            if (action >= 0 && (action < 100 || action >= 200)) RunPaneAction(action);
            KeepExplorerActive();
        }

        private void RunPaneAction(int action)
        {
            // Without an owning Explorer window, the tasks that act on it stay placeholders.
            bool owned = GetOwningExplorerHandle() != IntPtr.Zero;
            // Order matters here. 501 is tested before the 400 and 500 ranges, and tasks 0 and 2
            // without an owning window fall through to placeholders.
            if (action == 0 && owned) CreateNewFolderInCurrentExplorer();
            else if (action == 1) OpenConfiguredRoute("MyWebsite", "My website");
            else if (action == 2 && owned) OpenCurrentFolderSharingProperties();
            else if (action < 100) Placeholder(FolderTaskLabels()[action]);
            else if (action < 300) RunSelectedItemTask(action - 200);
            else if (action < 400) OpenExplorer(SystemTaskShellPath(action - 300));
            else if (action == 501) ShopForMusicOnline();
            else if (action < 500) Placeholder(PictureTaskLabels()[action - 400]);
            else if (action < 600) Placeholder(MusicTaskLabels()[action - 500]);
            else OpenExplorer(OtherPlaceShellPath(CurrentOtherPlaces()[action - 600].Target));
        }

        private static string SystemTaskShellPath(int task)
        {
            // System, Programs and Features, and the Control Panel itself.
            if (task == 0) return "shell:::{BB06C0E4-D293-4f75-8A90-CB05B6477EEE}";
            if (task == 1) return "shell:::{7b81be6a-ce2b-4676-a29e-eb907a5126c5}";
            return "shell:ControlPanelFolder";
        }

        private void ShopForMusicOnline()
        {
            string soulseek = ReadTextSetting("SoulseekPath");
            try
            {
                // With no path configured, the website opens instead. Any launch failure is
                // reported with its message.
                if (string.IsNullOrEmpty(soulseek)) OpenPath("https://www.slsknet.org/");
                else Process.Start(new ProcessStartInfo(soulseek) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Windows could not open " + (string.IsNullOrEmpty(soulseek) ? "the Soulseek website" : soulseek) + ".\n\n" + ex.Message, "XP Task Pane", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
