/*
 * Opens a DirectShow camera and answers camera commands that arrive as chunk files over the cr
 * network library. InitWebcamDS finds the camera by name and builds a graph in which a sample
 * grabber keeps the latest RGB32 frame. It then sizes an unmanaged buffer from the connected
 * format and fills the form with the control ranges and the largest resolution offered. MainLoop
 * never touches the camera itself: it raises one do-flag per command and polls until every flag
 * and inProgress are clear, so the code handling a command must clear its flag and leave its
 * result in ReturnStatus. devid, written by InitWebcamDS, also decides the status of the init
 * command.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DirectShowLib;

namespace Webcam
{
    /// <summary>
    /// Record of one cr network operation: the client socket and a failure flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct cr_simple_net_op_t
    {
        /// <summary>
        /// Field order and types must match the native record, because MainLoop passes it by ref to
        /// the cr functions.
        /// </summary>
        public uint sock;
        public int fail;
    }

    public partial class Form1
    {
        /// <summary>
        /// Every cr entry point is called with the cdecl convention, and string arguments go out
        /// with the default ANSI marshalling of DllImport.
        /// </summary>
        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint cr_simple_net_server(string ip, string port);

        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint cr_simple_net_accept_client(uint server);

        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cr_simple_net_op_init(ref cr_simple_net_op_t op);

        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cr_simple_net_op_fail(ref cr_simple_net_op_t op);

        /// <summary>
        /// Returns the received chunk file as an opaque pointer; MainLoop judges success only
        /// afterwards, through cr_simple_net_op_fail on the same op.
        /// </summary>
        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr crChunkFileRecvNet(ref cr_simple_net_op_t op);

        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern int crChunkFileSendNet(ref cr_simple_net_op_t op, IntPtr cf);

        /// <summary>
        /// MainLoop passes 0 for n and treats IntPtr.Zero as "no webcam block".
        /// </summary>
        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr crChunkFileFindTypeID(IntPtr cf, string type, uint n);

        /// <summary>
        /// The return value is the number of values read; MainLoop acts only when it is exactly 1.
        /// </summary>
        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint crChunkBlockOptionAsUints(IntPtr block, string name, uint[] values, uint max);

        [DllImport("cr", CallingConvention = CallingConvention.Cdecl)]
        private static extern void crChunkUintsToBlockOption(IntPtr block, string name, uint[] values, uint count);

        /// <summary>
        /// Opens the camera named devname at width x height: capture graph with a sample grabber
        /// buffering RGB32 frames into buffer, preview into pictureBox1, and the control ranges.
        /// When the camera is not found, devid stays -1.
        /// </summary>
        public void InitWebcamDS(int width, int height)
        {
            // devid ends up as the index of the last device whose name equals devname, so when two
            // cameras share a name the later one is used.
            DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            this.devid = -1;
            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i].Name == this.devname)
                    this.devid = i;
            }
            // On this early return no graph, buffer or ranges are set up; MainLoop then answers
            // command 4 with status 2.
            if (this.devid == -1)
                return;

            this.pIFilterGraph2 = (IFilterGraph2)new FilterGraph();
            this.capGraph = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            DsError.ThrowExceptionForHR(this.capGraph.SetFiltergraph(this.pIFilterGraph2));
            // capFilter is the source filter; later it is also cast to IAMCameraControl and
            // IAMVideoProcAmp.
            DsError.ThrowExceptionForHR(this.pIFilterGraph2.AddSourceFilterForMoniker(devices[this.devid].Mon, null, devices[this.devid].Name, out this.capFilter));

            // Requested resolution through the stream configuration of the capture pin.
            object streamConfigObject;
            DsError.ThrowExceptionForHR(this.capGraph.FindInterface(PinCategory.Capture, MediaType.Video, this.capFilter, typeof(IAMStreamConfig).GUID, out streamConfigObject));
            IAMStreamConfig streamConfig = (IAMStreamConfig)streamConfigObject;
            AMMediaType media;
            DsError.ThrowExceptionForHR(streamConfig.GetFormat(out media));
            VideoInfoHeader format = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            format.BmiHeader.Width = width;
            format.BmiHeader.Height = height;
            // PtrToStructure returned a managed copy, so the new width and height reach SetFormat
            // only after being written back into formatPtr.
            Marshal.StructureToPtr(format, media.formatPtr, false);
            DsError.ThrowExceptionForHR(streamConfig.SetFormat(media));
            // Only the media type is freed here; streamConfig stays in use for the capability scan
            // at the end.
            DsUtils.FreeAMMediaType(media);

            // Sample grabber buffering RGB32 samples, passed on to the null renderer. (Mono's
            // libgdiplus reads a 24-bit Bitmap built on a buffer as 32-bit, so Capture needs 32.)
            this.sampGrabber = (ISampleGrabber)new SampleGrabber();
            // Only major type, subtype and format type are given; the grabber takes the frame size
            // from the connection that RenderStream makes.
            media = new AMMediaType();
            media.majorType = MediaType.Video;
            media.subType = MediaSubType.RGB32;
            media.formatType = FormatType.VideoInfo;
            DsError.ThrowExceptionForHR(this.sampGrabber.SetMediaType(media));
            DsUtils.FreeAMMediaType(media);
            // Buffering keeps the latest sample inside the grabber so that a frame can be fetched
            // from it later into buffer.
            DsError.ThrowExceptionForHR(this.sampGrabber.SetBufferSamples(true));
            this.GrabFilter = (IBaseFilter)this.sampGrabber;
            this.NullFilter = (IBaseFilter)new NullRenderer();
            DsError.ThrowExceptionForHR(this.pIFilterGraph2.AddFilter(this.GrabFilter, "Grabber"));
            DsError.ThrowExceptionForHR(this.pIFilterGraph2.AddFilter(this.NullFilter, "Null Renderer"));
            // Capture pin to grabber to null renderer: frames pass through the grabber without
            // being shown on this branch.
            DsError.ThrowExceptionForHR(this.capGraph.RenderStream(PinCategory.Capture, MediaType.Video, this.capFilter, this.GrabFilter, this.NullFilter));

            // Preview inside pictureBox1.
            DsError.ThrowExceptionForHR(this.capGraph.RenderStream(PinCategory.Preview, MediaType.Video, this.capFilter, null, null));
            // The filter graph object itself provides IVideoWindow and IMediaControl, so both are
            // plain casts of pIFilterGraph2.
            this.pIVideoWindow = (IVideoWindow)this.pIFilterGraph2;
            DsError.ThrowExceptionForHR(this.pIVideoWindow.put_Owner(this.pictureBox1.Handle));
            DsError.ThrowExceptionForHR(this.pIVideoWindow.put_WindowStyle(WindowStyle.Child | WindowStyle.ClipSiblings));
            // The video window takes the picture box size at this moment; a later resize of
            // pictureBox1 is not followed here.
            DsError.ThrowExceptionForHR(this.pIVideoWindow.SetWindowPosition(0, 0, this.pictureBox1.Width, this.pictureBox1.Height));
            this.pIMediaControl = (IMediaControl)this.pIFilterGraph2;
            DsError.ThrowExceptionForHR(this.pIMediaControl.Run());

            // Sample format and buffer from the type the grabber is connected with.
            media = new AMMediaType();
            // The connected type holds the real sample format, which can differ from the requested
            // width and height.
            DsError.ThrowExceptionForHR(this.sampGrabber.GetConnectedMediaType(media));
            this.pVideoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            DsUtils.FreeAMMediaType(media);
            this.Bitmap_Info_header = this.pVideoHeader.BmiHeader;
            // For a 640 x 480 RGB32 frame ImageSize is 2560 bytes a row times 480 rows, 1,228,800
            // bytes. Each call allocates a fresh block into buffer.
            this.buffersize = this.Bitmap_Info_header.ImageSize;
            this.buffer = Marshal.AllocCoTaskMem(this.buffersize);

            // Ranges of the camera controls.
            int dflt;
            CameraControlFlags cameraFlags;
            // The HRESULTs of GetRange are not passed to ThrowExceptionForHR, so a property the
            // camera lacks does not abort the initialisation; defaults and flags are discarded
            // into dflt and the flag variables.
            this.m_icc = (IAMCameraControl)this.capFilter;
            this.m_icc.GetRange(CameraControlProperty.Focus, out this.Focusmin, out this.Focusmax, out this.Focusstep, out dflt, out cameraFlags);
            this.m_icc.GetRange(CameraControlProperty.Exposure, out this.Exposuremin, out this.Exposuremax, out this.Exposurestep, out dflt, out cameraFlags);
            this.m_icc.GetRange(CameraControlProperty.Tilt, out this.Tiltmin, out this.Tiltmax, out this.Tiltstep, out dflt, out cameraFlags);
            this.m_icc.GetRange(CameraControlProperty.Iris, out this.Irismin, out this.Irismax, out this.Irisstep, out dflt, out cameraFlags);
            VideoProcAmpFlags procAmpFlags;
            this.m_ivpa = (IAMVideoProcAmp)this.capFilter;
            this.m_ivpa.GetRange(VideoProcAmpProperty.WhiteBalance, out this.WBmin, out this.WBmax, out this.WBstep, out dflt, out procAmpFlags);
            this.m_ivpa.GetRange(VideoProcAmpProperty.BacklightCompensation, out this.BLmin, out this.BLmax, out this.BLstep, out dflt, out procAmpFlags);
            this.m_ivpa.GetRange(VideoProcAmpProperty.Brightness, out this.Brightmin, out this.Brightmax, out this.Brightstep, out dflt, out procAmpFlags);
            this.m_ivpa.GetRange(VideoProcAmpProperty.Contrast, out this.Contrastmin, out this.Contrastmax, out this.Contraststep, out dflt, out procAmpFlags);
            this.m_ivpa.GetRange(VideoProcAmpProperty.Saturation, out this.Saturationmin, out this.Saturationmax, out this.Saturationstep, out dflt, out procAmpFlags);
            this.m_ivpa.GetRange(VideoProcAmpProperty.Sharpness, out this.Sharpnessmin, out this.Sharpnessmax, out this.Sharpnessstep, out dflt, out procAmpFlags);

            // Largest resolution the camera offers.
            int count;
            int size;
            int maxWidth = 0;
            int maxHeight = 0;
            // size is the byte count of one capability structure; caps is only a scratch block
            // that GetStreamCaps fills.
            DsError.ThrowExceptionForHR(streamConfig.GetNumberOfCapabilities(out count, out size));
            IntPtr caps = Marshal.AllocCoTaskMem(size);
            for (int i = 0; i < count; i++)
            {
                DsError.ThrowExceptionForHR(streamConfig.GetStreamCaps(i, out media, caps));
                format = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
                DsUtils.FreeAMMediaType(media);
                // The largest pixel area wins and, because the test is strict, an equal area later
                // in the list does not replace it. For 320x240, 640x480 and 1280x720 the last one
                // wins with 921,600 pixels. With no capabilities both boxes show 0.
                if (format.BmiHeader.Width * format.BmiHeader.Height > maxWidth * maxHeight)
                {
                    maxWidth = format.BmiHeader.Width;
                    maxHeight = format.BmiHeader.Height;
                }
            }
            Marshal.FreeCoTaskMem(caps);
            this.textBox4.Text = maxWidth.ToString();
            this.textBox3.Text = maxHeight.ToString();
        }

        /// <summary>
        /// Remote side of the queued commands, run by Thread1: accepts the calibration client and
        /// for each chunk file runs the "command" of its "webcam" block through the command timer
        /// (1 capture, 2 exposure, 3 focus, 4 init, 5 disconnect, 6 white balance), then sends
        /// the file back with the option "status". A failed operation ends the connection.
        /// </summary>
        public void MainLoop()
        {
            // The server socket is made once; the outer loop then serves one client after another
            // and never ends.
            this.serversock = cr_simple_net_server(this.ServerIP, this.ServerPort);
            while (true)
            {
                // Blocks until a client connects; only this one client is served until its
                // connection fails.
                this.calutilsock = cr_simple_net_accept_client(this.serversock);
                this.connected = true;
                while (this.connected)
                {
                    // A fresh op each round, initialised first, and only then given the client
                    // socket.
                    cr_simple_net_op_t op = new cr_simple_net_op_t();
                    cr_simple_net_op_init(ref op);
                    op.sock = this.calutilsock;
                    IntPtr cf = crChunkFileRecvNet(ref op);
                    if (cr_simple_net_op_fail(ref op) != 0)
                    {
                        // Clearing connected makes continue leave the inner loop, so the code goes
                        // back to accept a new client.
                        this.connected = false;
                        continue;
                    }
                    // A file without a webcam block, or whose command does not hold exactly one
                    // value, is sent back unchanged.
                    IntPtr block = crChunkFileFindTypeID(cf, "webcam", 0);
                    uint[] command = new uint[1];
                    if (block != IntPtr.Zero && crChunkBlockOptionAsUints(block, "command", command, 1) == 1)
                    {
                        // A command outside 1 to 6 raises no flag, so the wait ends at once unless
                        // inProgress is set, and the reply carries ReturnStatus.
                        switch (command[0])
                        {
                            case 1: this.doCapture = true; break;
                            case 2: this.doExposure = true; break;
                            case 3: this.doFocus = true; break;
                            case 4: this.doInit = true; break;
                            case 5: this.doDisconnect = true; break;
                            case 6: this.doWhiteBalance = true; break;
                        }
                        // Wait until timer_CommandLoop has run the command.
                        while (this.doCapture || this.doExposure || this.doFocus || this.doInit || this.doDisconnect || this.doWhiteBalance || this.inProgress)
                            Thread.Sleep(10);
                        // The array starts at 0. Command 4 gives 0 when the camera was found and 2
                        // otherwise; command 5 keeps 0; every other command copies ReturnStatus,
                        // for example 3 after a focus run that left ReturnStatus at 3.
                        uint[] status = new uint[1];
                        if (command[0] == 4)
                            status[0] = this.devid != -1 ? 0u : 2u;
                        else if (command[0] != 5)
                            status[0] = (uint)this.ReturnStatus;
                        // The status goes into the received block itself, so the reply is the same
                        // file with this option added.
                        crChunkUintsToBlockOption(block, "status", status, 1);
                    }
                    // A failed send ends the connection in the same way as a failed receive.
                    crChunkFileSendNet(ref op, cf);
                    if (cr_simple_net_op_fail(ref op) != 0)
                        this.connected = false;
                }
            }
        }
    }
}
