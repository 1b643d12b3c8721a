/*
 * Drives the Webcam Server's main window, Form1, against the first video input device on the
 * machine. WebcamApp runs one Form1 for the whole test class on a dedicated STA thread with its
 * own message loop. Tests reach private controls and click handlers by reflection and run them on
 * that thread through Ui, which rethrows assertion failures on the test thread. Camera state is
 * read back through DirectShowLib to confirm what the form set. The last test sends remote
 * commands over TCP with calutil and passes the captured frame on to a SnakeServer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using Webcam;
using Xunit;

// The Webcam Server for the tests, run as Program runs it: Form1 on a UI thread of its own,
// closed when the tests are done.
public class WebcamApp : IDisposable
{
    /// <summary>
    /// Static so every test reaches the one form; it is set in the Shown handler before the
    /// constructor returns.
    /// </summary>
    public static Form1 Form;
    // What the window showed when it opened.
    public static string[] Opened;

    public WebcamApp()
    {
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread ui = new Thread(() =>
        {
            Form1 form = new Form1();
            form.Shown += (s, e) =>
            {
                // Read in Shown, before any test changes them: the width, height and path boxes,
                // followed by the orientation.
                Opened = new[] { "textBox1", "textBox2", "textBoxpath" }.Select(n => ((TextBox)typeof(Form1).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text)
                    .Concat(new[] { form.orientation.ToString() }).ToArray();
                Form = form;
                shown.Set();
            };
            System.Windows.Forms.Application.Run(form);
        });
        // A background thread cannot keep the test process alive. STA is required for WinForms UI
        // and its dialogs.
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Blocks until Shown has run, so Form and Opened are set before any test uses the fixture.
        shown.WaitOne();
    }

    public void Dispose()
    {
        // Close runs on the form's own thread, which ends Application.Run there.
        Form.Invoke(new Action(Form.Close));
    }
}

public class WebcamTests : IClassFixture<WebcamApp>
{
    static Form1 App
    {
        get { return WebcamApp.Form; }
    }

    static void Ui(Action action)
    {
        // Invoke runs the action synchronously on the UI thread and rethrows its exception here,
        // so asserts inside it still fail the test.
        App.Invoke(action);
    }

    static T Control<T>(string name)
    {
        return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
    }

    static void Click(string handler)
    {
        // Handlers are invoked directly with a null sender, bypassing the controls' events.
        typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App, new object[] { null, EventArgs.Empty });
    }

    static void Start(int width, int height)
    {
        // The size is typed into the first two boxes before button3 starts the camera.
        Control<TextBox>("textBox1").Text = width.ToString();
        Control<TextBox>("textBox2").Text = height.ToString();
        Click("button3_Click");
    }

    static CameraDevice Camera
    {
        // The first video input device DirectShow reports, queried apart from the form.
        get { return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice)[0].Mon; }
    }

    static void AssertDevice(Enum property, int value, bool auto)
    {
        int actual;
        bool actualAuto;
        if (property is CameraControlProperty)
        {
            CameraControlFlags flags;
            Camera.Get((CameraControlProperty)property, out actual, out flags);
            actualAuto = flags == CameraControlFlags.Auto;
        }
        else
        {
            VideoProcAmpFlags flags;
            Camera.Get((VideoProcAmpProperty)property, out actual, out flags);
            actualAuto = flags == VideoProcAmpFlags.Auto;
        }
        Assert.Equal(value, actual);
        Assert.Equal(auto, actualAuto);
    }

    static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "webcam_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void WebcamServer_StartShowsTheConfiguredSettingsAndListens()
    {
        Assert.Equal("Webcam Server", App.Text);
        Assert.Equal(new[] { "640", "480", "/tmp", "0" }, WebcamApp.Opened);
        Assert.True(SnakesTests.WaitForListener(6001, 10));
    }

    [Fact]
    public void Camera_StartsAndStopsAtTwoResolutions()
    {
        Ui(() =>
        {
            foreach (Size size in new[] { new Size(320, 240), new Size(640, 480) })
            {
                // Each size must open as device 0 with a header of that size and a
                // four-bytes-per-pixel buffer, 320 · 240 · 4 = 307200 at the first size. button7
                // closes it again and leaves devid at -1.
                Start(size.Width, size.Height);
                Assert.Equal(0, App.devid);
                Assert.Equal(size, new Size(App.Bitmap_Info_header.Width, App.Bitmap_Info_header.Height));
                Assert.Equal(size.Width * size.Height * 4, App.buffersize);
                // textBox4 and textBox3 show 1280 and 720 whatever size was requested.
                Assert.Equal("1280", Control<TextBox>("textBox4").Text);
                Assert.Equal("720", Control<TextBox>("textBox3").Text);
                Click("button7_Click");
                Assert.Equal(-1, App.devid);
            }
            string name = App.devname;
            // A device name no camera has makes button3 open nothing. The real name is restored at
            // once because later tests share the form.
            App.devname = "No Such Camera";
            Click("button3_Click");
            App.devname = name;
            Assert.Equal(-1, App.devid);
        });
    }

    [Fact]
    public void CaptureFrame_SavesBildJpgAndShowsIt()
    {
        string dir = TempDir();
        string bild = Path.Combine(dir, "Bild.jpg");
        Ui(() =>
        {
            Control<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath = dir;
            Start(320, 240);
            // button6 captures into Bild.jpg in the dialog's path at the started size and shows
            // the same frame object in pictureBox2.
            Click("button6_Click");
            using (Bitmap saved = new Bitmap(bild))
                Assert.Equal(new Size(320, 240), saved.Size);
            Assert.Same(App.frame, Control<PictureBox>("pictureBox2").Image);

            File.Delete(bild);
            // Once disconnected, Capture returns 2 and writes nothing, so the deleted file stays
            // gone.
            App.DisconnectWebcam();
            Assert.Equal(2, App.Capture());
            Assert.False(File.Exists(bild));
        });
    }

    [Theory]
    [InlineData(0, false, false)]
    [InlineData(1, true, false)]
    [InlineData(2, false, true)]
    [InlineData(3, true, true)]
    public void Capture_TurnsTheFrameAsTheOrientationSays(int orientation, bool markRight, bool markBottom)
    {
        string dir = TempDir();
        Ui(() =>
        {
            Control<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath = dir;
            // Per the InlineData cases, index 0 leaves the mark top-left, 1 moves it right, 2
            // moves it to the bottom and 3 moves it to both.
            Control<ComboBox>("comboBoxOrientation").SelectedIndex = orientation;
            Start(320, 240);
            Assert.Equal(0, App.Capture());
            // Reset to 0 so later tests on the shared form capture unturned frames.
            Control<ComboBox>("comboBoxOrientation").SelectedIndex = 0;
        });
        using (Bitmap saved = new Bitmap(Path.Combine(dir, "Bild.jpg")))
        {
            // The camera's mark lies in the top-left corner of the scene.
            foreach (bool right in new[] { false, true })
                foreach (bool bottom in new[] { false, true })
                {
                    // Samples 5 pixels in from each corner of the 320x240 image; only the corner
                    // where the mark should land may have red above 150.
                    Color corner = saved.GetPixel(right ? 315 : 5, bottom ? 235 : 5);
                    Assert.Equal(right == markRight && bottom == markBottom, corner.R > 150);
                }
        }
    }

    // Opens the folder dialog with the "..." button, picks Personal when asked and presses the button.
    static void ChooseFolder(string button, bool personal)
    {
        // BeginInvoke keeps the modal dialog from blocking this thread, which then polls for up to
        // 10 s for a visible form other than the main window.
        App.BeginInvoke(new Action(() => Click("button5_Click")));
        Form dialog = null;
        for (int i = 0; i < 100 && dialog == null; i++)
        {
            Thread.Sleep(100);
            Ui(() => dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != App && f.Visible));
        }
        Assert.NotNull(dialog);
        Ui(() =>
        {
            Func<Control, Control[]> all = null;
            // Recursive walk over the dialog's whole control tree.
            all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all)).ToArray();
            TreeView tree = all(dialog).OfType<TreeView>().First();
            if (personal)
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
            all(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
        });
        // Waits up to 5 s for the dialog to close.
        for (int i = 0; i < 50 && dialog.Visible; i++)
            Thread.Sleep(100);
    }

    [Fact]
    public void DotsButton_ChoosesTheCapturePath()
    {
        ChooseFolder("OK", true);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        string path = null;
        // The path box is updated after the dialog returns, so it is polled for up to 5 s for the
        // home folder.
        for (int i = 0; i < 50 && path != home; i++)
        {
            Thread.Sleep(100);
            Ui(() => path = Control<TextBox>("textBoxpath").Text);
        }
        Ui(() =>
        {
            Assert.Equal(home, Control<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath);
        });
        Assert.Equal(home, path);

        // Cancel keeps the folder shown.
        ChooseFolder("Cancel", false);
        Ui(() =>
        {
            Assert.Equal(home, Control<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath);
            Assert.Equal(home, Control<TextBox>("textBoxpath").Text);
        });
    }

    [Fact]
    public void SlidersAndAutoBoxes_SetTheDevice()
    {
        Ui(() =>
        {
            Start(320, 240);
            TrackBar exposure = Control<TrackBar>("trackBar2");
            // Exposure maps one to one here: -8 on the slider sets -8 on the device, as manual.
            exposure.Value = -8;
            Click("trackBar2_Scroll");
            AssertDevice(CameraControlProperty.Exposure, -8, false);
            Assert.Equal("-8", Control<TextBox>("textBoxExposure").Text);
            Control<CheckBox>("checkBox1").Checked = true;
            // Checking auto lets the device report -6 with the Auto flag and disables the slider.
            // Unchecking keeps -6, but as manual, and moves the slider to it.
            AssertDevice(CameraControlProperty.Exposure, -6, true);
            Assert.False(exposure.Enabled);
            Control<CheckBox>("checkBox1").Checked = false;
            AssertDevice(CameraControlProperty.Exposure, -6, false);
            Assert.Equal(-6, exposure.Value);
            Assert.True(exposure.Enabled);

            Control<TrackBar>("trackBar3").Value = 20;
            Click("trackBar3_Scroll");
            // Focus slider 20 sets device 100, five units per step.
            AssertDevice(CameraControlProperty.Focus, 100, false);
            Assert.Equal("100", Control<TextBox>("textBoxFocus").Text);

            Control<TrackBar>("trackBar7").Value = 10;
            Click("trackBar7_Scroll");
            // White balance slider 10 sets 500, so 50 per step. Auto leaves 4500 on the device,
            // which the slider shows as 4500 / 50 = 90 once auto is off.
            AssertDevice(VideoProcAmpProperty.WhiteBalance, 500, false);
            Assert.Equal("500", Control<TextBox>("textBoxWhiteBalance").Text);
            Control<CheckBox>("checkBoxAutoWhiteBalance").Checked = true;
            AssertDevice(VideoProcAmpProperty.WhiteBalance, 4500, true);
            Control<CheckBox>("checkBoxAutoWhiteBalance").Checked = false;
            Assert.Equal(90, Control<TrackBar>("trackBar7").Value);

            Control<TrackBar>("trackBar12").Value = -5;
            Click("trackBar12_Scroll");
            AssertDevice(VideoProcAmpProperty.Sharpness, -5, false);
        });
    }

    [Fact]
    public void AutoCommands_RunForTheConfiguredTimeThenLock()
    {
        Ui(() =>
        {
            Start(320, 240);
            // Manual starting values that differ from what the auto commands settle on, so the
            // final asserts show that each command ran.
            Camera.Set(CameraControlProperty.Exposure, -9, CameraControlFlags.Manual);
            Camera.Set(CameraControlProperty.Focus, 50, CameraControlFlags.Manual);
            Camera.Set(VideoProcAmpProperty.WhiteBalance, 3000, VideoProcAmpFlags.Manual);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(0, App.Exposure());
            Assert.Equal(0, App.Focus());
            Assert.Equal(0, App.WhiteBalance());
            // Each command lets auto run for at least 500 ms before locking, so the three together
            // take 1500 ms or more.
            Assert.True(watch.ElapsedMilliseconds >= 3 * 500);
            // Afterwards the values auto chose are kept with the Manual flag and shown in the text
            // boxes.
            AssertDevice(CameraControlProperty.Exposure, -6, false);
            AssertDevice(CameraControlProperty.Focus, 100, false);
            AssertDevice(VideoProcAmpProperty.WhiteBalance, 4500, false);
            Assert.Equal("-6", Control<TextBox>("textBoxExposure").Text);
            Assert.Equal("100", Control<TextBox>("textBoxFocus").Text);
            Assert.Equal("4500", Control<TextBox>("textBoxWhiteBalance").Text);

            App.DisconnectWebcam();
            // Once disconnected, each command returns 2.
            Assert.Equal(2, App.Exposure());
            Assert.Equal(2, App.Focus());
            Assert.Equal(2, App.WhiteBalance());
        });
    }

    [Theory]
    [InlineData(-12)]
    [InlineData(0)]
    public void SwExposure_SettlesInsideTheBand(int start)
    {
        Ui(() =>
        {
            Start(320, 240);
            Camera.Set(CameraControlProperty.Exposure, start, CameraControlFlags.Manual);
            // Starting from -12 or from 0, the software exposure loop must end with the mean shown
            // in textBoxMean between 96 and 138.
            Assert.Equal(0, App.SW_Exposure());
            Assert.InRange(int.Parse(Control<TextBox>("textBoxMean").Text), 96, 138);
        });
    }

    [Fact]
    public void SwExposure_StopsAtTheRangeEnd()
    {
        Ui(() =>
        {
            Start(320, 240);
            App.Exposuremax = -10;
            // A step of 2 puts the slider at half the device value.
            App.Exposurestep = 2;
            // From -12 the loop climbs but stops at Exposuremax -10. The slider shows -10 / 2 =
            // -5, and the image stays below the band's lower bound of 96.
            Camera.Set(CameraControlProperty.Exposure, -12, CameraControlFlags.Manual);
            App.SW_Exposure();
            AssertDevice(CameraControlProperty.Exposure, -10, false);
            Assert.Equal(-5, Control<TrackBar>("trackBar2").Value);
            Assert.True(int.Parse(Control<TextBox>("textBoxMean").Text) < 96);
            App.DisconnectWebcam();
            Assert.Equal(2, App.SW_Exposure());
        });
    }

    [Fact]
    public void ComputeHistogram_CountsEachPixelInItsTruncatedLumaBin()
    {
        Bitmap img = new Bitmap(3, 2);
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 2; y++)
                img.SetPixel(x, y, Color.Black);
        // With luma weights 0.299, 0.587 and 0.114, (200, 100, 50) gives 59.8 + 58.7 + 5.7 =
        // 124.2, so bin 124. (0, 0, 100) gives 11.4, so bin 11. The four black pixels land in bin
        // 0.
        img.SetPixel(1, 1, Color.FromArgb(200, 100, 50));
        img.SetPixel(2, 0, Color.FromArgb(0, 0, 100));
        int[] bins = App.computeHistogram(img);
        Assert.Equal(4, bins[0]);
        Assert.Equal(1, bins[124]);
        Assert.Equal(1, bins[11]);
        Assert.Equal(6, bins.Sum());
    }

    [Fact]
    public void CommandLoop_RunsOneQueuedCommandPerTickInItsOrder()
    {
        Ui(() =>
        {
            App.DisconnectWebcam();
            // All six command flags are set with the camera disconnected; each tick must clear
            // exactly one, or Single throws.
            App.doCapture = App.doExposure = App.doFocus = App.doInit = App.doDisconnect = App.doWhiteBalance = true;
            string order = "";
            for (int tick = 0; tick < 6; tick++)
            {
                // Reset before each tick, so a -1 in the record means that tick did not set a
                // status.
                App.ReturnStatus = -1;
                bool[] before = { App.doCapture, App.doExposure, App.doFocus, App.doInit, App.doDisconnect, App.doWhiteBalance };
                Click("timer_CommandLoop_Tick");
                bool[] after = { App.doCapture, App.doExposure, App.doFocus, App.doInit, App.doDisconnect, App.doWhiteBalance };
                int ran = Enumerable.Range(0, 6).Single(i => before[i] != after[i]);
                // Each entry holds the command letter, its status, and + or - for connected. The
                // expected order is capture, exposure, focus, init, disconnect, white balance, and
                // only init leaves the camera connected.
                order += "CEFIDW"[ran] + App.ReturnStatus.ToString() + (App.devid == -1 ? "-" : "+") + " ";
                Assert.False(App.inProgress);
            }
            Assert.Equal("C2- E2- F2- I-1+ D-1- W2- ", order);
        });
    }

    [Fact]
    public void MainLoop_RunsTheRemoteCommands()
    {
        string dir = TempDir();
        Ui(() =>
        {
            App.DisconnectWebcam();
            Control<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath = dir;
            App.ImgWidth = 640;
            App.ImgHeight = 480;
        });
        // Each command is one calutil call to the form's listener on 6001, which replies "status:
        // " followed by the code.
        Func<string, string> command = c => SnakesTests.Calutil("127.0.0.1", "6001", "webcam", c).Trim();
        // capture before init returns 2 because the camera is disconnected; exposure after
        // disconnect returns 2 again.
        Assert.Equal("status: 2", command("capture"));
        Assert.Equal("status: 0", command("init"));
        Assert.Equal("status: 0", command("exposure"));
        Assert.Equal("status: 0", command("focus"));
        Assert.Equal("status: 0", command("whitebalance"));
        Assert.Equal("status: 0", command("1"));
        Assert.Equal("status: 0", command("disconnect"));
        Assert.Equal("status: 2", command("exposure"));

        // The captured frame goes on to the snake server.
        int port = SnakesTests.FreePort();
        new SnakeServer("127.0.0.1", port, new Panel(), new PictureBox(), new RichTextBox()).Start();
        Assert.True(SnakesTests.WaitForListener(port, 10));
        string contours = SnakesTests.Calutil("127.0.0.1", port.ToString(), "snake", Path.Combine(dir, "Bild.jpg"));
        // Substring(6) skips the "outer:" prefix of the first reply line. The traced outline's
        // bounds in the camera frame must fall within the given ranges.
        int[] outer = contours.Split('\n')[0].Substring(6).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        Assert.InRange(outer.Where((v, i) => i % 2 == 0).Min(), 104, 114);
        Assert.InRange(outer.Where((v, i) => i % 2 == 1).Min(), 94, 100);
        Assert.InRange(outer.Where((v, i) => i % 2 == 1).Max(), 380, 386);
    }
}
