using System;
using System.Drawing;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        private enum OtherPlaceTarget { Desktop, SharedDocuments, MyDocuments, SharedMusic, SharedPictures, MyComputer, NetworkPlaces, ControlPanel }
        private enum ExplorerTaskMode { Folder, MyComputer }
        private enum OtherPlacesMode { Default, MyComputer, Desktop, MyDocuments, Music, Pictures, DriveRoot }
        /// <summary>
        /// RestrictedShellObject limits the selected-item group to rename and delete.
        /// FileSystemItem shows the file or folder task list.
        /// </summary>
        private enum SelectedTaskProfile { FileSystemItem, RestrictedShellObject }

        private const int GroupLeft = 12;
        private const int HeaderHeight = 25;
        private const int AnimationFrames = 8;

        private ExplorerTaskMode taskMode;
        private OtherPlacesMode otherPlacesMode;
        private bool showingPictureTasks;
        private bool showingMusicTasks;
        private string selectedPath = string.Empty;
        private SelectedTaskProfile selectedTaskProfile;
        private string currentExplorerFolderPath = string.Empty;

        // Heights and the publish row move toward their targets while the layout animates.
        private readonly float[] sectionHeights = new float[5];
        /// <summary>
        /// Indexed by section: 0 tasks, 1 Other Places, 2 Details, 3 Picture Tasks, 4 Music Tasks.
        /// </summary>
        private readonly float[] animationStartHeights = new float[5];
        private float publishRowHeight = 20f;
        private float animationStartPublishRow;
        private float drawingContentOpacity = 1f;
        private int animationFrame;
        private bool scrollableLayoutQueued;
        /// <summary>
        /// Eight frames at 15 ms make an animation of about 120 ms, subject to timer resolution.
        /// </summary>
        private readonly Timer layoutAnimationTimer = new Timer { Interval = 15 };
        private static readonly Font LinkMeasureFont = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point);

        private int GroupWidth
        {
            // The width never drops below 120 px, so wrap widths stay positive. A 300 px client
            // gives 276.
            get { return Math.Max(120, ClientSize.Width - 2 * GroupLeft); }
        }

        private bool ShowingMyComputer
        {
            get { return taskMode == ExplorerTaskMode.MyComputer; }
        }

        private int[] DisplaySectionOrder
        {
            get { return showingPictureTasks ? PictureSectionOrder : showingMusicTasks ? MusicSectionOrder : NormalSectionOrder; }
        }

        /// <summary>
        /// Sections 0 to 2 always show. Sections 3 and 4 show only while picture or music tasks are
        /// on.
        /// </summary>
        private bool SectionVisible(int section)
        {
            if (section == 3) return showingPictureTasks;
            if (section == 4) return showingMusicTasks;
            return section >= 0 && section < 3;
        }

        private string SectionTitle(int section)
        {
            switch (section)
            {
                case 0: return ShowingMyComputer ? "System Tasks" : "File and Folder Tasks";
                case 1: return "Other Places";
                case 2: return "Details";
                case 3: return "Picture Tasks";
                default: return "Music Tasks";
            }
        }

        /// <summary>
        /// Tops start at 12 and add each earlier visible section's current height plus GroupGap. A
        /// section that is not shown gets the bottom of all the shown ones.
        /// </summary>
        private int SectionTop(int section)
        {
            int top = 12;
            foreach (int shown in DisplaySectionOrder)
            {
                if (!SectionVisible(shown)) continue;
                if (shown == section) return top;
                top += HeightFor(shown) + GroupGap;
            }
            return top;
        }

        private int HeightFor(int section)
        {
            // Heights stay floats during the animation and are rounded only when read.
            return (int)Math.Round(sectionHeights[section]);
        }

        private int ContentHeight
        {
            get
            {
                // The last section in display order closes the content, with a 12 px bottom
                // margin.
                int last = DisplaySectionOrder[DisplaySectionOrder.Length - 1];
                return SectionTop(last) + HeightFor(last) + 12;
            }
        }

        private int TargetHeightFor(int section)
        {
            // A collapsed group keeps only its 25 px header.
            if (!expanded[section]) return HeaderHeight;
            int bottom;
            switch (section)
            {
                case 0:
                    if (ShowingMyComputer) bottom = RowsBottom(SystemTaskLabels(), null);
                    else if (!string.IsNullOrEmpty(selectedPath)) bottom = RowsBottom(CurrentTaskLabels(), TargetPublishRowHeight());
                    else bottom = 108;
                    break;
                // Four places give 37 + 4 × 21 = 121, which becomes 131 with the 10 px margin
                // added below.
                case 1: bottom = 37 + CurrentOtherPlaces().Length * 21; break;
                case 2: bottom = 34 + DetailsTextHeight(); break;
                case 3: bottom = RowsBottom(PictureTaskLabels(), null); break;
                default: bottom = RowsBottom(MusicTaskLabels(), null); break;
            }
            return bottom + 10;
        }

        private int RowsBottom(string[] labels, float? publishRow)
        {
            // Rows start 34 px below the group top, under the header.
            int bottom = 34;
            for (int i = 0; i < labels.Length; i++) bottom += LinkRowHeight(labels, i, publishRow);
            return bottom;
        }

        // Row 3 of the selected item's tasks takes the publish row's own height, as HitTest does.
        private int LinkRowHeight(string[] labels, int row, float? publishRow)
        {
            // The publish row animates, so its current height is used instead of a fresh
            // measurement.
            return row == 3 && publishRow.HasValue ? (int)Math.Round(publishRow.Value) : MeasuredLinkRowHeight(labels[row], 20);
        }

        private float TargetPublishRowHeight()
        {
            string[] tasks = CurrentTaskLabels();
            // The file and folder lists both hold the publish label at index 3. The two-item
            // restricted list has none, so it gives 20.
            return tasks.Length > 3 ? MeasuredLinkRowHeight(tasks[3], 20) : 20;
        }

        private int MeasuredLinkRowHeight(string text, int minimum)
        {
            // Links start 36 px into the group and wrap before its right edge.
            Size size = TextRenderer.MeasureText(text, LinkMeasureFont, new Size(GroupWidth - 44, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // One 13 px line plus 6 gives 19, which is raised to 20. A label wrapped to 26 px
            // gives 32.
            return Math.Max(minimum, size.Height + 6);
        }

        private int PictureTaskRowHeight(int index, string text)
        {
            return MeasuredLinkRowHeight(text, 20);
        }

        private int MusicTaskRowHeight(int index, string text)
        {
            return MeasuredLinkRowHeight(text, 20);
        }

        private string[] CurrentTaskLabels()
        {
            if (selectedTaskProfile == SelectedTaskProfile.RestrictedShellObject)
                return new[] { "Rename this item", "Delete this item" };
            if (selectedIsFolder)
                return new[] { "Rename this folder", "Move this folder", "Copy this folder", "Publish this folder to the Web", "Share this folder", "E-mail this folder's files", "Delete this folder" };
            return new[] { "Rename this file", "Move this file", "Copy this file", "Publish this file to the Web", "E-mail this file", "Delete this file" };
        }

        private static string[] FolderTaskLabels()
        {
            return new[] { "Make a new folder", "Publish this folder to the Web", "Share this folder" };
        }

        private static string[] SystemTaskLabels()
        {
            return new[] { "View system information", "Add or remove programs", "Change a setting" };
        }

        private static string[] PictureTaskLabels()
        {
            return new[] { "View as a slide show", "Order prints online", "Print pictures" };
        }

        private static string[] MusicTaskLabels()
        {
            return new[] { "Play all", "Shop for music online" };
        }

        private OtherPlaceEntry[] CurrentOtherPlaces()
        {
            OtherPlaceEntry myDocuments = new OtherPlaceEntry("My Documents", OtherPlaceTarget.MyDocuments);
            OtherPlaceEntry sharedDocuments = new OtherPlaceEntry("Shared Documents", OtherPlaceTarget.SharedDocuments);
            OtherPlaceEntry myComputer = new OtherPlaceEntry("My Computer", OtherPlaceTarget.MyComputer);
            OtherPlaceEntry network = new OtherPlaceEntry("My Network Places", OtherPlaceTarget.NetworkPlaces);
            switch (otherPlacesMode)
            {
                case OtherPlacesMode.MyComputer:
                    return new[] { network, myDocuments, sharedDocuments, new OtherPlaceEntry("Control Panel", OtherPlaceTarget.ControlPanel) };
                case OtherPlacesMode.Desktop:
                    return new[] { myComputer, myDocuments, sharedDocuments, network };
                case OtherPlacesMode.MyDocuments:
                    return new[] { new OtherPlaceEntry("Desktop", OtherPlaceTarget.Desktop), sharedDocuments, myComputer, network };
                case OtherPlacesMode.Music:
                    return new[] { myDocuments, new OtherPlaceEntry("Shared Music", OtherPlaceTarget.SharedMusic), myComputer, network };
                case OtherPlacesMode.Pictures:
                    return new[] { myDocuments, new OtherPlaceEntry("Shared Pictures", OtherPlaceTarget.SharedPictures), myComputer, network };
                case OtherPlacesMode.DriveRoot:
                    return new[] { myDocuments, sharedDocuments, network };
                default:
                    return new[] { myDocuments, sharedDocuments, myComputer, network };
            }
        }

        private static string OtherPlaceShellPath(OtherPlaceTarget target)
        {
            switch (target)
            {
                case OtherPlaceTarget.Desktop: return "shell:Desktop";
                case OtherPlaceTarget.MyDocuments: return "shell:Personal";
                case OtherPlaceTarget.SharedDocuments: return "shell:Common Documents";
                case OtherPlaceTarget.SharedMusic: return "shell:CommonMusic";
                case OtherPlaceTarget.SharedPictures: return "shell:CommonPictures";
                case OtherPlaceTarget.MyComputer: return "shell:MyComputerFolder";
                case OtherPlaceTarget.NetworkPlaces: return "shell:NetworkPlacesFolder";
                default: return "shell:ControlPanelFolder";
            }
        }

        private void StartLayoutAnimation(bool headerToggle)
        {
            // A mode change replaces the links under the pointer, so the hot link and its tooltip go.
            if (!headerToggle)
            {
                hotAction = -1;
                CancelToolTip();
            }
            // Starting from the current heights lets a new change begin in the middle of an
            // animation without a jump.
            Array.Copy(sectionHeights, animationStartHeights, sectionHeights.Length);
            animationStartPublishRow = publishRowHeight;
            animationFrame = 0;
            // Content is hidden at the start and fades back in over the frames.
            drawingContentOpacity = 0f;
            layoutAnimationTimer.Start();
            Invalidate();
        }

        private void OnLayoutAnimationTick(object sender, EventArgs e)
        {
            animationFrame++;
            float progress = Math.Min(1f, animationFrame / (float)AnimationFrames);
            for (int section = 0; section < sectionHeights.Length; section++)
                sectionHeights[section] = animationStartHeights[section] + (TargetHeightFor(section) - animationStartHeights[section]) * progress;
            publishRowHeight = animationStartPublishRow + (TargetPublishRowHeight() - animationStartPublishRow) * progress;
            // The content fades back in as the groups reach their new heights.
            drawingContentOpacity = progress;
            if (progress >= 1f) layoutAnimationTimer.Stop();
            QueueScrollableLayoutRefresh();
            Invalidate();
        }

        private void QueueScrollableLayoutRefresh()
        {
            // Layout events come in bursts; the scroll range is set once, after them.
            if (embeddedParent == IntPtr.Zero || scrollableLayoutQueued || !IsHandleCreated) return;
            scrollableLayoutQueued = true;
            // BeginInvoke defers the update until queued messages are handled. The flag is cleared
            // first, so a later burst can queue again.
            BeginInvoke(new MethodInvoker(delegate
            {
                scrollableLayoutQueued = false;
                if (IsDisposed) return;
                Size minimum = new Size(0, ContentHeight);
                // The value is assigned only when it differs, so repeated ticks do not reset the
                // scroll range needlessly.
                if (AutoScrollMinSize != minimum) AutoScrollMinSize = minimum;
                Invalidate();
            }));
        }

        private Rectangle ScrollAdjustedTextBounds(Rectangle bounds)
        {
            // An embedded pane scrolls; layout is kept in content coordinates and moved here.
            if (embeddedParent != IntPtr.Zero) bounds.Offset(AutoScrollPosition.X, AutoScrollPosition.Y);
            return bounds;
        }
    }
}
