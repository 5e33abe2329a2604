/*
 * Keeps the task pane passive while the Explorer search box owns focus, maps clicks to action
 * codes, and hides the embedded pane through the Shell windows collection. A background thread
 * registers a UI Automation focus handler, and each focus event is classified on that thread, then
 * passed to the form thread by BeginInvoke. Focusing the owning Explorer's search box turns
 * searchSafeMode on, which stops the timers and makes HitTest return -1. MonitorSearchSafety turns
 * it off once the box has been unfocused and empty for 700 ms. The fields activeSearchBox,
 * searchBoxFocused and searchEmptySince carry that state between the handlers.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Finds the Shell window whose HWND equals this pane's root window and asks it to hide the
        /// browser bar with the given class ID. If no window matches, nothing happens. Any failure
        /// in the late-bound COM calls closes the form instead.
        /// </summary>
        private void ExitEmbeddedPane(object sender, EventArgs e)
        {
            try
            {
                IntPtr explorerWindow = GetAncestor(Handle, 2); // GA_ROOT
                object windows = shellApplication.GetType().InvokeMember(
                    "Windows",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shellApplication,
                    null);
                int count = (int)windows.GetType().InvokeMember(
                    "Count",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    windows,
                    null);
                for (int i = 0; i < count; i++)
                {
                    object item = windows.GetType().InvokeMember(
                        "Item",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        windows,
                        new object[] { i });
                    // HWND comes back as a boxed number, so it is converted before being compared
                    // with the root handle.
                    int hwnd = Convert.ToInt32(
                        item.GetType().InvokeMember(
                            "HWND",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            item,
                            null));
                    if (new IntPtr(hwnd) != explorerWindow) continue;

                    item.GetType().InvokeMember(
                        "ShowBrowserBar",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        item,
                        new object[] { "{6B44C1E7-2E87-4F93-A0F2-7D8E91A8D521}", false, null });
                    return;
                }
            }
            catch
            {
                Close();
            }
        }

        /// <summary>
        /// Maps a client point to an action code. Section headers give 100 + section, file tasks
        /// 200 + i, system tasks 300 + i, picture tasks 400 + i, music tasks 500 + i and other
        /// places 600 + i. The three fixed rows give 0 to 2, and a miss gives -1.
        /// </summary>
        private int HitTest(Point point)
        {
            if (searchSafeMode) return -1;
            // AutoScrollPosition is negative when scrolled, so this shifts the point into content
            // coordinates. For example, scrolled 40 down, Y = -40 and a click at Y 10 becomes 50.
            if (embeddedParent != IntPtr.Zero) point.Offset(-AutoScrollPosition.X, -AutoScrollPosition.Y);
            foreach (int section in DisplaySectionOrder)
            {
                if (!SectionVisible(section)) continue;
                int top = SectionTop(section);
                int sectionHeight = HeightFor(section);
                if (point.Y < top || point.Y >= top + sectionHeight
                    || point.X < GroupLeft || point.X >= GroupLeft + GroupWidth)
                    continue;

                int sectionY = point.Y - top;
                // The top 27 pixels of a section are its header, which stays clickable even when
                // the section is collapsed.
                if (sectionY < 27) return 100 + section;
                if (!expanded[section]) return -1;

                if (section == 0 && ShowingMyComputer)
                {
                    string[] systemTasks = SystemTaskLabels();
                    int systemTop = 34;
                    for (int i = 0; i < systemTasks.Length; i++)
                    {
                        int rowH = MeasuredLinkRowHeight(systemTasks[i], 20);
                        if (sectionY >= systemTop && sectionY < systemTop + rowH) return 300 + i;
                        systemTop += rowH;
                    }
                }
                else if (section == 0 && !string.IsNullOrEmpty(selectedPath))
                {
                    string[] tasks = CurrentTaskLabels();
                    int taskTop = 34;
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        // Row 3 uses the stored publishRowHeight rather than a measured height.
                        // Rows are stacked from 34, so each row's top depends on every row above
                        // it.
                        int rowH = i == 3 ? (int)Math.Round(publishRowHeight) : MeasuredLinkRowHeight(tasks[i], 20);
                        if (sectionY >= taskTop && sectionY < taskTop + rowH) return 200 + i;
                        taskTop += rowH;
                    }
                }
                else if (section == 0)
                {
                    // These inclusive ranges leave no gaps from 34 to 108, and points below 108
                    // fall through to -1.
                    if (sectionY >= 34 && sectionY <= 55) return 0;
                    if (sectionY >= 56 && sectionY <= 85) return 1;
                    if (sectionY >= 86 && sectionY <= 108) return 2;
                }
                else if (section == 1)
                {
                    OtherPlaceEntry[] places = CurrentOtherPlaces();
                    for (int i = 0; i < places.Length; i++)
                    {
                        // Rows are a fixed 21 pixels from 37. For example, sectionY 60 lies in row
                        // 1 (58 to 78) and returns 601.
                        int rowTop = 37 + i * 21;
                        if (sectionY >= rowTop && sectionY < rowTop + 21) return 600 + i;
                    }
                }
                else if (section == 3)
                {
                    string[] tasks = PictureTaskLabels();
                    int taskTop = 34;
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        int rowH = PictureTaskRowHeight(i, tasks[i]);
                        if (sectionY >= taskTop && sectionY < taskTop + rowH) return 400 + i;
                        taskTop += rowH;
                    }
                }
                else if (section == 4)
                {
                    string[] tasks = MusicTaskLabels();
                    int taskTop = 34;
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        int rowH = MusicTaskRowHeight(i, tasks[i]);
                        if (sectionY >= taskTop && sectionY < taskTop + rowH) return 500 + i;
                        taskTop += rowH;
                    }
                }
                // Sections cannot overlap, so once the point is inside one section the search
                // stops there.
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Starts the focus watcher at most once, and only while embedded. The thread first waits
        /// 750 ms, and a signal on searchFocusStop during that wait exits without registering.
        /// Otherwise it registers the UIA handler and blocks until stopped. The finally block
        /// unregisters the handler only if registration succeeded.
        /// </summary>
        private void StartSearchFocusWatcher()
        {
            if (embeddedParent == IntPtr.Zero || searchFocusThread != null || IsDisposed) return;
            searchFocusThread = new Thread(delegate()
            {
                try
                {
                    if (searchFocusStop.WaitOne(750)) return;
                    Automation.AddAutomationFocusChangedEventHandler(searchFocusHandler);
                    searchFocusRegistered = true;
                    searchFocusStop.WaitOne();
                }
                catch
                {
                    // This watcher is intentionally best-effort.
                }
                finally
                {
                    if (searchFocusRegistered)
                    {
                        try { Automation.RemoveAutomationFocusChangedEventHandler(searchFocusHandler); }
                        catch { }
                        searchFocusRegistered = false;
                    }
                }
            });
            searchFocusThread.IsBackground = true;
            searchFocusThread.Name = "XP Task Pane Search Guard";
            // The handler is registered from this separate MTA thread, so focus callbacks arrive
            // off the form's thread.
            searchFocusThread.SetApartmentState(ApartmentState.MTA);
            searchFocusThread.Start();
        }

        /// <summary>
        /// Runs on a UI Automation thread. The search-box check is done here, before marshalling,
        /// so the form thread never makes the UIA queries. BeginInvoke then applies the result on
        /// the form thread.
        /// </summary>
        private void OnAutomationFocusChanged(object sender, AutomationFocusChangedEventArgs e)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            AutomationElement element = sender as AutomationElement;
            bool ownSearchBox = IsSearchBoxForOwningExplorer(element);
            try
            {
                BeginInvoke(new MethodInvoker(delegate()
                {
                    if (IsDisposed || Disposing) return;
                    // Remember the box so that SearchBoxContainsQuery can still read it after
                    // focus has moved elsewhere.
                    if (ownSearchBox)
                    {
                        activeSearchBox = element;
                        searchBoxFocused = true;
                        EnterSearchSafeMode();
                        return;
                    }

                    searchBoxFocused = false;
                    // Focus has left the box. Text still present cancels any pending exit, while
                    // an empty box in safe mode starts the 700 ms countdown unless one is already
                    // running.
                    if (embeddedParent != IntPtr.Zero && SearchBoxContainsQuery()) searchEmptySince = DateTime.MinValue;
                    else if (searchSafeMode && searchEmptySince == DateTime.MinValue)
                        searchEmptySince = DateTime.UtcNow;
                }));
            }
            catch
            {
                // Form handle/message loop is unavailable; never touch shell
                // UI state from this exiting embedded Explorer window.
            }
        }

        /// <summary>
        /// Returns true only for an Edit control in the same process as the owning Explorer.
        /// "Search" must appear in its name, automation ID or class name, and some control-view
        /// ancestor within 40 steps must have a native window that is, or is rooted at, the
        /// Explorer window.
        /// </summary>
        private bool IsSearchBoxForOwningExplorer(AutomationElement element)
        {
            if (element == null || embeddedParent == IntPtr.Zero) return false;
            try
            {
                IntPtr explorerWindow = GetOwningExplorerHandle();
                if (explorerWindow == IntPtr.Zero) return false;
                uint focusedProcess;
                GetWindowThreadProcessId(explorerWindow, out focusedProcess);
                // A process ID of 0 means the owner could not be resolved, so the element is
                // rejected rather than matched against it.
                if (focusedProcess == 0 || element.Current.ProcessId != (int)focusedProcess) return false;

                String name = element.Current.Name ?? String.Empty;
                String automationId = element.Current.AutomationId ?? String.Empty;
                String className = element.Current.ClassName ?? String.Empty;
                bool isEdit = element.Current.ControlType == ControlType.Edit;
                bool isSearch = name.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0
                    || automationId.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0
                    || className.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isEdit || !isSearch) return false;

                AutomationElement current = element;
                TreeWalker walker = TreeWalker.ControlViewWalker;
                // The depth limit of 40 bounds the walk if the tree is deep or keeps changing
                // while it is walked.
                for (int depth = 0; current != null && depth < 40; depth++)
                {
                    int nativeHandle = current.Current.NativeWindowHandle;
                    if (nativeHandle != 0)
                    {
                        IntPtr nativeWindow = new IntPtr(nativeHandle);
                        if (nativeWindow == explorerWindow || GetAncestor(nativeWindow, 2) == explorerWindow)
                            return true; // GA_ROOT
                    }
                    current = walker.GetParent(current);
                }
            }
            catch
            {
                // The focused object may have disappeared while UIA was being
                // queried. Ignore it and leave the existing safe state untouched.
            }
            return false;
        }

        /// <summary>
        /// Reads the remembered box's text, first through ValuePattern and then through the raw
        /// Value property. Any failure, such as the element having gone away, counts as empty,
        /// which lets safe mode end.
        /// </summary>
        private bool SearchBoxContainsQuery()
        {
            AutomationElement box = activeSearchBox;
            if (box == null) return false;
            try
            {
                object pattern;
                if (box.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                    return !String.IsNullOrEmpty(((ValuePattern)pattern).Current.Value);

                object value = box.GetCurrentPropertyValue(ValuePattern.ValueProperty, true);
                // Passing true asks for NotSupported instead of a default value when the property
                // is missing, so a box without a value is not mistaken for an empty one.
                return value != AutomationElement.NotSupported && !String.IsNullOrEmpty(Convert.ToString(value));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resetting searchEmptySince comes before the early return, so focusing the box again
        /// cancels a pending exit even when already in safe mode. Entering stops both timers, drops
        /// the tooltip and hover state, and repaints.
        /// </summary>
        private void EnterSearchSafeMode()
        {
            searchEmptySince = DateTime.MinValue;
            if (searchSafeMode) return;
            searchSafeMode = true;
            explorerTimer.Stop();
            renameAlignmentTimer.Stop();
            CancelToolTip();
            hotAction = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Needs at least two calls to leave safe mode: one stamps the start of the empty,
        /// unfocused period, and a later one that is 700 ms or more after it exits. Leaving safe
        /// mode restarts only explorerTimer and queues a layout refresh.
        /// </summary>
        private void MonitorSearchSafety(object sender, EventArgs e)
        {
            if (!searchSafeMode) return;
            // Leave passive mode only after the search box has been unfocused
            // and empty for a short while.
            if (searchBoxFocused || SearchBoxContainsQuery())
            {
                searchEmptySince = DateTime.MinValue;
                return;
            }
            if (searchEmptySince == DateTime.MinValue)
            {
                searchEmptySince = DateTime.UtcNow;
                return;
            }
            if ((DateTime.UtcNow - searchEmptySince).TotalMilliseconds < 700) return;

            searchSafeMode = false;
            activeSearchBox = null;
            searchEmptySince = DateTime.MinValue;
            explorerTimer.Start();
            QueueScrollableLayoutRefresh();
            Invalidate();
        }
    }
}
