/*
 * Exercises the contour-extraction tools both as whole programs and in their parts. net2serial and
 * calutil are started as processes. A SnakeServer runs in-process and is queried over TCP through
 * calutil. Region growing, morphology, contour tracing, grayscale conversion, the worker-thread
 * base classes and native string marshaling are driven directly. FreePort and WaitForListener pair
 * up so a test picks an unused loopback port and then polls it until a server accepts. Wall draws
 * the synthetic image, and Points with Bounds reduce calutil's text or a contour to a rectangle to
 * compare with the drawn shapes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using msclr.interop;
using Snakes.ImageHandling;
using Xunit;

public class SnakesTests
{
    /// <summary>
    /// Directory of the test assembly; calutil and net2serial.exe are looked up there.
    /// </summary>
    internal static readonly string BinDir = Path.GetDirectoryName(typeof(SnakesTests).Assembly.Location);

    internal static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port; the listener is stopped at once so the
        // server under test can bind that same port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static bool WaitForListener(int port, int seconds)
    {
        // Polls five times a second: seconds * 5 attempts with a 200 ms pause after each refused
        // connect, so WaitForListener(port, 10) gives up after about 10 s. A successful connect is
        // closed again by the using block and reports true.
        for (int i = 0; i < seconds * 5; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        return false;
    }

    internal static string Calutil(params string[] args)
    {
        // Arguments are joined with single spaces, so each one must be free of spaces to arrive as
        // a single argument.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(BinDir, "calutil"), string.Join(" ", args));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process p = Process.Start(info))
        {
            // Standard output is read to the end before WaitForExit, since waiting first could
            // stall once the child fills the redirected pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    // A bright quadrilateral (left half 200, right half 230) on a dark ground, optionally with a
    // dark hole; the rows 0..h-1 and columns 0..w-1.
    static Bitmap Wall(bool hole, PixelFormat format = PixelFormat.Format24bppRgb)
    {
        Bitmap bmp = new Bitmap(200, 150, format);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(30, 30, 30));
            // The polygon covers x 40..160 and y 30..120 in gray 200; the rectangle then repaints
            // columns 120..160 and rows 30..120 in 230, giving two halves that differ by 30.
            g.FillPolygon(new SolidBrush(Color.FromArgb(200, 200, 200)), new[] { new Point(40, 30), new Point(160, 30), new Point(160, 120), new Point(40, 120) });
            g.FillRectangle(new SolidBrush(Color.FromArgb(230, 230, 230)), 120, 30, 41, 91);
            // The hole covers columns 60..79 and rows 50..69 in the ground colour, so its contour
            // runs through the bright pixels at 59 and 80, the Rectangle(59, 49, 21, 21) the tests
            // expect.
            if (hole)
                g.FillRectangle(new SolidBrush(Color.FromArgb(30, 30, 30)), 60, 50, 20, 20);
        }
        return bmp;
    }

    static Rectangle Bounds(int[] xy)
    {
        // xy alternates x and y, so even indices are x and odd ones y. FromLTRB makes the width
        // the distance between the extremes: points from 40 to 160 give width 120, not 121.
        int[] xs = xy.Where((v, i) => i % 2 == 0).ToArray();
        int[] ys = xy.Where((v, i) => i % 2 == 1).ToArray();
        return Rectangle.FromLTRB(xs.Min(), ys.Min(), xs.Max(), ys.Max());
    }

    static int[] Points(string output, string name)
    {
        // First throws when no line starts with the name and a colon; a line with nothing after
        // the colon yields an empty array, which is how an image without a hole shows in the inner
        // line.
        string line = output.Split('\n').First(l => l.StartsWith(name + ":"));
        // Spaces and commas both split, so "x,y x,y" becomes the flat x, y, x, y list that Bounds
        // expects.
        return line.Substring(name.Length + 1).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    }

    static Rectangle Bounds(WallContour contour)
    {
        return Bounds(contour.points.SelectMany(p => new[] { p.X, p.Y }).ToArray());
    }

    [Fact]
    public void Net2serial_ListensOnlyInVRWallMode()
    {
        // Each run gets a fresh working directory so that net2serial reads this config.cfg; the
        // server port in it is the free port polled below.
        string dir = Path.Combine(Path.GetTempPath(), "n2s_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        int port = FreePort();
        File.WriteAllText(Path.Combine(dir, "config.cfg"), "SnakeServerIP=127.0.0.1\nSnakeServerPort=" + port + "\nBeamerIP=127.0.0.1\n");
        foreach (string mode in new[] { "/VRWall_ON", "" })
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "net2serial.exe") + "\" " + mode);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            using (Process p = Process.Start(info))
            {
                // Without the switch no listener is expected, so only 4 s are spent confirming its
                // absence; with /VRWall_ON, up to 30 s are allowed for start-up.
                bool listening = WaitForListener(port, mode == "" ? 4 : 30);
                // HasExited is read before Kill, so the test checks that the program keeps running
                // in both modes, not only when it listens.
                bool running = !p.HasExited;
                p.Kill();
                p.WaitForExit();
                Assert.True(running);
                Assert.Equal(mode != "", listening);
            }
        }
    }

    [Fact]
    public void SnakeServer_AnswersWithOuterAndInnerContours()
    {
        int port = FreePort();
        Panel panel = new Panel();
        PictureBox pictureBox = new PictureBox();
        RichTextBox textBox = new RichTextBox();
        // The server gets its own controls, which the test inspects at the end for the log text
        // and the last image.
        new SnakeServer("127.0.0.1", port, panel, pictureBox, textBox).Start();
        Assert.True(WaitForListener(port, 10));
        string quad = Path.Combine(Path.GetTempPath(), "quad.png");
        string hole = Path.Combine(Path.GetTempPath(), "hole.png");
        Wall(false).Save(quad, ImageFormat.Png);
        Wall(true).Save(hole, ImageFormat.Png);

        // Each call is a client that connects and leaves again.
        string first = Calutil("127.0.0.1", port.ToString(), "snake", quad);
        // With the default settings the 230 half is grown too, so the outer contour spans columns
        // 40..160 and rows 30..120.
        Assert.Equal(new Rectangle(40, 30, 120, 90), Bounds(Points(first, "outer")));
        Assert.Empty(Points(first, "inner"));

        string second = Calutil("127.0.0.1", port.ToString(), "snake", hole);
        Assert.Equal(new Rectangle(40, 30, 120, 90), Bounds(Points(second, "outer")));
        Assert.Equal(new Rectangle(59, 49, 21, 21), Bounds(Points(second, "inner")));

        // With tolerance 0 only the left half, where the seed lies, is grown.
        string strict = Calutil("127.0.0.1", port.ToString(), "snake", quad, "tolerance=0", "morphologicaloperations=0");
        // Width 79 and height 89 put the right and bottom edges at 119: without the brighter
        // strip, the region ends before column 120 and row 120.
        Assert.Equal(new Rectangle(40, 30, 79, 89), Bounds(Points(strict, "outer")));

        // Log entries can arrive after calutil returns, so the test waits up to 5 s for the last
        // request's entry, which names quad.png, before checking for the earlier hole.png one.
        for (int i = 0; i < 50 && !textBox.Text.Contains("quad.png: "); i++)
            Thread.Sleep(100);
        Assert.Contains("hole.png: ", textBox.Text);
        Assert.NotNull(pictureBox.Image);
    }

    [Fact]
    public void SnakeServer_ShowingTheSameImageAgainKeepsItUsable()
    {
        PictureBox pictureBox = new PictureBox();
        // CreateControl gives the picture box a handle, so an update posted from another thread
        // can be processed by the DoEvents loop below.
        pictureBox.CreateControl();
        SnakeServer server = new SnakeServer("127.0.0.1", FreePort(), new Panel(), pictureBox, new RichTextBox());
        // UpdateGUI(Bitmap) is private, so it is found by reflection with its exact parameter
        // list.
        MethodInfo update = typeof(SnakeServer).GetMethod("UpdateGUI", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Bitmap) }, null);
        Bitmap shown = new Bitmap(4, 3);
        // The same bitmap is shown twice; the final check reads Width, which fails on a disposed
        // Bitmap, so showing an image in place of itself must not dispose it.
        for (int i = 0; i < 2; i++)
        {
            // From a worker thread, as the server loop calls it.
            Thread worker = new Thread(() => update.Invoke(server, new object[] { shown }));
            worker.Start();
            worker.Join();
            for (int j = 0; j < 50 && pictureBox.Image != shown; j++)
                Application.DoEvents();
        }
        Application.DoEvents();
        Assert.Same(shown, pictureBox.Image);
        Assert.Equal(4, pictureBox.Image.Width);
    }

    static SnakeInitializationByRegionGrowing Grow(Bitmap bmp, float scale, bool thinOut, int percent)
    {
        // Tolerance 100 lets the 230 half join the seed. The seed (100, 75) is the centre of the
        // 200x150 wall, inside the left half, which is why SeedGray is 200.
        SnakeInitializationByRegionGrowing snake = new SnakeInitializationByRegionGrowing();
        snake.AssignBitmap(bmp, scale);
        snake.Tolerance = 100;
        snake.AutoThinOut = thinOut;
        snake.AutoDeletePercentalLength = percent;
        snake.PerformMorphologicalOperations = true;
        snake.StartRegionGrowing(100, 75);
        // IdleEvent is signalled once the background run has finished; results are read only after
        // it.
        Assert.True(snake.IdleEvent.WaitOne(10000, false));
        return snake;
    }

    [Fact]
    public void RegionGrowing_ExtractsOuterAndInnerContours()
    {
        using (SnakeInitializationByRegionGrowing snake = Grow(Wall(true), 1, false, 10))
        {
            Assert.Equal(200, snake.SeedGray);
            Assert.Equal(2, snake.ExtractedSnakes.Count);
            Assert.Equal(new Rectangle(40, 30, 120, 90), Bounds(snake.c_outer));
            Assert.Equal(new Rectangle(59, 49, 21, 21), Bounds(snake.c_inner));
        }
    }

    [Fact]
    public void RegionGrowing_DisposeWaitsForTheRunBeforeReleasingTheMask()
    {
        // A 1200x1200 white image with morphology on keeps the run busy, so 200 ms later IdleEvent
        // is still unset and Dispose is called mid-run.
        Bitmap large = new Bitmap(1200, 1200, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(large))
            g.Clear(Color.White);
        SnakeInitializationByRegionGrowing snake = new SnakeInitializationByRegionGrowing();
        snake.AssignBitmap(large, 1);
        snake.PerformMorphologicalOperations = true;
        snake.StartRegionGrowing(600, 600);
        Thread.Sleep(200);
        Assert.False(snake.IdleEvent.WaitOne(0, false));
        snake.Dispose();
        // One contour afterwards shows that Dispose waited for the run to finish and store its
        // result.
        Assert.Single(snake.ExtractedSnakes);
    }

    class CountingThread : CustomThread
    {
        /// <summary>
        /// Incremented with Interlocked because Execute runs on the worker thread while the test
        /// thread reads Runs.
        /// </summary>
        public int Runs;
        public CountingThread() : base("test") { }
        protected override void Execute()
        {
            Interlocked.Increment(ref Runs);
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void CustomThread_DisposeEndsAContinuousRun()
    {
        CountingThread worker = new CountingThread();
        // In Continously mode Execute is called repeatedly until stopped; three counted runs show
        // the loop is going before Dispose.
        worker.RunMode = CustomThread.RunModeType.Continously;
        worker.StartExecution();
        while (worker.Runs < 3)
            Thread.Sleep(5);
        // Dispose runs on its own thread, so a hang fails the 5 s Join instead of blocking the
        // test.
        Thread disposer = new Thread(worker.Dispose);
        disposer.Start();
        Assert.True(disposer.Join(5000));
    }

    [Fact]
    public void RegionGrowing_MapsPointsBackByScale()
    {
        // The wall is shrunk to half size and passed with scale 0.5; contour points must come back
        // in full-size coordinates, within 2 pixels of 40 and 160.
        Bitmap half = new Bitmap(Wall(false), 100, 75);
        using (SnakeInitializationByRegionGrowing snake = Grow(half, 0.5f, false, 10))
        {
            Rectangle bounds = Bounds(snake.c_outer);
            Assert.InRange(bounds.Left, 38, 42);
            Assert.InRange(bounds.Right, 158, 162);
        }
    }

    [Fact]
    public void AutoThinOut_LeavesOutShortContoursOnlyWhenSet()
    {
        // The hole's contour is about a fifth of the outer one.
        using (SnakeInitializationByRegionGrowing snake = Grow(Wall(true), 1, true, 50))
        {
            // At 50 percent the hole's contour, about 84 pixels against the outer's 2 · (120 + 90)
            // = 420, falls below the threshold and leaves ExtractedSnakes, while c_inner still
            // holds it.
            Assert.Single(snake.ExtractedSnakes);
            Assert.Equal(new Rectangle(59, 49, 21, 21), Bounds(snake.c_inner));
        }
        // At 10 percent the same contour, near 20 percent of the outer one, is kept.
        using (SnakeInitializationByRegionGrowing snake = Grow(Wall(true), 1, true, 10))
            Assert.Equal(2, snake.ExtractedSnakes.Count);
    }

    [Fact]
    public void BeamerIpDialog_CancelKeepsTheIpAndOkTakesTheInput()
    {
        // Cancel keeps the IP; OK takes the input without leading zeros, and groups of fewer than
        // three digits leave mask positions empty.
        foreach (string[] step in new[] { new[] { "010000001005", "buttonCancel_Click", "12.52.48.28" }, new[] { "010000001005", "buttonOK_Click", "10.0.1.5" }, new[] { "10 0  1  5", "buttonOK_Click", "10.0.1.5" } })
        {
            using (net2serial.IPrequestForm dialog = new net2serial.IPrequestForm("12.52.48.28"))
            {
                MaskedTextBox box = (MaskedTextBox)typeof(net2serial.IPrequestForm).GetField("maskedTextBoxBeamerIP", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                // The dialog pads each group of the given IP to three digits in its mask.
                Assert.Equal("012.052.048.028", box.Text);
                box.Text = step[0];
                // The handlers are private and take (sender, EventArgs); a null sender is passed.
                typeof(net2serial.IPrequestForm).GetMethod(step[1], BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, EventArgs.Empty });
                Assert.Equal(step[2], dialog.IP);
            }
        }
    }

    class CountingControlThread : CustomControlThread
    {
        /// <summary>
        /// Counted the same way as in CountingThread, but on the control-based worker.
        /// </summary>
        public int Runs;
        public CountingControlThread() : base("test") { }
        protected override void Execute()
        {
            Interlocked.Increment(ref Runs);
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void CustomControlThread_RaisesEventsOnTheControlThread()
    {
        string events = "";
        using (CountingControlThread worker = new CountingControlThread())
        {
            // CreateControl makes the handle on this thread. Each handler records S, O or E when
            // called on this thread, and x on any other.
            worker.CreateControl();
            int uiThread = Thread.CurrentThread.ManagedThreadId;
            EventHandler record = null;
            worker.ExecutionStarted += (s, e) => events += Thread.CurrentThread.ManagedThreadId == uiThread ? "S" : "x";
            worker.OneExecutionComplete += record = (s, e) => events += Thread.CurrentThread.ManagedThreadId == uiThread ? "O" : "x";
            worker.ExecutionStopped += (s, e) => events += Thread.CurrentThread.ManagedThreadId == uiThread ? "E" : "x";

            worker.StartExecution();
            // Messages are pumped until the worker is idle and the stop notification has been
            // recorded, since notifications reach the handlers through this thread's message loop.
            while (!worker.IdleEvent.WaitOne(10, false) || !events.EndsWith("E"))
                Application.DoEvents();
            Assert.Equal("SOE", events);

            // With OneExecutionComplete removed, a continuous run adds only S and E, however many
            // executions happen.
            worker.OneExecutionComplete -= record;
            worker.RunMode = CustomControlThread.RunModeType.Continously;
            worker.StartExecution();
            while (worker.Runs < 5)
                Application.DoEvents();
            // StopExecution ends the continuous run; at least five executions ran, yet only one S
            // and one E are added.
            worker.StopExecution();
            while (!worker.IdleEvent.WaitOne(10, false) || !events.EndsWith("E"))
                Application.DoEvents();
            Assert.Equal("SOESE", events);
            Assert.True(worker.Runs >= 5);

            // Disposed on this thread during a run, whose notifications wait for this thread.
            int runs = worker.Runs;
            // Leaving the using block disposes the worker while this run is active; the final
            // string shows its start and stop notifications still reached this thread.
            worker.StartExecution();
            while (worker.Runs == runs)
                Application.DoEvents();
        }
        Assert.Equal("SOESESE", events);
    }

    [Theory]
    [InlineData(PixelFormat.Format24bppRgb, 255, 140)]
    [InlineData(PixelFormat.Format32bppArgb, 255, 140)]
    [InlineData(PixelFormat.Format32bppArgb, 128, 70)]
    public void Grayscale_WeightsChannelsAndScalesByAlpha(PixelFormat format, int alpha, int expected)
    {
        Bitmap bmp = new Bitmap(3, 2, format);
        // Only pixel (1, 1) is set. The expected 140 equals (100, 150, 200) weighted 0.299, 0.587,
        // 0.114, that is 29.9 + 88.05 + 22.8 = 140.75, truncated. At alpha 128 that gives 140.75 ·
        // 128 / 255 ≈ 70.65, truncated to 70.
        bmp.SetPixel(1, 1, Color.FromArgb(alpha, 100, 150, 200));
        Bitmap gray = Module1.ConvertColorBitmapToGrayscaleBitmap(bmp);
        Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
        BitmapData data = gray.LockBits(new Rectangle(0, 0, 3, 2), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        // In 8bpp data, pixel (1, 1) lies Stride + 1 bytes after Scan0, because rows are padded to
        // the stride.
        byte value = System.Runtime.InteropServices.Marshal.ReadByte(data.Scan0, data.Stride + 1);
        gray.UnlockBits(data);
        Assert.Equal(expected, value);
    }

    [Fact]
    public void Grayscale_UnsupportedFormatThrows()
    {
        // A 16bpp RGB565 bitmap is a format the converter rejects with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Module1.ConvertColorBitmapToGrayscaleBitmap(new Bitmap(4, 4, PixelFormat.Format16bppRgb565)));
    }

    static BinaryBitmap Mask(int width, int height, params Rectangle[] areas)
    {
        // Lock comes before Clear, SetBit and CheckBit, and Unlock after them; both helpers keep
        // that pairing. Each rectangle sets pixels from Left/Top up to, but not including,
        // Right/Bottom.
        BinaryBitmap mask = new BinaryBitmap(width, height);
        mask.Lock();
        mask.Clear(0);
        foreach (Rectangle r in areas)
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    mask.SetBit(x, y);
        mask.Unlock();
        return mask;
    }

    static bool Bit(BinaryBitmap mask, int x, int y)
    {
        mask.Lock();
        bool set = mask.CheckBit(x, y);
        mask.Unlock();
        return set;
    }

    [Fact]
    public void Morphology_ClosingFillsGapAndOpeningRemovesSpeck()
    {
        // Two blocks with a one-pixel gap at column 20.
        BinaryBitmap closing = Mask(48, 20, new Rectangle(5, 5, 15, 10), new Rectangle(21, 5, 15, 10));
        Assert.False(Bit(closing, 20, 9));
        closing.Closing_Ones();
        // Closing bridges the one-pixel gap between the blocks at columns 5..19 and 21..35.
        Assert.True(Bit(closing, 20, 9));

        BinaryBitmap opening = Mask(48, 20, new Rectangle(5, 5, 15, 10), new Rectangle(40, 3, 1, 1));
        // Opening removes the isolated pixel at (40, 3) but keeps the 15x10 block's inside at (10,
        // 9).
        opening.Opening_Ones();
        Assert.False(Bit(opening, 40, 3));
        Assert.True(Bit(opening, 10, 9));

        // Width 20 ends inside a byte; the border row is not visited, as at width 48.
        BinaryBitmap partial = Mask(20, 20, new Rectangle(1, 19, 1, 1));
        partial.Dilate_Ones();
        Assert.False(Bit(partial, 1, 18));
    }

    [Fact]
    public void TraceContour_EndsForPixelLineAndHole()
    {
        ContourTracer tracer = new ContourTracer();
        // A single pixel yields a one-point contour.
        tracer.AssignBitmap(Mask(10, 10, new Rectangle(4, 4, 1, 1)));
        tracer.FindContours();
        Assert.Equal(new ArrayList { new Point(4, 4) }, (ArrayList)tracer.OuterContours[0]);

        tracer = new ContourTracer();
        tracer.AssignBitmap(Mask(10, 10, new Rectangle(2, 4, 3, 1)));
        tracer.FindContours();
        // A horizontal line of three is traced out and back, repeating the middle pixel and ending
        // at the start.
        Assert.Equal(new ArrayList { new Point(2, 4), new Point(3, 4), new Point(4, 4), new Point(3, 4), new Point(2, 4) }, (ArrayList)tracer.OuterContours[0]);

        // A ring of width one around the pixel (4, 4).
        tracer = new ContourTracer();
        tracer.AssignBitmap(Mask(10, 10, new Rectangle(3, 3, 3, 1), new Rectangle(3, 5, 3, 1), new Rectangle(3, 4, 1, 1), new Rectangle(5, 4, 1, 1)));
        tracer.FindContours();
        Assert.Single(tracer.OuterContours);
        Assert.Single(tracer.InnerContours);
        // The ring's eight pixels form the outer contour and the enclosed pixel gives one inner
        // contour; MaxContourLength reports the longest, 8.
        Assert.Equal(8, ((ArrayList)tracer.OuterContours[0]).Count);
        Assert.Equal(8, tracer.MaxContourLength);
    }

    [Fact]
    public unsafe void MarshalContext_CopiesAnsiAndReleasesWithTheContext()
    {
        marshal_context context = new marshal_context();
        string text = "127.0.0.1";
        // MarshalString copies the string into a native ANSI block that the context registers in
        // its clean-up list; disposing the context frees it and empties the list.
        sbyte* copy = context.MarshalString(ref text);
        Assert.Equal(9u, Module1.strlen(copy));
        Assert.Equal(text, new string(copy));
        Assert.IsType<NativeAnsiHandle>(context._clean_up_list.First.Value);
        context.Dispose();
        // A second Dispose frees no block a second time.
        context.Dispose();
        Assert.Empty(context._clean_up_list);
        NativeAnsiHandle ansi = new NativeAnsiHandle((sbyte*)Module1.malloc(16));
        // Each handle is disposed twice as well, and the second call must not fail.
        ansi.Dispose();
        ansi.Dispose();
        char* wide;
        UnicodeStringHandle unicode = new UnicodeStringHandle(&wide, text);
        unicode.Dispose();
        unicode.Dispose();
    }
}
