using System.IO;
using System.Threading;
using Xunit;

namespace XPExplorerTaskPane.Tests
{
    public class SearchSafeModeTests
    {
        [Fact]
        public void PanePassiveWhileItsSearchBoxHasFocusThenLiveAgain()
        {
            string folder = Pane.Temp("search");
            File.WriteAllText(Path.Combine(folder, "one.txt"), "1");
            File.WriteAllText(Path.Combine(folder, "two.txt"), "2");
            using (Pane pane = new Pane(folder, "one.txt"))
            {
                // The watcher registers on its own thread, so the test waits for that first.
                Assert.True(Pane.WaitFor(() => pane.Get<bool>("searchFocusRegistered")));
                // The search box of another window leaves the pane alone.
                File.AppendAllText(pane.StandIn, "9999\t" + folder + "\t\tfoo\t1\n");
                Pane.Wait(500);
                // Handle 9999 is not Hwnd, so the focused search box just written belongs to
                // another window and safe mode stays off.
                Assert.False(pane.Get<bool>("searchSafeMode"));

                pane.Explorer(folder, "one.txt", "", true);
                Assert.True(Pane.WaitFor(() => pane.Get<bool>("searchSafeMode")));
                // Nothing is hit in safe mode, so row 40 gives -1.
                Assert.Equal(-1, pane.HitTest(pane.Row(0, 40)));
                pane.Explorer(folder, "two.txt", "", true);
                pane.Refresh();
                // The selection change made while focused is ignored, even after a forced refresh.
                Assert.EndsWith("one.txt", pane.Get<string>("selectedPath"));

                pane.Explorer(folder, "two.txt", "", false);
                Assert.True(Pane.WaitFor(() => !pane.Get<bool>("searchSafeMode")));
                Assert.True(Pane.WaitFor(() => pane.Get<string>("selectedPath").EndsWith("two.txt")));

                // Closing ends the watcher and takes its handler away.
                Thread watcher = pane.Get<Thread>("searchFocusThread");
                pane.Form.Close();
                // Join returns true only if the thread ended within 2 seconds.
                Assert.True(watcher.Join(2000));
                Assert.False(pane.Get<bool>("searchFocusRegistered"));
            }
        }

        [Fact]
        public void QueryLeftInTheSearchBoxKeepsThePanePassive()
        {
            string folder = Pane.Temp("query");
            using (Pane pane = new Pane(folder))
            {
                Assert.True(Pane.WaitFor(() => pane.Get<bool>("searchFocusRegistered")));
                pane.Explorer(folder, "", "", true);
                Assert.True(Pane.WaitFor(() => pane.Get<bool>("searchSafeMode")));
                pane.Explorer(folder, "", "holiday", false);
                // 1.5 seconds lets several polls pass with a query but no focus.
                Pane.Wait(1500);
                Assert.True(pane.Get<bool>("searchSafeMode"));
                // The default arguments clear both the query and the focus flag.
                pane.Explorer(folder);
                Assert.True(Pane.WaitFor(() => !pane.Get<bool>("searchSafeMode")));
            }
        }
    }
}
