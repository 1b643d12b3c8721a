// Stand-in for DirectShowLib, which no registry here serves, and for what stands behind it:
// DirectShow and one camera. Only the members the Webcam Server calls. The camera keeps a range,
// step, default, value and Auto/Manual flag for each property across graphs, and computes RGB24
// or RGB32 frames, as the sample grabber asks, at the size set through its stream configuration: a bright quadrilateral on a darker
// ground with a mark in the top-left corner, whose brightness rises with Exposure. While a
// property is in Auto mode it reads as its default, the value the camera settles on. Nothing is
// drawn into a preview window: a renderer is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA");
        public static readonly Guid Preview = new Guid("FB6C4282-0353-11D1-905F-0000C0CC16BA");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
        public static readonly Guid RGB32 = new Guid("E436EB7E-524F-11CE-9F53-0020AF0BA770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
    }

    public enum CameraControlProperty { Pan, Tilt, Zoom, Exposure, Iris, Focus }

    public enum VideoProcAmpProperty { Brightness, Contrast, Saturation, Sharpness, WhiteBalance, BacklightCompensation }

    [Flags]
    public enum CameraControlFlags { None = 0, Auto = 1, Manual = 2 }

    [Flags]
    public enum VideoProcAmpFlags { None = 0, Auto = 1, Manual = 2 }

    [Flags]
    public enum WindowStyle { Child = 0x40000000, ClipSiblings = 0x04000000 }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
        public int ImageSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mt)
        {
            if (mt.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mt.formatPtr);
            mt.formatPtr = IntPtr.Zero;
            mt.formatSize = 0;
        }

        // An RGB24 or RGB32 video type of the given size.
        internal static AMMediaType VideoType(int width, int height, Guid subType)
        {
            VideoInfoHeader header = new VideoInfoHeader();
            header.BmiHeader.Width = width;
            header.BmiHeader.Height = height;
            header.BmiHeader.BitCount = (short)(subType == MediaSubType.RGB32 ? 32 : 24);
            header.BmiHeader.ImageSize = ((width * header.BmiHeader.BitCount / 8 + 3) & ~3) * height;
            AMMediaType mt = new AMMediaType();
            mt.majorType = MediaType.Video;
            mt.subType = subType;
            mt.formatType = FormatType.VideoInfo;
            mt.formatSize = Marshal.SizeOf(typeof(VideoInfoHeader));
            mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
            Marshal.StructureToPtr(header, mt.formatPtr, false);
            return mt;
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public class DsDevice
    {
        /// <summary>
        /// This stub lists one fixed camera whose Mon is the camera object itself, while
        /// DirectShowLib enumerates the devices installed on the system and gives each an IMoniker.
        /// </summary>
        private static readonly DsDevice[] videoInputDevices = { new DsDevice("Stand-in Camera", new CameraDevice()) };

        public string Name { get; private set; }
        public CameraDevice Mon { get; private set; }

        private DsDevice(string name, CameraDevice mon)
        {
            Name = name;
            Mon = mon;
        }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            return category == FilterCategory.VideoInputDevice ? videoInputDevices : new DsDevice[0];
        }
    }

    public interface IBaseFilter
    {
    }

    public interface IFilterGraph2
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int AddSourceFilterForMoniker(CameraDevice pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IMediaControl
    {
        int Run();
        int StopWhenReady();
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr Owner);
        int put_WindowStyle(WindowStyle WindowStyle);
        int SetWindowPosition(int Left, int Top, int Width, int Height);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IFilterGraph2 pfg);
        int FindInterface(Guid pCategory, Guid pType, IBaseFilter pbf, Guid riid, out object ppint);
        int RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IAMStreamConfig
    {
        int GetFormat(out AMMediaType pmt);
        int SetFormat(AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetBufferSamples(bool BufferThem);
        int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer);
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags);
        int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags);
        int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
        int Get(VideoProcAmpProperty Property, out int lValue, out VideoProcAmpFlags Flags);
    }

    public class FilterGraph : IFilterGraph2, IMediaControl, IVideoWindow
    {
        /// <summary>
        /// Returns 0 without adding anything, unlike DirectShow, where the filter becomes part of
        /// the graph.
        /// </summary>
        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            return 0;
        }

        public int AddSourceFilterForMoniker(CameraDevice pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = pMoniker;
            return 0;
        }

        /// <summary>
        /// Nothing is started here; in DirectShow Run starts the graph's streaming.
        /// </summary>
        public int Run()
        {
            return 0;
        }

        public int StopWhenReady()
        {
            return 0;
        }

        /// <summary>
        /// The video window calls are ignored and succeed, so nothing is placed in the owner
        /// window, unlike DirectShow's video renderer.
        /// </summary>
        public int put_Owner(IntPtr Owner)
        {
            return 0;
        }

        public int put_WindowStyle(WindowStyle WindowStyle)
        {
            return 0;
        }

        public int SetWindowPosition(int Left, int Top, int Width, int Height)
        {
            return 0;
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IFilterGraph2 pfg)
        {
            return 0;
        }

        /// <summary>
        /// Category, media type and riid are ignored: the source filter itself is returned when it
        /// has IAMStreamConfig, whereas DirectShow searches the matching pin for the requested
        /// interface.
        /// </summary>
        public int FindInterface(Guid pCategory, Guid pType, IBaseFilter pbf, Guid riid, out object ppint)
        {
            ppint = pbf as IAMStreamConfig;
            return ppint != null ? 0 : unchecked((int)0x80004002); // E_NOINTERFACE
        }

        /// <summary>
        /// No filters are connected; only a grabber passed as the middle filter is tied to the
        /// camera, and the preview call does nothing, unlike DirectShow, which builds and connects
        /// the stream.
        /// </summary>
        public int RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            SampleGrabber grabber = pfCompressor as SampleGrabber;
            if (grabber != null)
                grabber.Source = (CameraDevice)pSource;
            return 0;
        }
    }

    public class NullRenderer : IBaseFilter
    {
    }

    public class SampleGrabber : IBaseFilter, ISampleGrabber
    {
        internal CameraDevice Source;
        private bool buffering;
        private Guid subType = MediaSubType.RGB24;

        public int SetMediaType(AMMediaType pmt)
        {
            subType = pmt.subType;
            return 0;
        }

        public int GetConnectedMediaType(AMMediaType pmt)
        {
            // Called before RenderStream, Source is null and this throws, while DirectShow returns
            // VFW_E_NOT_CONNECTED.
            AMMediaType mt = DsUtils.VideoType(Source.Width, Source.Height, subType);
            pmt.majorType = mt.majorType;
            pmt.subType = mt.subType;
            pmt.formatType = mt.formatType;
            pmt.formatSize = mt.formatSize;
            pmt.formatPtr = mt.formatPtr;
            return 0;
        }

        public int SetBufferSamples(bool BufferThem)
        {
            buffering = BufferThem;
            return 0;
        }

        /// <summary>
        /// A new frame is computed on each call and a too small buffer is filled only partly,
        /// whereas DirectShow copies the last buffered sample, gives the needed size when pBuffer
        /// is null and returns E_OUTOFMEMORY when the buffer is too small.
        /// </summary>
        public int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer)
        {
            if (!buffering || Source == null)
                return unchecked((int)0x80040227); // VFW_E_WRONG_STATE
            byte[] frame = Source.Frame(subType == MediaSubType.RGB32 ? 4 : 3);
            pBufferSize = Math.Min(pBufferSize, frame.Length);
            Marshal.Copy(frame, 0, pBuffer, pBufferSize);
            return 0;
        }
    }

    // The camera behind the moniker: its capture filter, controls and stream configuration.
    public class CameraDevice : IBaseFilter, IAMCameraControl, IAMVideoProcAmp, IAMStreamConfig
    {
        private class Setting
        {
            public int Min, Max, Step, Default, Value;
            public bool Auto;
        }

        private static readonly int[,] sizes = { { 320, 240 }, { 640, 480 }, { 1280, 720 } };
        private readonly Dictionary<Enum, Setting> settings = new Dictionary<Enum, Setting>();
        internal int Width = 640;
        internal int Height = 480;

        internal CameraDevice()
        {
            Add(CameraControlProperty.Zoom, 0, 100, 1, 0);
            Add(CameraControlProperty.Exposure, -12, 0, 1, -6);
            Add(CameraControlProperty.Focus, 0, 200, 5, 100);
            Add(CameraControlProperty.Pan, -27, 27, 1, 0);
            Add(CameraControlProperty.Tilt, -16, 16, 1, 0);
            Add(CameraControlProperty.Iris, -100, 100, 1, 0);
            Add(VideoProcAmpProperty.WhiteBalance, -5000, 5000, 50, 4500);
            Add(VideoProcAmpProperty.BacklightCompensation, -100, 100, 1, 0);
            Add(VideoProcAmpProperty.Brightness, -100, 100, 1, 0);
            Add(VideoProcAmpProperty.Contrast, -100, 100, 1, 0);
            Add(VideoProcAmpProperty.Saturation, -100, 100, 1, 0);
            Add(VideoProcAmpProperty.Sharpness, -100, 100, 1, 0);
        }

        private void Add(Enum property, int min, int max, int step, int dflt)
        {
            settings[property] = new Setting { Min = min, Max = max, Step = step, Default = dflt, Value = dflt };
        }

        private int GetRange(Enum property, out int min, out int max, out int step, out int dflt)
        {
            Setting s = settings[property];
            min = s.Min;
            max = s.Max;
            step = s.Step;
            dflt = s.Default;
            return 0;
        }

        private int Get(Enum property, out int value, out bool auto)
        {
            Setting s = settings[property];
            auto = s.Auto;
            value = s.Auto ? s.Default : s.Value;
            return 0;
        }

        private int Set(Enum property, int value, bool auto)
        {
            settings[property].Value = value;
            settings[property].Auto = auto;
            return 0;
        }

        public int GetRange(CameraControlProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags)
        {
            pCapsFlags = CameraControlFlags.Auto | CameraControlFlags.Manual;
            return GetRange(Property, out pMin, out pMax, out pSteppingDelta, out pDefault);
        }

        public int Set(CameraControlProperty Property, int lValue, CameraControlFlags Flags)
        {
            return Set(Property, lValue, Flags == CameraControlFlags.Auto);
        }

        public int Get(CameraControlProperty Property, out int lValue, out CameraControlFlags Flags)
        {
            bool auto;
            int hr = Get(Property, out lValue, out auto);
            Flags = auto ? CameraControlFlags.Auto : CameraControlFlags.Manual;
            return hr;
        }

        public int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags)
        {
            pCapsFlags = VideoProcAmpFlags.Auto | VideoProcAmpFlags.Manual;
            return GetRange(Property, out pMin, out pMax, out pSteppingDelta, out pDefault);
        }

        public int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags)
        {
            return Set(Property, lValue, Flags == VideoProcAmpFlags.Auto);
        }

        public int Get(VideoProcAmpProperty Property, out int lValue, out VideoProcAmpFlags Flags)
        {
            bool auto;
            int hr = Get(Property, out lValue, out auto);
            Flags = auto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual;
            return hr;
        }

        public int GetFormat(out AMMediaType pmt)
        {
            pmt = DsUtils.VideoType(Width, Height, MediaSubType.RGB24);
            return 0;
        }

        public int SetFormat(AMMediaType pmt)
        {
            VideoInfoHeader header = (VideoInfoHeader)Marshal.PtrToStructure(pmt.formatPtr, typeof(VideoInfoHeader));
            Width = header.BmiHeader.Width;
            Height = header.BmiHeader.Height;
            return 0;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = sizes.GetLength(0);
            piSize = 128;
            return 0;
        }

        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            // pSCC is left untouched here, while DirectShow fills it with the capability structure
            // for iIndex.
            ppmt = DsUtils.VideoType(sizes[iIndex, 0], sizes[iIndex, 1], MediaSubType.RGB24);
            return 0;
        }

        // One frame of 3 or 4 bytes a pixel (blue, green, red, opaque alpha), rows bottom-up and
        // padded to 4 bytes.
        internal byte[] Frame(int bytesPerPixel)
        {
            int stride = (Width * bytesPerPixel + 3) & ~3;
            byte[] frame = new byte[stride * Height];
            int exposure;
            bool auto;
            Get(CameraControlProperty.Exposure, out exposure, out auto);
            double gain = Math.Pow(2, exposure + 6);
            for (int y = 0; y < Height; y++)
            {
                // Row y from the top; the quadrilateral narrows towards the bottom.
                double inset = Width * (0.15 + 0.1 * y / Height);
                bool wall = y > Height / 5 && y < Height * 4 / 5;
                for (int x = 0; x < Width; x++)
                {
                    bool mark = x < Width / 10 && y < Height / 10;
                    double level = mark || (wall && x > inset && x < Width - inset) ? 200 : 60;
                    byte value = (byte)Math.Min(255, level * gain);
                    int i = (Height - 1 - y) * stride + bytesPerPixel * x;
                    frame[i] = value;
                    frame[i + 1] = value;
                    frame[i + 2] = value;
                    if (bytesPerPixel == 4)
                        frame[i + 3] = 255;
                }
            }
            return frame;
        }
    }
}
