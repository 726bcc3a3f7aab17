/*
 * Tests that drive the recorder's classes directly: the menu panel through its protected event
 * methods, the log reader through temporary log files and filter texts, the thumbnail manager
 * through a generated movie, and also hot-key strings and the event helper. Filter loads the
 * shared sample log into a fresh reader for each filter text, so no result carries over between
 * calls. The error-dialog test relies on Desktop.Click from the updater tests to press OK.
 * Parallel runs are off because some tests move the real cursor and show windows.
 */
using FF14MovieRecorder2.Data;
using FF14MovieRecorder2.Forms;
using FF14MovieRecorder2.Manager;
using OpenCvSharp;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share the screen, the cursor and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RecorderTests
{
    // ticks, LogType0, LogType1, name, message; the recording starts at tick 100.
    static readonly string[] Log =
    {
        "100",
        "101\t40\t43\tAlice\tFire",
        "102\t0\t43\tBob\tFire",
        "103\t40\t41\tAlice\t12000ダメージ",
        "104\t40\t41\tAlice\t9999ダメージ",
        "105\t0\t41\tMob\t20000ダメージ",
        "106\t41\t169\tPet\t15000(+10%)ダメージ",
        "107\t0\t176\tCarol\thi",
        "108\t0\t165\tDave\thi",
        "not\ta\tlog\tline",
    };

    /// <summary>
    /// GetTempFileName creates an empty file with a unique name, and the lines then overwrite it
    /// one per line, so the reader gets a real path.
    /// </summary>
    static string WriteLog(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Renders each kept entry as "name: message", the same form Form1 puts in its list box.
    /// </summary>
    static string[] Filter(string filterText)
    {
        var reader = new MovieLogReader();
        Assert.True(reader.LoadLog(WriteLog(Log)));
        reader.ApplyFilter(MovieLogReader.AnalyzeLogFilterData(filterText));
        return reader.FilteredLogList.Select(item => item.Name + ": " + item.Message).ToArray();
    }

    /// <summary>
    /// OnPaint, OnMouseClick, OnMouseMove and OnMouseLeave are protected on Control, so they are
    /// found with NonPublic | Instance and invoked to simulate input without real window messages.
    /// </summary>
    static void Raise(Control control, string method, EventArgs e)
    {
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(control, new object[] { e });
    }

    /// <summary>
    /// Paints the panel into an off-screen bitmap by calling OnPaint with that bitmap's Graphics,
    /// then samples one pixel, so colours are checked without a screen capture.
    /// </summary>
    static Color MenuColorAt(Panel menuPanel, int x, int y)
    {
        using (var bmp = new Bitmap(menuPanel.Width, menuPanel.Height))
        using (var g = Graphics.FromImage(bmp))
        {
            Raise(menuPanel, "OnPaint", new PaintEventArgs(g, menuPanel.ClientRectangle));
            return bmp.GetPixel(x, y);
        }
    }

    [Fact]
    public void PanelMenuShowsTheClickedPageAndClearsTheHighlightWhenTheCursorLeavesDownwards()
    {
        using (var form = new Form { ClientSize = new System.Drawing.Size(300, 200) })
        {
            // The menu sits below its parent's top edge.
            var menuPanel = new Panel { Location = new System.Drawing.Point(0, 100), Size = new System.Drawing.Size(300, 30) };
            var tabs = new TabControl { Size = new System.Drawing.Size(300, 100) };
            var pages = new[] { new Panel(), new Panel() };
            foreach (var page in pages)
            {
                var tabPage = new TabPage("page");
                tabPage.Controls.Add(page);
                tabs.TabPages.Add(tabPage);
            }
            form.Controls.Add(menuPanel);
            form.Controls.Add(tabs);
            // Shown before asserting on pages, because Visible reports false for any control whose
            // form is hidden.
            form.Show();
            var menu = new PanelMenu(menuPanel, tabs, 0);
            Assert.True(pages[0].Visible);
            Assert.False(pages[1].Visible);

            // Items are 50 px wide from x = 4: the second one spans 54 to 103.
            Cursor.Position = menuPanel.PointToScreen(new System.Drawing.Point(80, 15));
            // x = 80 lies inside the second item (54 to 103), so selection moves to index 1 and
            // only the second page stays visible.
            Raise(menuPanel, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 80, 15, 0));
            Assert.Equal(1, menu.SelectedIndex);
            Assert.False(pages[0].Visible);
            Assert.True(pages[1].Visible);

            Cursor.Position = menuPanel.PointToScreen(new System.Drawing.Point(30, 15));
            Raise(menuPanel, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 30, 15, 0));
            // (64, 65, 70) is the colour expected under the cursor at (30, 15), over the first
            // item.
            Assert.Equal(Color.FromArgb(64, 65, 70), MenuColorAt(menuPanel, 30, 15));
            // y = 60 lies below the panel's 30 px height, so the cursor is outside when the leave
            // event is raised, and the item must return to the base colour 43, 44, 50, the same
            // colour Form1 gives its menu.
            Cursor.Position = menuPanel.PointToScreen(new System.Drawing.Point(30, 60));
            Raise(menuPanel, "OnMouseLeave", EventArgs.Empty);
            Assert.Equal(Color.FromArgb(43, 44, 50), MenuColorAt(menuPanel, 30, 15));

            // ForceSelectMenu switches pages back without any click.
            menu.ForceSelectMenu(0);
            Assert.True(pages[0].Visible);
            Assert.False(pages[1].Visible);
        }
    }

    [Fact]
    public void LoadLogReadsTheStartAndEveryFiveFieldLine()
    {
        var reader = new MovieLogReader();
        Assert.True(reader.LoadLog(WriteLog(Log)));
        // The first line gives only the start tick; the other lines give 8 items, because the last
        // line has four fields and is not read.
        Assert.Equal(100, reader.StartTicks);
        Assert.Equal(8, reader.LogList.Count);
        // Index 5 is the tick-106 line; its message keeps "(+10%)" unchanged.
        var item = reader.LogList[5];
        Assert.Equal(106, item.CaptureTimeTicks);
        Assert.Equal(41, item.LogType0);
        Assert.Equal(169, item.LogType1);
        Assert.Equal("Pet", item.Name);
        Assert.Equal("15000(+10%)ダメージ", item.Message);
    }

    [Fact]
    public void LoadLogShowsTheErrorDialogForAMissingFileOrABadFirstLine()
    {
        // The two failing inputs are a path that does not exist and a file whose first line is not
        // a number.
        foreach (var path in new[] { "/nonexistent/log.txt", WriteLog("start", "101\t40\t43\tAlice\tFire") })
        {
            // The clicker starts before LoadLog, since the error dialog appears before LoadLog
            // returns false.
            using (var press = Desktop.Click("OK"))
            {
                Assert.False(new MovieLogReader().LoadLog(path));
                Assert.True(press.WaitForExit(10000), "no error dialog");
            }
        }
    }

    [Fact]
    public void ApplyFilterKeepsTheChosenCategoriesWithDamageFromOwnSideAndNarrowsByKeyword()
    {
        // Expected outcome on the sample: Fire is kept from the line with LogType0 40 but not from
        // the one with 0, the 12000 and 15000 damage lines are kept, 9999 is dropped, and so is
        // the 20000 line whose LogType0 is 0.
        Assert.Equal(new[] { "Alice: Fire", "Alice: 12000ダメージ", "Pet: 15000(+10%)ダメージ" }, Filter("battle\t101,104"));
        // Keywords then narrow the result: a line stays if any keyword matches, and "nobody"
        // matches nothing, so "Pet" alone keeps the pet line.
        Assert.Equal(new[] { "Pet: 15000(+10%)ダメージ" }, Filter("battle\t101,104\tnobody\tPet"));
    }

    [Fact]
    public void ApplyFilterPairsEachChatTypeWithThatTypePlus128()
    {
        // Of the two chat lines, only the one with LogType1 176 is expected, and the 165 line
        // falls out.
        Assert.Equal(new[] { "Carol: hi" }, Filter("chat\t209"));
    }

    [Fact]
    public void FilterTextReadsBackWhatItWritesAndTheConfigEntryIsNeverWritten()
    {
        // The non-numeric "x" is dropped from the IDs and the blank " " keyword is skipped;
        // ToString gives only the name.
        var data = MovieLogReader.AnalyzeLogFilterData("戦闘\t101,x,104\tFire\t \tIce");
        Assert.Equal("戦闘", data.ToString());
        Assert.Equal(new[] { 101, 104 }, data.IDList);
        Assert.Equal(new[] { "Fire", "Ice" }, data.KeywordList);
        // Writing joins name, comma-separated IDs and each keyword with tabs, so a parse followed
        // by a write returns the cleaned text.
        Assert.Equal("戦闘\t101,104\tFire\tIce", MovieLogReader.CreateLogFilterText(data));
        Assert.Null(MovieLogReader.AnalyzeLogFilterData("name only"));

        // An entry marked as the config dummy shows a fixed label, and writing it gives null
        // rather than a filter line.
        var config = new LogFilterData { IsDummyForConfig = true };
        Assert.Equal("【フィルタ設定】", config.ToString());
        Assert.Null(MovieLogReader.CreateLogFilterText(config));
    }

    [Fact]
    public void AFilterWithoutIDsReadsBackWithItsKeywords()
    {
        var data = new LogFilterData { Name = "name" };
        // The written text must keep an empty ID field, so that a keyword added after it reads
        // back as a keyword and not as IDs.
        Assert.Empty(MovieLogReader.AnalyzeLogFilterData(MovieLogReader.CreateLogFilterText(data)).IDList);
        data.KeywordList.Add("keyword");
        var back = MovieLogReader.AnalyzeLogFilterData(MovieLogReader.CreateLogFilterText(data));
        Assert.Empty(back.IDList);
        Assert.Equal(new[] { "keyword" }, back.KeywordList);
    }

    [Fact]
    [Trait("needs", "opencv-x64")]
    public void ThumbnailsAreLetterboxedFramesNearestTheAskedPosition()
    {
        // 10 s at 5 fps, 4:3; each frame's blue level is five times its index.
        string movie = Path.GetTempFileName() + ".avi";
        // MJPG at 5 fps, 320 x 240 (4:3); 50 frames make 10 s.
        using (var writer = new VideoWriter(movie, FourCC.MJPG, 5, new OpenCvSharp.Size(320, 240)))
        {
            for (int i = 0; i < 50; i++)
            {
                // An 8UC3 Scalar is in B, G, R order, so frame i has blue i * 5: frame 20, at 4 s,
                // has blue 100.
                using (var frame = new Mat(240, 320, MatType.CV_8UC3, new Scalar(i * 5, 0, 0)))
                {
                    writer.Write(frame);
                }
            }
        }

        var manager = new ThumbnailManager();
        // Thumbnails are made in the background, so the loop below polls until the one at 4000 ms
        // exists.
        manager.CreateThumbnails(movie);
        // Thumbnails every second up to 9 s; 4400 ms maps to the one at 4000 once it is made.
        ThumbnailInfo info = null;
        var clock = Stopwatch.StartNew();
        // Gives up after 30 s; info can still be null here, and the asserts then fail.
        while ((null == info || 4000 != info.Pos) && clock.ElapsedMilliseconds < 30000)
        {
            System.Threading.Thread.Sleep(100);
            info = manager.GetThumbnail(4400);
        }
        Assert.Equal(4000, info.Pos);
        // Fit into 160 x 90: scale 90 / 240 = 0.375 gives 120 x 90, centred at left (160 - 120) /
        // 2 = 20.
        Assert.Equal(new System.Drawing.Size(160, 90), info.Thumbnail.Size);
        // 320x240 becomes 120x90 drawn at left 20, black on both sides.
        Assert.Equal(Color.FromArgb(0, 0, 0), info.Thumbnail.GetPixel(10, 45));
        Assert.Equal(Color.FromArgb(0, 0, 0), info.Thumbnail.GetPixel(150, 45));
        // Blue 100 from frame 20, with 90 to 110 allowed for MJPEG loss.
        Assert.InRange(info.Thumbnail.GetPixel(80, 45).B, 90, 110);
    }

    [Fact]
    public void HotKeyReadsWritesAndLabelsItsKeys()
    {
        // Here the first and third fields set Ctrl and Alt, and 65 is the key code of A.
        var hotKey = new HotKeyData("1,0,1,65");
        Assert.Equal("1,0,1,65", hotKey.GetHotKeyString());
        Assert.Equal("Ctrl + Alt + A", hotKey.GetHotKeyViewString());
        // 999 is outside ValidKeyMap: the modifiers change, the key stays.
        hotKey.ApplyHotKeyString("0,1,0,999");
        Assert.Equal("0,1,0,65", hotKey.GetHotKeyString());
        Assert.Equal("PageDown", new HotKeyData("0,0,0,34").GetHotKeyViewString());
        // A zero key code shows only the modifiers.
        Assert.Equal("Ctrl", new HotKeyData("1,0,0,0").GetHotKeyViewString());
    }

    [Fact]
    public void RunRaisesOnlyWhenSubscribedAndDeliversTheValue()
    {
        EventHandler<GenericEventArgs<int>> handler = null;
        // Calling Run on a null handler must return without throwing.
        handler.Run(this, 5);
        object sender = null;
        int value = 0;
        handler += (s, e) => { sender = s; value = e.Value; };
        handler.Run(this, 5);
        Assert.Same(this, sender);
        Assert.Equal(5, value);
    }
}
