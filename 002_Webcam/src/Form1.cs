/*
 * Runs a Windows Forms panel that drives a DirectShow video capture device through
 * IAMCameraControl and IAMVideoProcAmp, grabs single frames from a sample grabber buffer and saves
 * them as JPEG. The constructor loads settings from the app config, starts a worker thread and
 * enables a UI timer. That timer polls volatile do* flags, runs at most one queued action per tick
 * and stores its status code in ReturnStatus. Each method that touches the camera first checks
 * devid and does nothing while it is -1. The property methods reopen the device by indexing the
 * VideoInputDevice list with devid. The auto routines switch a property to Auto, sleep a
 * configured number of milliseconds, then pin the value the camera settled on as Manual.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using DirectShowLib;
using WIAVIDEOLib;
using Timer = System.Windows.Forms.Timer;
using System.Threading;
using System.Configuration;

namespace Webcam
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Each property handler below reassigns these from a freshly added source filter, so their
        /// value reflects whichever handler ran last.
        /// </summary>
        public IAMCameraControl m_icc;
        public IAMVideoProcAmp m_ivpa;
        /// <summary>
        /// Min/max/step triples per property. Handlers multiply a trackbar position by the step to
        /// get the device value, and divide a device value by the step to place a trackbar. For
        /// example, position -6 with step 2 gives -12, and -12 read back gives position -6. A step
        /// of zero makes those divisions throw DivideByZeroException.
        /// </summary>
        public int Focusmin;
        public int Focusmax;
        public int Focusstep;
        public int Exposuremin;
        public int Exposuremax;
        public int Exposurestep;
        public int Tiltmin;
        public int Tiltmax;
        public int Tiltstep;
        public int Irismin;
        public int Irismax;
        public int Irisstep;
        public int WBmin;
        public int WBmax;
        public int WBstep;
        public int BLmin;
        public int BLmax;
        public int BLstep;
        public int Brightmin;
        public int Brightmax;
        public int Brightstep;
        public int Contrastmin;
        public int Contrastmax;
        public int Contraststep;
        public int Saturationmin;
        public int Saturationmax;
        public int Saturationstep;
        public int Sharpnessmin;
        public int Sharpnessmax;
        public int Sharpnessstep;

        /// <summary>
        /// Result of the last action run by the command timer. 0 means success. 2 means no device,
        /// or no buffer for a capture. 1 comes from Exposure and 3 from Focus or WhiteBalance when
        /// a Get or Set call fails. Init and disconnect leave it unchanged.
        /// </summary>
        public int ReturnStatus;

        /// <summary>
        /// Request flags read by timer_CommandLoop_Tick. They are volatile so a write from another
        /// thread is seen by the next tick. Setting one queues that action, and the tick clears it.
        /// </summary>
        public volatile bool doWhiteBalance;
        public volatile bool doInit;
        public volatile bool doDisconnect;
        public volatile bool doFocus;
        public volatile bool doExposure;
        public volatile bool doCapture;
        /// <summary>
        /// True while the command tick is running an action, so the tick starts nothing else until
        /// that action finishes.
        /// </summary>
        public volatile bool inProgress;

        /// <summary>
        /// Created and started in the constructor to run MainLoop. It starts after all request
        /// flags have been cleared.
        /// </summary>
        public Thread Thread1;

        public uint calutilsock;
        public uint serversock;
        /// <summary>
        /// Index into the DsDevice list for FilterCategory.VideoInputDevice, or -1 when no camera
        /// is connected. It starts at -1, and DisconnectWebcam sets it back to -1.
        /// </summary>
        public int devid;
        /// <summary>
        /// Combo index 0..3 (Normal, Rear, Ceiling, Rear/Ceiling) that selects the RotateFlip
        /// applied in Capture. It comes from the config and is then updated by the combo box.
        /// </summary>
        public int orientation;
        public bool connected;
        public string devname;
        public string ServerIP;
        public string ServerPort;

        /// <summary>
        /// Loaded from the config key Path and copied into the folder dialog and the path text box
        /// at startup.
        /// </summary>
        public string SavePath;
        /// <summary>
        /// Requested capture size. It starts at 640x480, is overwritten by the config, and is
        /// replaced by the text boxes when Start Camera is clicked.
        /// </summary>
        public int ImgWidth;
        public int ImgHeight;

        public WIA.Device d;
        /// <summary>
        /// timer1_Tick takes a snapshot through this object on every tick.
        /// </summary>
        public WiaVideo WiaVideoObj;

        public VideoInfoHeader pVideoHeader;
        /// <summary>
        /// Milliseconds that Exposure, Focus and WhiteBalance sleep while the camera adjusts in
        /// Auto mode. Each defaults to 7000 until the config overwrites it.
        /// </summary>
        public int ExposureTime;
        public int FocusTime;
        public int WBTime;


        /// <summary>
        /// Layout of the grabbed frame. Its Width, Height and BitCount decide the stride, pixel
        /// format and flip used in Capture and Capture_wo_Save.
        /// </summary>
        public BitmapInfoHeader Bitmap_Info_header;
        public int buffersize;
        /// <summary>
        /// Unmanaged memory that GetCurrentBuffer fills, with buffersize as the byte count. While
        /// it is IntPtr.Zero both capture methods return without reading. Bitmaps built on it with
        /// the scan0 constructor use this memory in place, so a later grab changes them too.
        /// </summary>
        public IntPtr buffer;
        /// <summary>
        /// Most recent frame from Capture. It is disposed and replaced on each successful call and
        /// shown in pictureBox2.
        /// </summary>
        public Bitmap frame;

        public IBaseFilter capFilter;
        public IBaseFilter NullFilter;

        /// <summary>
        /// DirectShow graph objects. DisconnectWebcam stops the graph through pIMediaControl and
        /// disposes those that implement IDisposable.
        /// </summary>
        public ICaptureGraphBuilder2 capGraph;
        public IFilterGraph2 pIFilterGraph2;
        public ISampleGrabber sampGrabber;
        public IBaseFilter GrabFilter;
        public IVideoWindow pIVideoWindow;
        public IMediaControl pIMediaControl;

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TrackBar trackBar1;
        private System.Windows.Forms.TrackBar trackBar2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TrackBar trackBar3;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TrackBar trackBar4;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TrackBar trackBar5;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.TextBox textBoxZoom;
        private System.Windows.Forms.TextBox textBoxExposure;
        private System.Windows.Forms.TextBox textBoxFocus;
        private System.Windows.Forms.TextBox textBoxPan;
        private System.Windows.Forms.TextBox textBoxTilt;
        private System.Windows.Forms.TextBox textBoxIris;
        private System.Windows.Forms.TrackBar trackBar6;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.TextBox textBoxpath;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Timer timer_CommandLoop;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.TextBox textBoxMean;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkBoxAutoWhiteBalance;
        private System.Windows.Forms.TextBox textBoxWhiteBalance;
        private System.Windows.Forms.TrackBar trackBar7;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox textBoxBackLight;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TrackBar trackBar8;
        private System.Windows.Forms.TextBox textBoxContrast;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TrackBar trackBar9;
        private System.Windows.Forms.TextBox textBoxSaturation;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.TrackBar trackBar10;
        private System.Windows.Forms.TextBox textBoxBrightness;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.TrackBar trackBar11;
        private System.Windows.Forms.TextBox textBoxSharpness;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TrackBar trackBar12;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.ComboBox comboBoxOrientation;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.ComponentModel.IContainer components;


        /// <summary>
        /// AppSettingsReader.GetValue throws when a key is missing or its value cannot be converted
        /// to the requested type. All ten keys read here must therefore exist in the config.
        /// </summary>
        public void loadconfig()
        {   AppSettingsReader configurationAppSettings = new AppSettingsReader();

            // IP and Port are kept as strings; nothing here parses them.
            ServerIP = (string)configurationAppSettings.GetValue("IP", typeof(string));

            ServerPort = (string)configurationAppSettings.GetValue("Port", typeof(string));

            devname = (string)configurationAppSettings.GetValue("DeviceName", typeof(string));

            // The constructor assigns this to the combo's SelectedIndex, so only -1..3 is accepted
            // there.
            orientation = (int)configurationAppSettings.GetValue("Orientation", typeof(int));

            // Seeds both the folder dialog and the path text box. Capture saves into the dialog's
            // path.
            SavePath = (string)configurationAppSettings.GetValue("Path", typeof(string));

            ImgWidth = (int)configurationAppSettings.GetValue("Width", typeof(int));

            ImgHeight = (int)configurationAppSettings.GetValue("Height", typeof(int));

            // These three values are milliseconds passed to Thread.Sleep in Exposure, Focus and
            // WhiteBalance.
            ExposureTime = (int)configurationAppSettings.GetValue("ExposureTime", typeof(int));

            FocusTime = (int)configurationAppSettings.GetValue("FocusTime", typeof(int));

            WBTime = (int)configurationAppSettings.GetValue("WBTime", typeof(int));
        }

        public Form1()
        {
            // If any step before the end of the try throws, such as loadconfig on a bad key or
            // SelectedIndex on a bad orientation, the finally disposes the half-built form. The
            // exception still reaches the caller.
            bool constructed = false;
            try
            {
                InitializeComponent();
                // loadconfig overwrites all of these except devid, or throws. So after a
                // successful construction only devid and orientation keep these starting values,
                // and orientation only if the config matches.
                this.ImgWidth = 640;
                this.ImgHeight = 480;
                this.FocusTime = 7000;
                this.ExposureTime = 7000;
                this.WBTime = 7000;
                this.devid = -1;
                this.orientation = 0;
                // Runs after the defaults so config values replace them, and before the lines
                // below copy them into the controls.
                this.loadconfig();

                this.Thread1 = new Thread(new ThreadStart(MainLoop));

                this.textBox1.Text = this.ImgWidth.ToString();
                this.textBox2.Text = this.ImgHeight.ToString();

                this.folderBrowserDialog1.SelectedPath = this.SavePath;
                this.textBoxpath.Text = this.SavePath;
                // An Orientation below -1 or above 3 throws ArgumentOutOfRangeException here.
                this.comboBoxOrientation.SelectedIndex = this.orientation;

                // All requests are cleared before the worker thread starts and the command timer
                // is enabled, so neither sees a stale request.
                this.inProgress = false;
                this.doCapture = false;
                this.doExposure = false;
                this.doFocus = false;
                this.doWhiteBalance = false;
                this.doDisconnect = false;
                this.doInit = false;

                this.Thread1.Start();

                // Enabled only after everything above has succeeded. With no Interval set in
                // InitializeComponent, it ticks at the Windows Forms default of 100 ms.
                this.timer_CommandLoop.Enabled = true;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Disposes the container that owns timer1 and timer_CommandLoop. The null check covers a
        /// failure before InitializeComponent created it.
        /// </summary>
        private void DisposeComponents()
        {
            this.components?.Dispose();
        }

        /// <summary>
        /// Trackbar ranges set here bound the values the handlers send. Zoom is 0..100, Exposure
        /// -12..0, Focus 0..40, Pan -27..27 and Tilt -16..16. Iris and all IAMVideoProcAmp sliders
        /// are -100..100. timer1 runs every 40 ms.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.trackBar2 = new System.Windows.Forms.TrackBar();
            this.label2 = new System.Windows.Forms.Label();
            this.trackBar3 = new System.Windows.Forms.TrackBar();
            this.label3 = new System.Windows.Forms.Label();
            this.trackBar4 = new System.Windows.Forms.TrackBar();
            this.label4 = new System.Windows.Forms.Label();
            this.trackBar5 = new System.Windows.Forms.TrackBar();
            this.label5 = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.timer1 = new System.Windows.Forms.Timer(components);
            this.textBoxZoom = new System.Windows.Forms.TextBox();
            this.textBoxExposure = new System.Windows.Forms.TextBox();
            this.textBoxFocus = new System.Windows.Forms.TextBox();
            this.textBoxPan = new System.Windows.Forms.TextBox();
            this.textBoxTilt = new System.Windows.Forms.TextBox();
            this.textBoxIris = new System.Windows.Forms.TextBox();
            this.trackBar6 = new System.Windows.Forms.TrackBar();
            this.label6 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.textBoxpath = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.timer_CommandLoop = new System.Windows.Forms.Timer(this.components);
            this.button8 = new System.Windows.Forms.Button();
            this.textBoxMean = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label21 = new System.Windows.Forms.Label();
            this.comboBoxOrientation = new System.Windows.Forms.ComboBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxSharpness = new System.Windows.Forms.TextBox();
            this.label20 = new System.Windows.Forms.Label();
            this.trackBar12 = new System.Windows.Forms.TrackBar();
            this.textBoxBrightness = new System.Windows.Forms.TextBox();
            this.label19 = new System.Windows.Forms.Label();
            this.trackBar11 = new System.Windows.Forms.TrackBar();
            this.textBoxSaturation = new System.Windows.Forms.TextBox();
            this.label18 = new System.Windows.Forms.Label();
            this.trackBar10 = new System.Windows.Forms.TrackBar();
            this.textBoxContrast = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.trackBar9 = new System.Windows.Forms.TrackBar();
            this.textBoxBackLight = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.trackBar8 = new System.Windows.Forms.TrackBar();
            this.checkBoxAutoWhiteBalance = new System.Windows.Forms.CheckBox();
            this.textBoxWhiteBalance = new System.Windows.Forms.TextBox();
            this.trackBar7 = new System.Windows.Forms.TrackBar();
            this.label15 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar6)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar7)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox1.Location = new System.Drawing.Point(12, 28);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(640, 480);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(34, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Zoom";
            // 
            // trackBar1
            // 
            this.trackBar1.Location = new System.Drawing.Point(6, 37);
            this.trackBar1.Maximum = 100;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new System.Drawing.Size(175, 45);
            this.trackBar1.TabIndex = 8;
            this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
            // 
            // trackBar2
            // 
            this.trackBar2.Location = new System.Drawing.Point(6, 101);
            this.trackBar2.Maximum = 0;
            this.trackBar2.Minimum = -12;
            this.trackBar2.Name = "trackBar2";
            this.trackBar2.Size = new System.Drawing.Size(175, 45);
            this.trackBar2.TabIndex = 10;
            this.trackBar2.Scroll += new System.EventHandler(this.trackBar2_Scroll);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 85);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(51, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Exposure";
            // 
            // trackBar3
            // 
            this.trackBar3.Location = new System.Drawing.Point(6, 165);
            this.trackBar3.Maximum = 40;
            this.trackBar3.Name = "trackBar3";
            this.trackBar3.Size = new System.Drawing.Size(175, 45);
            this.trackBar3.TabIndex = 12;
            this.trackBar3.Scroll += new System.EventHandler(this.trackBar3_Scroll);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 149);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(36, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "Focus";
            // 
            // trackBar4
            // 
            this.trackBar4.Location = new System.Drawing.Point(6, 229);
            this.trackBar4.Maximum = 27;
            this.trackBar4.Minimum = -27;
            this.trackBar4.Name = "trackBar4";
            this.trackBar4.Size = new System.Drawing.Size(175, 45);
            this.trackBar4.TabIndex = 14;
            this.trackBar4.Scroll += new System.EventHandler(this.trackBar4_Scroll);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 213);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(26, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "Pan";
            // 
            // trackBar5
            // 
            this.trackBar5.Location = new System.Drawing.Point(6, 293);
            this.trackBar5.Maximum = 16;
            this.trackBar5.Minimum = -16;
            this.trackBar5.Name = "trackBar5";
            this.trackBar5.Size = new System.Drawing.Size(175, 45);
            this.trackBar5.TabIndex = 16;
            this.trackBar5.Scroll += new System.EventHandler(this.trackBar5_Scroll);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 277);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(21, 13);
            this.label5.TabIndex = 15;
            this.label5.Text = "Tilt";
            // 
            // pictureBox2
            // 
            this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox2.Location = new System.Drawing.Point(314, 53);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(320, 200);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 17;
            this.pictureBox2.TabStop = false;
            // 
            // timer1
            // 
            this.timer1.Interval = 40;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // textBoxZoom
            // 
            this.textBoxZoom.Location = new System.Drawing.Point(186, 37);
            this.textBoxZoom.Name = "textBoxZoom";
            this.textBoxZoom.Size = new System.Drawing.Size(57, 20);
            this.textBoxZoom.TabIndex = 18;
            // 
            // textBoxExposure
            // 
            this.textBoxExposure.Location = new System.Drawing.Point(186, 101);
            this.textBoxExposure.Name = "textBoxExposure";
            this.textBoxExposure.Size = new System.Drawing.Size(57, 20);
            this.textBoxExposure.TabIndex = 19;
            // 
            // textBoxFocus
            // 
            this.textBoxFocus.Location = new System.Drawing.Point(186, 165);
            this.textBoxFocus.Name = "textBoxFocus";
            this.textBoxFocus.Size = new System.Drawing.Size(57, 20);
            this.textBoxFocus.TabIndex = 20;
            // 
            // textBoxPan
            // 
            this.textBoxPan.Location = new System.Drawing.Point(186, 229);
            this.textBoxPan.Name = "textBoxPan";
            this.textBoxPan.Size = new System.Drawing.Size(57, 20);
            this.textBoxPan.TabIndex = 21;
            // 
            // textBoxTilt
            // 
            this.textBoxTilt.Location = new System.Drawing.Point(186, 293);
            this.textBoxTilt.Name = "textBoxTilt";
            this.textBoxTilt.Size = new System.Drawing.Size(57, 20);
            this.textBoxTilt.TabIndex = 22;
            // 
            // textBoxIris
            // 
            this.textBoxIris.Location = new System.Drawing.Point(186, 357);
            this.textBoxIris.Name = "textBoxIris";
            this.textBoxIris.Size = new System.Drawing.Size(57, 20);
            this.textBoxIris.TabIndex = 25;
            // 
            // trackBar6
            // 
            this.trackBar6.Location = new System.Drawing.Point(5, 357);
            this.trackBar6.Maximum = 100;
            this.trackBar6.Minimum = -100;
            this.trackBar6.Name = "trackBar6";
            this.trackBar6.Size = new System.Drawing.Size(175, 45);
            this.trackBar6.TabIndex = 24;
            this.trackBar6.Scroll += new System.EventHandler(this.trackBar6_Scroll);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(13, 341);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(20, 13);
            this.label6.TabIndex = 23;
            this.label6.Text = "Iris";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(38, 82);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(231, 25);
            this.button3.TabIndex = 26;
            this.button3.Text = "Start Camera";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(38, 56);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(37, 20);
            this.textBox1.TabIndex = 27;
            this.textBox1.Text = "640";
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(99, 56);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(38, 20);
            this.textBox2.TabIndex = 28;
            this.textBox2.Text = "480";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(81, 62);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(12, 13);
            this.label7.TabIndex = 29;
            this.label7.Text = "x";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(311, 37);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(105, 13);
            this.label8.TabIndex = 30;
            this.label8.Text = "Last Captured Frame";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 12);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(93, 13);
            this.label9.TabIndex = 31;
            this.label9.Text = "DS Video Preview";
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.SelectedPath = "C:\\Temp";
            // 
            // textBoxpath
            // 
            this.textBoxpath.Location = new System.Drawing.Point(38, 202);
            this.textBoxpath.Name = "textBoxpath";
            this.textBoxpath.Size = new System.Drawing.Size(186, 20);
            this.textBoxpath.TabIndex = 32;
            this.textBoxpath.Text = "C:\\Temp\\";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(38, 186);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(69, 13);
            this.label10.TabIndex = 33;
            this.label10.Text = "Capture Path";
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(232, 200);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(38, 23);
            this.button5.TabIndex = 34;
            this.button5.Text = "...";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(38, 229);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(231, 24);
            this.button6.TabIndex = 35;
            this.button6.Text = "Capture Frame";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(38, 113);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(231, 25);
            this.button7.TabIndex = 36;
            this.button7.Text = "Stop Camera";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(249, 103);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(92, 17);
            this.checkBox1.TabIndex = 37;
            this.checkBox1.Text = "AutoExposure";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // timer_CommandLoop
            // 
            this.timer_CommandLoop.Tick += new System.EventHandler(this.timer_CommandLoop_Tick);
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(249, 136);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(122, 23);
            this.button8.TabIndex = 38;
            this.button8.Text = "SW AutoExposure";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // textBoxMean
            // 
            this.textBoxMean.Location = new System.Drawing.Point(186, 139);
            this.textBoxMean.Name = "textBoxMean";
            this.textBoxMean.Size = new System.Drawing.Size(57, 20);
            this.textBoxMean.TabIndex = 40;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(183, 123);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(61, 13);
            this.label11.TabIndex = 41;
            this.label11.Text = "MeanValue";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(35, 40);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(94, 13);
            this.label12.TabIndex = 42;
            this.label12.Text = "Current Resolution";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(167, 40);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(104, 13);
            this.label13.TabIndex = 46;
            this.label13.Text = "Maximum Resolution";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(213, 62);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(12, 13);
            this.label14.TabIndex = 45;
            this.label14.Text = "x";
            // 
            // textBox3
            // 
            this.textBox3.Location = new System.Drawing.Point(231, 56);
            this.textBox3.Name = "textBox3";
            this.textBox3.ReadOnly = true;
            this.textBox3.Size = new System.Drawing.Size(38, 20);
            this.textBox3.TabIndex = 44;
            this.textBox3.Text = "480";
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(170, 56);
            this.textBox4.Name = "textBox4";
            this.textBox4.ReadOnly = true;
            this.textBox4.Size = new System.Drawing.Size(37, 20);
            this.textBox4.TabIndex = 43;
            this.textBox4.Text = "640";
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(249, 167);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(77, 17);
            this.checkBox2.TabIndex = 47;
            this.checkBox2.Text = "AutoFocus";
            this.checkBox2.UseVisualStyleBackColor = true;
            this.checkBox2.CheckedChanged += new System.EventHandler(this.checkBox2_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label21);
            this.groupBox1.Controls.Add(this.comboBoxOrientation);
            this.groupBox1.Controls.Add(this.pictureBox2);
            this.groupBox1.Controls.Add(this.button3);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.textBox2);
            this.groupBox1.Controls.Add(this.textBox3);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.textBox4);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.textBoxpath);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.button5);
            this.groupBox1.Controls.Add(this.button6);
            this.groupBox1.Controls.Add(this.button7);
            this.groupBox1.Location = new System.Drawing.Point(12, 514);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(640, 308);
            this.groupBox1.TabIndex = 48;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Capturing";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(38, 141);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(144, 13);
            this.label21.TabIndex = 48;
            this.label21.Text = "Orientation of captured frame";
            // 
            // comboBoxOrientation
            // 
            this.comboBoxOrientation.FormattingEnabled = true;
            this.comboBoxOrientation.Items.AddRange(new object[] {
            "Normal",
            "Rear",
            "Ceiling",
            "Rear/Ceiling"});
            this.comboBoxOrientation.Location = new System.Drawing.Point(38, 162);
            this.comboBoxOrientation.Name = "comboBoxOrientation";
            this.comboBoxOrientation.Size = new System.Drawing.Size(231, 21);
            this.comboBoxOrientation.TabIndex = 47;
            this.comboBoxOrientation.SelectedIndexChanged += new System.EventHandler(this.comboBoxOrientation_SelectedIndexChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxSharpness);
            this.groupBox2.Controls.Add(this.label20);
            this.groupBox2.Controls.Add(this.trackBar12);
            this.groupBox2.Controls.Add(this.textBoxBrightness);
            this.groupBox2.Controls.Add(this.label19);
            this.groupBox2.Controls.Add(this.trackBar11);
            this.groupBox2.Controls.Add(this.textBoxSaturation);
            this.groupBox2.Controls.Add(this.label18);
            this.groupBox2.Controls.Add(this.trackBar10);
            this.groupBox2.Controls.Add(this.textBoxContrast);
            this.groupBox2.Controls.Add(this.label17);
            this.groupBox2.Controls.Add(this.trackBar9);
            this.groupBox2.Controls.Add(this.textBoxBackLight);
            this.groupBox2.Controls.Add(this.label16);
            this.groupBox2.Controls.Add(this.trackBar8);
            this.groupBox2.Controls.Add(this.checkBoxAutoWhiteBalance);
            this.groupBox2.Controls.Add(this.textBoxWhiteBalance);
            this.groupBox2.Controls.Add(this.trackBar7);
            this.groupBox2.Controls.Add(this.label15);
            this.groupBox2.Controls.Add(this.trackBar1);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.checkBox2);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.trackBar2);
            this.groupBox2.Controls.Add(this.textBoxMean);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.button8);
            this.groupBox2.Controls.Add(this.checkBox1);
            this.groupBox2.Controls.Add(this.trackBar3);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.trackBar4);
            this.groupBox2.Controls.Add(this.textBoxIris);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.trackBar6);
            this.groupBox2.Controls.Add(this.trackBar5);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.textBoxZoom);
            this.groupBox2.Controls.Add(this.textBoxTilt);
            this.groupBox2.Controls.Add(this.textBoxExposure);
            this.groupBox2.Controls.Add(this.textBoxPan);
            this.groupBox2.Controls.Add(this.textBoxFocus);
            this.groupBox2.Location = new System.Drawing.Point(658, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(384, 810);
            this.groupBox2.TabIndex = 49;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Adjustment";
            // 
            // textBoxSharpness
            // 
            this.textBoxSharpness.Location = new System.Drawing.Point(185, 758);
            this.textBoxSharpness.Name = "textBoxSharpness";
            this.textBoxSharpness.Size = new System.Drawing.Size(57, 20);
            this.textBoxSharpness.TabIndex = 66;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(12, 739);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(57, 13);
            this.label20.TabIndex = 65;
            this.label20.Text = "Sharpness";
            // 
            // trackBar12
            // 
            this.trackBar12.Location = new System.Drawing.Point(5, 758);
            this.trackBar12.Maximum = 100;
            this.trackBar12.Minimum = -100;
            this.trackBar12.Name = "trackBar12";
            this.trackBar12.Size = new System.Drawing.Size(175, 45);
            this.trackBar12.TabIndex = 64;
            this.trackBar12.Scroll += new System.EventHandler(this.trackBar12_Scroll);
            // 
            // textBoxBrightness
            // 
            this.textBoxBrightness.Location = new System.Drawing.Point(186, 555);
            this.textBoxBrightness.Name = "textBoxBrightness";
            this.textBoxBrightness.Size = new System.Drawing.Size(57, 20);
            this.textBoxBrightness.TabIndex = 63;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(13, 536);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(56, 13);
            this.label19.TabIndex = 62;
            this.label19.Text = "Brightness";
            // 
            // trackBar11
            // 
            this.trackBar11.Location = new System.Drawing.Point(6, 555);
            this.trackBar11.Maximum = 100;
            this.trackBar11.Minimum = -100;
            this.trackBar11.Name = "trackBar11";
            this.trackBar11.Size = new System.Drawing.Size(175, 45);
            this.trackBar11.TabIndex = 61;
            this.trackBar11.Scroll += new System.EventHandler(this.trackBar11_Scroll);
            // 
            // textBoxSaturation
            // 
            this.textBoxSaturation.Location = new System.Drawing.Point(186, 691);
            this.textBoxSaturation.Name = "textBoxSaturation";
            this.textBoxSaturation.Size = new System.Drawing.Size(57, 20);
            this.textBoxSaturation.TabIndex = 60;
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(13, 672);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(55, 13);
            this.label18.TabIndex = 59;
            this.label18.Text = "Saturation";
            // 
            // trackBar10
            // 
            this.trackBar10.Location = new System.Drawing.Point(6, 691);
            this.trackBar10.Maximum = 100;
            this.trackBar10.Minimum = -100;
            this.trackBar10.Name = "trackBar10";
            this.trackBar10.Size = new System.Drawing.Size(175, 45);
            this.trackBar10.TabIndex = 58;
            this.trackBar10.Scroll += new System.EventHandler(this.trackBar10_Scroll);
            // 
            // textBoxContrast
            // 
            this.textBoxContrast.Location = new System.Drawing.Point(186, 622);
            this.textBoxContrast.Name = "textBoxContrast";
            this.textBoxContrast.Size = new System.Drawing.Size(57, 20);
            this.textBoxContrast.TabIndex = 57;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(13, 603);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(46, 13);
            this.label17.TabIndex = 56;
            this.label17.Text = "Contrast";
            // 
            // trackBar9
            // 
            this.trackBar9.Location = new System.Drawing.Point(6, 622);
            this.trackBar9.Maximum = 100;
            this.trackBar9.Minimum = -100;
            this.trackBar9.Name = "trackBar9";
            this.trackBar9.Size = new System.Drawing.Size(175, 45);
            this.trackBar9.TabIndex = 55;
            this.trackBar9.Scroll += new System.EventHandler(this.trackBar9_Scroll);
            // 
            // textBoxBackLight
            // 
            this.textBoxBackLight.Location = new System.Drawing.Point(186, 488);
            this.textBoxBackLight.Name = "textBoxBackLight";
            this.textBoxBackLight.Size = new System.Drawing.Size(57, 20);
            this.textBoxBackLight.TabIndex = 54;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(13, 469);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(122, 13);
            this.label16.TabIndex = 53;
            this.label16.Text = "BackLightCompensation";
            // 
            // trackBar8
            // 
            this.trackBar8.Location = new System.Drawing.Point(6, 488);
            this.trackBar8.Maximum = 100;
            this.trackBar8.Minimum = -100;
            this.trackBar8.Name = "trackBar8";
            this.trackBar8.Size = new System.Drawing.Size(175, 45);
            this.trackBar8.TabIndex = 52;
            this.trackBar8.Scroll += new System.EventHandler(this.trackBar8_Scroll);
            // 
            // checkBoxAutoWhiteBalance
            // 
            this.checkBoxAutoWhiteBalance.AutoSize = true;
            this.checkBoxAutoWhiteBalance.Location = new System.Drawing.Point(249, 425);
            this.checkBoxAutoWhiteBalance.Name = "checkBoxAutoWhiteBalance";
            this.checkBoxAutoWhiteBalance.Size = new System.Drawing.Size(115, 17);
            this.checkBoxAutoWhiteBalance.TabIndex = 51;
            this.checkBoxAutoWhiteBalance.Text = "AutoWhiteBalance";
            this.checkBoxAutoWhiteBalance.UseVisualStyleBackColor = true;
            this.checkBoxAutoWhiteBalance.CheckedChanged += new System.EventHandler(this.checkBoxAutoWhiteBalance_CheckedChanged);
            // 
            // textBoxWhiteBalance
            // 
            this.textBoxWhiteBalance.Location = new System.Drawing.Point(186, 422);
            this.textBoxWhiteBalance.Name = "textBoxWhiteBalance";
            this.textBoxWhiteBalance.Size = new System.Drawing.Size(57, 20);
            this.textBoxWhiteBalance.TabIndex = 50;
            // 
            // trackBar7
            // 
            this.trackBar7.Location = new System.Drawing.Point(6, 421);
            this.trackBar7.Maximum = 100;
            this.trackBar7.Minimum = -100;
            this.trackBar7.Name = "trackBar7";
            this.trackBar7.Size = new System.Drawing.Size(175, 45);
            this.trackBar7.TabIndex = 49;
            this.trackBar7.Scroll += new System.EventHandler(this.trackBar7_Scroll);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(13, 405);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(77, 13);
            this.label15.TabIndex = 48;
            this.label15.Text = "White Balance";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1053, 834);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.pictureBox1);
            this.Name = "Form1";
            this.Text = "Webcam Server";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar6)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar7)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        
        /// <summary>
        /// TryParse stores 0 when the text is not an integer, and that 0 is passed on to
        /// InitWebcamDS. If a device is connected afterwards, exposure, focus and white balance are
        /// pinned at their current values in Manual mode.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            int.TryParse(textBox1.Text, out this.ImgWidth);
            int.TryParse(textBox2.Text, out this.ImgHeight);
            InitWebcamDS(this.ImgWidth, this.ImgHeight);
            if (this.devid != -1)
            {
                ManualExposure();
                ManualFocus();
                ManualWhiteBalance();
            }
        }
        
        /// <summary>
        /// Sets zoom to the raw trackbar position, 0..100, in Manual mode. The preceding Get only
        /// has its HRESULT checked, so a camera without a zoom control throws before any Set. The
        /// text box is updated before the Set result is checked.
        /// </summary>
        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                // The capture devices are enumerated again on each call. devid must still point at
                // the connected camera in this list.
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                // Adds the device as a source filter to a new FilterGraph using its moniker and
                // name. A failing HRESULT becomes an exception.
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Zoom, out _, out pFlag));
                int hr = this.m_icc.Set(CameraControlProperty.Zoom, this.trackBar1.Value, CameraControlFlags.Manual);
                this.textBoxZoom.Text = this.trackBar1.Value.ToString();
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Writes position × Exposurestep. Unlike the other sliders, it passes back the flag read
        /// from the camera, so Auto or Manual mode is kept. For example, position -5 with step 1
        /// writes -5.
        /// </summary>
        private void trackBar2_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Exposure, out _, out pFlag));
                this.m_icc.Set(CameraControlProperty.Exposure, this.trackBar2.Value * this.Exposurestep, pFlag);
                this.textBoxExposure.Text = (this.trackBar2.Value * this.Exposurestep).ToString();
            }
        }

        /// <summary>
        /// Writes position × Focusstep in Manual mode. For example, position 20 with step 5 sends
        /// 100.
        /// </summary>
        private void trackBar3_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Focus, out _, out pFlag));
                int hr = this.m_icc.Set(CameraControlProperty.Focus, this.trackBar3.Value * this.Focusstep, CameraControlFlags.Manual);
                this.textBoxFocus.Text = (this.trackBar3.Value * this.Focusstep).ToString();
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Writes the raw position, -27..27, as pan in Manual mode.
        /// </summary>
        private void trackBar4_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Pan, out _, out pFlag));
                int hr = this.m_icc.Set(CameraControlProperty.Pan, this.trackBar4.Value, CameraControlFlags.Manual);
                this.textBoxPan.Text = this.trackBar4.Value.ToString();
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Writes position × Tiltstep in Manual mode. The text box shows the requested value
        /// whatever Set returns.
        /// </summary>
        private void trackBar5_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Tilt, out _, out pFlag));
                this.m_icc.Set(CameraControlProperty.Tilt, this.trackBar5.Value * this.Tiltstep, CameraControlFlags.Manual);
                this.textBoxTilt.Text = (this.trackBar5.Value * this.Tiltstep).ToString();
            }
        }

        /// <summary>
        /// Takes a still through WiaVideo on each 40 ms tick and shows it in the preview.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            string path = null;
            // TakePicture writes an image file and returns its path through the ref argument.
            this.WiaVideoObj.TakePicture(ref path);
            FileInfo fileInfo = new FileInfo(path);
            // The old image is kept so it can be disposed only after the PictureBox has its
            // replacement.
            Image previous = this.pictureBox1.Image;
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (Image image = Image.FromStream(fileStream))
            {
                // A copy needs no open stream; the picture it replaces is released.
                this.pictureBox1.Image = new Bitmap(image);
            }
            // Disposing after the swap means the PictureBox never holds a disposed image.
            previous?.Dispose();
            // Deleting works here because the using blocks have already closed the file stream.
            fileInfo.Delete();
        }

        /// <summary>
        /// Writes the raw position, -100..100, as iris in Manual mode.
        /// </summary>
        private void trackBar6_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Iris, out _, out pFlag));
                int hr = this.m_icc.Set(CameraControlProperty.Iris, this.trackBar6.Value, CameraControlFlags.Manual);
                this.textBoxIris.Text = this.trackBar6.Value.ToString();
                DsError.ThrowExceptionForHR(hr);
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            // The new dialog replaces the designer one and opens at the path shown, so Cancel
            // keeps it. Capture later reads its SelectedPath.
            this.folderBrowserDialog1.SelectedPath = this.textBoxpath.Text;
            if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                this.textBoxpath.Text = this.folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Returns 2 when no device is connected or no buffer is allocated. Otherwise it grabs,
        /// flips and saves the frame, then returns 0.
        /// </summary>
        public int Capture()
        {
            int status = 2;
            if (this.devid != -1 && this.buffer != IntPtr.Zero)
            {
                // Copies the latest sample into buffer; buffersize is passed by reference as the
                // byte count.
                this.sampGrabber.GetCurrentBuffer(ref this.buffersize, this.buffer);
                BitmapInfoHeader bitmap_Info_header  = this.Bitmap_Info_header;
                short bitCount = bitmap_Info_header.BitCount;
                int stride;
                // Rows are padded to 4 bytes when BitCount is a whole number of bytes. For
                // example, width 642 at 24 bits gives 1926, plus 3 is 1929, and & -4 gives 1928.
                // Width 640 gives exactly 1920. Any other BitCount, including 0, uses the pixel
                // width as the stride.
                if (bitCount != 0 && 0 == (bitCount & 7))
                    stride = bitmap_Info_header.Width * (bitCount / 8) + 3 & -4;
                else
                    stride = bitmap_Info_header.Width;
                // Releases the previous frame before replacing it.
                if (this.frame != null)
                    this.frame.Dispose();
                // 16-bit data is read as RGB565 and 32-bit as ARGB. Any unlisted bit count is
                // treated as 24-bit RGB.
                switch (bitmap_Info_header.BitCount)
                {
                    case 8:
                        this.frame = new Bitmap(bitmap_Info_header.Width, bitmap_Info_header.Height, stride, PixelFormat.Format8bppIndexed, this.buffer);
                        break;
                    case 16:
                        this.frame = new Bitmap(bitmap_Info_header.Width, bitmap_Info_header.Height, stride, PixelFormat.Format16bppRgb565, this.buffer);
                        break;
                    case 24:
                        this.frame = new Bitmap(bitmap_Info_header.Width, bitmap_Info_header.Height, stride, PixelFormat.Format24bppRgb, this.buffer);
                        break;
                    case 32:
                        this.frame = new Bitmap(bitmap_Info_header.Width, bitmap_Info_header.Height, stride, PixelFormat.Format32bppArgb, this.buffer);
                        break;
                    default:
                        this.frame = new Bitmap(bitmap_Info_header.Width, bitmap_Info_header.Height, stride, PixelFormat.Format24bppRgb, this.buffer);
                        break;
                }
                // Index 0 flips vertically, 1 rotates 180°, and 3 mirrors horizontally. Index 2,
                // and -1 for a cleared combo, leave the frame as grabbed.
                switch (this.orientation)
                {
                    case 0:
                        this.frame.RotateFlip(RotateFlipType.Rotate180FlipX);
                        break;
                    case 1:
                        this.frame.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case 3:
                        this.frame.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        break;
                }
                // Every call writes the same file name, Bild.jpg, in the dialog's current folder.
                this.frame.Save(Path.Combine(this.folderBrowserDialog1.SelectedPath, "Bild.jpg"), ImageFormat.Jpeg);
                status = 0;
            }
            return status;
        }

        /// <summary>
        /// Builds a Bitmap over the shared buffer without saving it. The caller disposes it. It
        /// returns null when no device or buffer is present.
        /// </summary>
        public Bitmap Capture_wo_Save()
        {
            Bitmap bitmap = null;
            if (this.devid != -1 && this.buffer != IntPtr.Zero)
            {
                this.sampGrabber.GetCurrentBuffer(ref this.buffersize, this.buffer);
                int width;
                int stride;
                BitmapInfoHeader bitmap_Info_header  = this.Bitmap_Info_header;
                short bitCount = bitmap_Info_header.BitCount;
                if (bitCount != 0 && 0 == (bitCount & 7))
                {
                    width = bitmap_Info_header.Width;
                    // Same 4-byte row padding as in Capture. For example, 1-byte pixels at width
                    // 641 give 644.
                    stride = bitCount / 8 * width + 3 & -4;
                }
                else
                {
                    width = bitmap_Info_header.Width;
                    stride = width;
                }
                switch (bitCount)
                {
                    case 8:
                        bitmap = new Bitmap(width, bitmap_Info_header.Height, stride, PixelFormat.Format8bppIndexed, this.buffer);
                        break;
                    case 16:
                        bitmap = new Bitmap(width, bitmap_Info_header.Height, stride, PixelFormat.Format16bppRgb565, this.buffer);
                        break;
                    case 24:
                        bitmap = new Bitmap(width, bitmap_Info_header.Height, stride, PixelFormat.Format24bppRgb, this.buffer);
                        break;
                    case 32:
                        bitmap = new Bitmap(width, bitmap_Info_header.Height, stride, PixelFormat.Format32bppArgb, this.buffer);
                        break;
                    default:
                        bitmap = new Bitmap(width, bitmap_Info_header.Height, stride, PixelFormat.Format24bppRgb, this.buffer);
                        break;
                }
                // A positive header height marks bottom-up DIB rows, so the image is rotated 180°.
                // The orientation setting is ignored here.
                if (this.Bitmap_Info_header.Height > 0)
                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }
            return bitmap;
        }


        /// <summary>
        /// The status from Capture is ignored; on failure pictureBox2 keeps showing whatever frame
        /// was already there.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            this.Capture();
            this.pictureBox2.Image = this.frame;
        }

        /// <summary>
        /// Stops the graph, disposes the graph objects that implement IDisposable, and clears
        /// devid. After that, every camera method returns early until the next init.
        /// </summary>
        public void DisconnectWebcam()
        {
            if (this.devid != -1)
            {
                this.pIMediaControl.StopWhenReady();
                (this.sampGrabber as IDisposable)?.Dispose();
                (this.capGraph as IDisposable)?.Dispose();
                (this.pIFilterGraph2 as IDisposable)?.Dispose();
                (this.pIMediaControl as IDisposable)?.Dispose();
                this.devid = -1;
            }
        }

        private void button7_Click(object sender, EventArgs e) => this.DisconnectWebcam();

        /// <summary>
        /// Switches exposure between Auto and Manual at the current value. When it goes back to
        /// Manual, the slider is synced with the camera. For example, a camera value of -6 with
        /// step 2 gives position -3. A quotient outside -12..0 makes TrackBar.Value throw.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                int pLValue;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Exposure, out pLValue, out pFlag));
                int hr = this.checkBox1.Checked ? this.m_icc.Set(CameraControlProperty.Exposure, pLValue, CameraControlFlags.Auto) : this.m_icc.Set(CameraControlProperty.Exposure, pLValue, CameraControlFlags.Manual);
                if (this.checkBox1.Checked)
                {
                    this.trackBar2.Enabled = false;
                }
                else
                {
                    this.trackBar2.Value = pLValue / this.Exposurestep;
                    this.textBoxExposure.Text = pLValue.ToString();
                    this.trackBar2.Enabled = true;
                }
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Returns 2 without a device, and 1 if a camera call fails. Otherwise it lets auto
        /// exposure run for ExposureTime ms and pins the result in Manual mode, returning 0.
        /// </summary>
        public int Exposure()
        {
            int status = 2;
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                status = 1;
                int pLValue;
                CameraControlFlags pFlag;
                if (this.m_icc.Get(CameraControlProperty.Exposure, out pLValue, out pFlag) == 0)
                {
                    // This Set's result is not tested; only the later Get and Set decide the
                    // status.
                    this.m_icc.Set(CameraControlProperty.Exposure, pLValue, CameraControlFlags.Auto);
                    // When called from the command timer, this blocks the UI thread for the full
                    // wait.
                    Thread.Sleep(this.ExposureTime);
                    if (this.m_icc.Get(CameraControlProperty.Exposure, out pLValue, out pFlag) == 0 && this.m_icc.Set(CameraControlProperty.Exposure, pLValue, CameraControlFlags.Manual) == 0)
                    {
                        this.textBoxExposure.Text = pLValue.ToString();
                        status = 0;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Pins the current focus in Manual mode. If Get fails it does nothing, and it reports no
        /// status.
        /// </summary>
        public void ManualFocus()
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                int pLValue;
                CameraControlFlags pFlag;
                if (this.m_icc.Get(CameraControlProperty.Focus, out pLValue, out pFlag) == 0)
                    this.m_icc.Set(CameraControlProperty.Focus, pLValue, CameraControlFlags.Manual);
            }
        }

        /// <summary>
        /// Same as ManualFocus, but for exposure.
        /// </summary>
        public void ManualExposure()
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                int pLValue;
                CameraControlFlags pFlag;
                if (this.m_icc.Get(CameraControlProperty.Exposure, out pLValue, out pFlag) == 0)
                    this.m_icc.Set(CameraControlProperty.Exposure, pLValue, CameraControlFlags.Manual);
            }
        }

        /// <summary>
        /// Same pinning for white balance through IAMVideoProcAmp.
        /// </summary>
        public void ManualWhiteBalance()
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                int pLValue;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.WhiteBalance, out pLValue, out pLFlags) == 0)
                    this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, pLValue, VideoProcAmpFlags.Manual);
            }
        }

        /// <summary>
        /// Returns 2 without a device and 3 if any Get or Set fails. Otherwise it runs autofocus
        /// for FocusTime ms, pins the value in Manual mode and returns 0.
        /// </summary>
        public int Focus()
        {
            int status = 2;
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                int pLValue;
                CameraControlFlags pFlag;
                if (this.m_icc.Get(CameraControlProperty.Focus, out pLValue, out pFlag) != 0)
                {
                    status = 3;
                }
                else
                {
                    if (this.m_icc.Set(CameraControlProperty.Focus, pLValue, CameraControlFlags.Auto) != 0)
                    {
                        status = 3;
                    }
                    else
                    {
                        Thread.Sleep(this.FocusTime);
                        if (this.m_icc.Get(CameraControlProperty.Focus, out pLValue, out pFlag) != 0 || this.m_icc.Set(CameraControlProperty.Focus, pLValue, CameraControlFlags.Manual) != 0)
                        {
                            status = 3;
                        }
                        else
                        {
                            this.textBoxFocus.Text = pLValue.ToString();
                            status = 0;
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Same sequence as Focus for white balance, using WBTime and IAMVideoProcAmp, with the
        /// same 2, 3 and 0 codes.
        /// </summary>
        public int WhiteBalance()
        {
            int status = 2;
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                int pLValue;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.WhiteBalance, out pLValue, out pLFlags) != 0)
                {
                    status = 3;
                }
                else
                {
                    if (this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, pLValue, VideoProcAmpFlags.Auto) != 0)
                    {
                        status = 3;
                    }
                    else
                    {
                        Thread.Sleep(this.WBTime);
                        if (this.m_ivpa.Get(VideoProcAmpProperty.WhiteBalance, out pLValue, out pLFlags) != 0 || this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, pLValue, VideoProcAmpFlags.Manual) != 0)
                        {
                            status = 3;
                        }
                        else
                        {
                            this.textBoxWhiteBalance.Text = pLValue.ToString();
                            status = 0;
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Runs at most one request per tick, in priority order: capture, exposure, focus, init,
        /// disconnect, white balance. A lower-priority request waits while any higher flag stays
        /// set.
        /// </summary>
        private void timer_CommandLoop_Tick(object sender, EventArgs e)
        {
            if (!this.inProgress)
            {
                if (this.doCapture)
                {
                    this.inProgress = true;
                    // Unlike the other branches, doCapture is cleared only after the capture
                    // finishes.
                    this.ReturnStatus = this.Capture();
                    if (this.ReturnStatus == 0)
                        this.pictureBox2.Image = this.frame;
                    this.doCapture = false;
                    this.inProgress = false;
                }
                else if (this.doExposure)
                {
                    this.inProgress = true;
                    this.doExposure = false;
                    this.ReturnStatus = this.Exposure();
                    this.inProgress = false;
                }
                else if (this.doFocus)
                {
                    this.inProgress = true;
                    this.doFocus = false;
                    this.ReturnStatus = this.Focus();
                    this.inProgress = false;
                }
                else if (this.doInit)
                {
                    this.inProgress = true;
                    this.doInit = false;
                    // Connects using the stored size rather than the text boxes, then pins the
                    // camera's automatic settings as Start Camera does.
                    this.InitWebcamDS(this.ImgWidth, this.ImgHeight);
                    if (this.devid != -1)
                    {
                        this.ManualExposure();
                        this.ManualFocus();
                        this.ManualWhiteBalance();
                    }
                    this.inProgress = false;
                }
                else if (this.doDisconnect)
                {
                    this.inProgress = true;
                    this.doDisconnect = false;
                    this.DisconnectWebcam();
                    this.inProgress = false;
                }
                else
                {
                    // Nothing is queued, so the tick ends without touching inProgress.
                    if (!this.doWhiteBalance)
                        return;
                    this.inProgress = true;
                    this.doWhiteBalance = false;
                    this.ReturnStatus = this.WhiteBalance();
                    this.inProgress = false;
                }
            }
        }
        
        /// <summary>
        /// Counts every pixel into one of 256 luma bins, so the counts add up to width × height.
        /// </summary>
        public int[] computeHistogram(Bitmap img)
        {
            int[] histogram = new int[256];
            for (int x = 0; x < img.Size.Width; ++x)
            {
                for (int y = 0; y < img.Size.Height; ++y)
                {
                    Color pixel = img.GetPixel(x, y);
                    // The weights sum to 1.0, so white maps to 255 and the index stays within
                    // 0..255. For example, (200, 100, 50) gives 60 + 59 + 5.5 = 124.5, which
                    // truncates to 124.
                    int luma = (int)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11);
                    ++histogram[luma];
                }
            }
            return histogram;
        }

        /// <summary>
        /// Adjusts exposure one step at a time until the mean frame luma falls within 96..138 or a
        /// limit is reached. It returns 2 without a device and 0 otherwise.
        /// </summary>
        public int SW_Exposure()
        {
            int status = 2;
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                status = 0;
                int pLValue;
                CameraControlFlags pFlag;
                if (this.m_icc.Get(CameraControlProperty.Exposure, out pLValue, out pFlag) == 0)
                {
                    while (true)
                    {
                        // Waits 200 ms so the previous exposure change shows up in the next
                        // grabbed frame.
                        Thread.Sleep(200);
                        Bitmap img = this.Capture_wo_Save();
                        int[] histogram = this.computeHistogram(img);
                        double mean = 0.0;
                        for (int index = 0; index < 256; ++index)
                            mean += (double)histogram[index] * index / (img.Size.Height * img.Size.Width);
                        img.Dispose();
                        int meanValue = (int)mean;
                        this.textBoxMean.Text = meanValue.ToString();
                        // A dark frame raises exposure while it is below Exposuremax. A bright
                        // frame (mean above 138) lowers it while it is above Exposuremin. For
                        // example, mean 150 at -4 with minimum -12 and step 1 moves to -5. Mean 80
                        // at the maximum stops the loop.
                        if (meanValue < 96 && this.Exposuremax > pLValue)
                        {
                            pLValue += this.Exposurestep;
                        }
                        else
                        {
                            if (meanValue <= 138 || this.Exposuremin >= pLValue)
                                break;
                            pLValue -= this.Exposurestep;
                        }
                        // Writes with the flag read before the loop, keeping the camera's mode.
                        this.m_icc.Set(CameraControlProperty.Exposure, pLValue, pFlag);
                        this.textBoxExposure.Text = pLValue.ToString();
                        // The quotient must stay within the slider's -12..0, or TrackBar.Value
                        // throws.
                        this.trackBar2.Value = pLValue / this.Exposurestep;
                        // Lets the form repaint and handle input between steps, because the loop
                        // runs on the UI thread.
                        Application.DoEvents();
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// The status from SW_Exposure is discarded.
        /// </summary>
        private void button8_Click(object sender, EventArgs e) => this.SW_Exposure();

        /// <summary>
        /// Toggles focus between Auto and Manual as checkBox1 does for exposure. Leaving Auto puts
        /// the slider at value / Focusstep; for example, 100 with step 5 gives 20, within 0..40.
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_icc = (IAMCameraControl)devFilter;
                int pLValue;
                CameraControlFlags pFlag;
                DsError.ThrowExceptionForHR(this.m_icc.Get(CameraControlProperty.Focus, out pLValue, out pFlag));
                int hr = this.checkBox2.Checked ? this.m_icc.Set(CameraControlProperty.Focus, pLValue, CameraControlFlags.Auto) : this.m_icc.Set(CameraControlProperty.Focus, pLValue, CameraControlFlags.Manual);
                if (this.checkBox2.Checked)
                {
                    this.trackBar3.Enabled = false;
                }
                else
                {
                    this.trackBar3.Value = pLValue / this.Focusstep;
                    this.textBoxFocus.Text = pLValue.ToString();
                    this.trackBar3.Enabled = true;
                }
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Writes position × WBstep in Manual mode. If the camera's Get fails, nothing is sent and
        /// no error is raised.
        /// </summary>
        private void trackBar7_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.WhiteBalance, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, this.trackBar7.Value * this.WBstep, VideoProcAmpFlags.Manual);
                    this.textBoxWhiteBalance.Text = (this.trackBar7.Value * this.WBstep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// Toggles white balance between Auto and Manual. Leaving Auto sets the slider to value /
        /// WBstep, which must fall within -100..100.
        /// </summary>
        private void checkBoxAutoWhiteBalance_CheckedChanged(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                int pLValue;
                VideoProcAmpFlags pLFlags;
                DsError.ThrowExceptionForHR(this.m_ivpa.Get(VideoProcAmpProperty.WhiteBalance, out pLValue, out pLFlags));
                int hr = this.checkBoxAutoWhiteBalance.Checked ? this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, pLValue, VideoProcAmpFlags.Auto) : this.m_ivpa.Set(VideoProcAmpProperty.WhiteBalance, pLValue, VideoProcAmpFlags.Manual);
                if (this.checkBoxAutoWhiteBalance.Checked)
                {
                    this.trackBar7.Enabled = false;
                }
                else
                {
                    this.trackBar7.Value = pLValue / this.WBstep;
                    this.textBoxWhiteBalance.Text = pLValue.ToString();
                    this.trackBar7.Enabled = true;
                }
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Backlight compensation works like the white balance slider: position × BLstep in Manual
        /// mode, skipped if Get fails.
        /// </summary>
        private void trackBar8_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.BacklightCompensation, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.BacklightCompensation, this.trackBar8.Value * this.BLstep, VideoProcAmpFlags.Manual);
                    this.textBoxBackLight.Text = (this.trackBar8.Value * this.BLstep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// Brightness: position × Brightstep in Manual mode, skipped if Get fails.
        /// </summary>
        private void trackBar11_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.Brightness, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.Brightness, this.trackBar11.Value * this.Brightstep, VideoProcAmpFlags.Manual);
                    this.textBoxBrightness.Text = (this.trackBar11.Value * this.Brightstep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// Contrast: position × Contraststep in Manual mode, skipped if Get fails.
        /// </summary>
        private void trackBar9_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.Contrast, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.Contrast, this.trackBar9.Value * this.Contraststep, VideoProcAmpFlags.Manual);
                    this.textBoxContrast.Text = (this.trackBar9.Value * this.Contraststep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// Saturation: position × Saturationstep in Manual mode, skipped if Get fails.
        /// </summary>
        private void trackBar10_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.Saturation, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.Saturation, this.trackBar10.Value * this.Saturationstep, VideoProcAmpFlags.Manual);
                    this.textBoxSaturation.Text = (this.trackBar10.Value * this.Saturationstep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// Sharpness: position × Sharpnessstep in Manual mode, skipped if Get fails.
        /// </summary>
        private void trackBar12_Scroll(object sender, EventArgs e)
        {
            if (this.devid != -1)
            {
                DsDevice[] devicesOfCat = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                IBaseFilter devFilter = null;
                DsError.ThrowExceptionForHR(((IFilterGraph2)new FilterGraph()).AddSourceFilterForMoniker(devicesOfCat[this.devid].Mon, null, devicesOfCat[this.devid].Name, out devFilter));
                this.m_ivpa = (IAMVideoProcAmp)devFilter;
                VideoProcAmpFlags pLFlags;
                if (this.m_ivpa.Get(VideoProcAmpProperty.Sharpness, out _, out pLFlags) == 0)
                {
                    int hr = this.m_ivpa.Set(VideoProcAmpProperty.Sharpness, this.trackBar12.Value * this.Sharpnessstep, VideoProcAmpFlags.Manual);
                    this.textBoxSharpness.Text = (this.trackBar12.Value * this.Sharpnessstep).ToString();
                    DsError.ThrowExceptionForHR(hr);
                }
            }
        }

        /// <summary>
        /// The new orientation takes effect at the next Capture. A cleared selection stores -1,
        /// which leaves frames unflipped.
        /// </summary>
        private void comboBoxOrientation_SelectedIndexChanged(object sender, EventArgs e) => this.orientation = this.comboBoxOrientation.SelectedIndex;

        /// <summary>
        /// The finally makes base.Dispose run even if disposing the components throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeComponents();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
                base.Dispose(false);
        }
    }
}
