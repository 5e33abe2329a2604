/*
 * Polls on each timer tick for the owning Explorer window and the pending item in its folder. When
 * both are found, it brings the window forward and selects the item with flags 31. After TryLimit
 * ticks without success, it stops and disposes the timer.
 */
using System;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        private sealed partial class RenameState
        {
            /// <summary>
            /// Each tick increments attempts first, so polling ends by the twelfth tick at the
            /// latest.
            /// </summary>
            private const int TryLimit = 12;

            public void OnRenameTimerTick(object sender, EventArgs args)
            {
                try
                {
                    attempts++;
                    dynamic window = owner.FindOwningExplorerWindow();
                    if (window == null && attempts < TryLimit) return;

                    dynamic document = window != null ? window.Document : null;
                    dynamic item = window != null ? document.Folder.ParseName(pendingName) : null;
                    // The window may not be found or the item not listed yet, so keep polling
                    // until the try limit is reached.
                    if (item == null && attempts < TryLimit) return;

                    // Reached when the item is found or the limit is hit. A null window at the
                    // limit leaves item null, so it also stops here.
                    renameTimer.Stop();
                    renameTimer.Dispose();
                    if (item == null) return;

                    IntPtr hwnd = new IntPtr(Convert.ToInt64(window.HWND));
                    SetForegroundWindow(hwnd);
                    document.SelectItem(item, 31);
                }
                catch
                {
                    // An exception counts as a failed try, and the timer is released only once the
                    // limit is reached.
                    if (!(attempts < TryLimit))
                    {
                        renameTimer.Stop();
                        renameTimer.Dispose();
                    }
                }
            }
        }
    }
}
