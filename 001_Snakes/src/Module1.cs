/*
 * Declares native imports from the C runtime, kernel32 and a library named "cr", and holds the
 * program entry point plus a few small helpers. Main allows only one running instance, scans the
 * arguments for a wall-mode switch, checks that config.cfg exists, and then runs the net2serial
 * form with the file name and mode until the form closes. ConvertColorBitmapToGrayscaleBitmap
 * locks the pixel memory of a 24- or 32-bit bitmap and writes one weighted gray byte per pixel
 * into a new 8-bit indexed bitmap. ReleaseBlock hands a block back to the C runtime's free.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal class Module1 {
    /// <summary>
    /// Every import sets SetLastError, so Marshal.GetLastWin32Error can read the native error code
    /// after a call. SuppressUnmanagedCodeSecurity removes the runtime's security stack walk on
    /// each call. Imports from msvcrt use Cdecl, and imports from kernel32 use StdCall.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* dest, int value, uint count);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memcpy(void* dest, void* src, uint count);

    /// <summary>
    /// destSize is the full capacity of dest in bytes, including the terminating zero. The call
    /// returns a nonzero error code if src does not fit.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int strcpy_s(sbyte* dest, uint destSize, sbyte* src);

    /// <summary>
    /// Converts UTF-16 text to the given code page and returns the number of bytes written. With
    /// textSize 0, nothing is written and the return value is the buffer size needed.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int WideCharToMultiByte(uint codePage, uint flags, char* wideText, int wideLength, sbyte* text, int textSize, sbyte* defaultChar, int* usedDefaultChar);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint strlen(sbyte* text);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* block);

    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int abs(int value);

    /// <summary>
    /// Computes number * numerator / denominator with a 64-bit intermediate and rounds the result.
    /// For example, MulDiv(100000, 100000, 1000) gives 10000000 even though the product overflows
    /// 32 bits. The call returns -1 on overflow or when denominator is 0.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int MulDiv(int number, int numerator, int denominator);

    /// <summary>
    /// Unlike memcpy, this copies correctly when source and destination overlap. It returns a
    /// nonzero error code and copies nothing if count exceeds destSize.
    /// </summary>
    [DllImport("msvcrt", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int memmove_s(void* dest, uint destSize, void* src, uint count);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int crChunkFileSendNet(cr_simple_net_op_t* op, CRChunkFile_s* cf);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CRChunkBlock_s* crChunkFileFindTypeID(CRChunkFile_s* cf, sbyte* type, uint n);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint crChunkBlockOptionAsUints(CRChunkBlock_s* block, sbyte* name, uint* values, uint max);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint cr_simple_net_accept_client(uint server);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cr_simple_net_op_init(cr_simple_net_op_t* op);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint cr_simple_net_server(sbyte* ip, sbyte* port);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int cr_simple_net_op_fail(cr_simple_net_op_t* op);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void crChunkUintsToBlockOption(CRChunkBlock_s* block, sbyte* name, uint* values, uint count);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int crReceiveFile(cr_simple_net_op_t* op, sbyte* folder, sbyte** path);

    [DllImport("cr", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CRChunkFile_s* crChunkFileRecvNet(cr_simple_net_op_t* op);

    /// <summary>
    /// Suspends only the calling thread for at least the given number of milliseconds.
    /// </summary>
    [DllImport("kernel32", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for dialogs, the clipboard and drag and
    /// drop.
    /// </summary>
    [System.STAThread]
    internal static int Main(string[] args) {
        int result;
        int index;
        string configFile;
        configFile = null;
        int vrWallMode;
        string argument = null;
        // The lookup includes this process itself, so a count of 1 means no other process of the
        // same name is running. Any unrelated program with the same executable name also counts.
        if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length == 1) {
            // Both calls must happen before the first window is created.
            // SetCompatibleTextRenderingDefault throws once a window exists.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            vrWallMode = 0;
            // This is a relative path, so it is resolved against the current working directory,
            // not the folder that holds the executable.
            configFile = "config.cfg";
            index = 0;
            while (index < args.Length) {
                argument = args[index];
                // The comparison is exact and case-sensitive. Other arguments are ignored, and
                // repeating the switch has no further effect.
                if (argument.Equals("/VRWall_ON")) {
                    vrWallMode = 1;
                } // if (argument.Equals...
                index = index + 1;
            } // while (index < ...
            // Only existence is checked here. Reading and parsing the file are left to the form.
            if (!System.IO.File.Exists(configFile)) {
                System.Windows.Forms.MessageBox.Show(string.Format("Cannot open configuration file {0}!", configFile), "Notification", System.Windows.Forms.MessageBoxButtons.OK);
                result = -1;
            } else {
                try {
                    // Run blocks until the main form closes. An exception escaping the form ends
                    // the process with -1, as the other failures do.
                    System.Windows.Forms.Application.Run(new net2serial.net2serial_form(configFile, vrWallMode));
                    result = 0;
                } catch (System.Exception) {
                    result = -1;
                } // try-catch
            } // if..else
        } else {
            System.Windows.Forms.MessageBox.Show("This application can only be startet once.", "Notification", System.Windows.Forms.MessageBoxButtons.OK);
            result = -1;
        } // if ..else
        return result;
    } // Main

    /// <summary>
    /// The block must come from the same C runtime's malloc. Passing null does nothing, as the C
    /// standard defines for free.
    /// </summary>
    internal static unsafe void ReleaseBlock(void* block) {
        free(block);
    } // ReleaseBlock

    internal static float SquareFloat(float a) {
        // The product is computed in double and then narrowed, so 3.0f gives 9.0f. A result beyond
        // the float range becomes infinity.
        float rv = (float)((double)a * (double)a);
        return rv;
    } // SquareFloat

    internal static int SquareInt(int a) {
        // In an unchecked context, an overflow wraps instead of throwing. For example, 46341 *
        // 46341 = 2147488281 exceeds int.MaxValue and comes back as -2147479015.
        int rv = a * a;
        return rv;
    } // SquareInt

    /// <summary>
    /// Returns a new bitmap that the caller owns and must dispose; the source is never modified.
    /// Output palette index i is the opaque gray (i, i, i), so each stored byte is its own
    /// brightness.
    /// </summary>
    internal static unsafe System.Drawing.Bitmap ConvertColorBitmapToGrayscaleBitmap(System.Drawing.Bitmap sourceBMP) {
        uint row;
        System.Drawing.Bitmap gray = null;
        uint col;
        uint bytesPerPixel;
        int i;
        uint srcOffset;
        byte* src;
        int srcStride;
        uint height;
        uint width;
        System.Drawing.Imaging.BitmapData grayData;
        System.Drawing.Imaging.BitmapData sourceData;
        byte* dst;
        int grayStride;
        System.Drawing.Rectangle grayRect;
        System.Drawing.Rectangle sourceRect;
        System.Drawing.Imaging.PixelFormat format;
        System.IntPtr sourceScan;
        System.IntPtr grayScan;
        System.Drawing.Imaging.ColorPalette palette = null;
        sourceData = null;
        grayData = null;
        width = (uint)sourceBMP.Width;
        height = (uint)sourceBMP.Height;
        gray = new System.Drawing.Bitmap((int)width, (int)height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        // The Palette getter returns a copy, which is why the filled palette is assigned back
        // afterwards. Without that step, the bitmap keeps its default colors.
        palette = gray.Palette;
        i = 0;
        while (i < 256) {
            System.Drawing.Color shade = System.Drawing.Color.FromArgb(255, i, i, i);
            palette.Entries[i] = shade;
            i = i + 1;
        } // while (i < 256)
        gray.Palette = palette;
        if (sourceBMP.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed) {
            // Indexed 8-bit input is cloned as it is and keeps its own palette, which need not be
            // grayscale. The bitmap built above is released in this case.
            gray.Dispose();
            gray = (System.Drawing.Bitmap)sourceBMP.Clone();
        } else {
            bytesPerPixel = 0u;
            format = sourceBMP.PixelFormat;
            // Only 24-bit RGB, 32-bit RGB and 32-bit ARGB are converted. Any other format, such as
            // 16-bit or premultiplied ARGB, disposes the new bitmap and throws.
            if (format == System.Drawing.Imaging.PixelFormat.Format24bppRgb) {
                bytesPerPixel = 3u;
            } else if (format == System.Drawing.Imaging.PixelFormat.Format32bppRgb || format == System.Drawing.Imaging.PixelFormat.Format32bppArgb) {
                bytesPerPixel = 4u;
            } else {
                gray.Dispose();
                throw new System.InvalidOperationException("Image format not supported");
            } // if..else
            sourceRect = new System.Drawing.Rectangle(0, 0, (int)width, (int)height);
            // The source is locked in its own format so that no conversion copy is made. In
            // memory, these formats store each pixel as blue, green, red and then an optional
            // fourth byte.
            sourceData = sourceBMP.LockBits(sourceRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, sourceBMP.PixelFormat);
            grayRect = new System.Drawing.Rectangle(0, 0, (int)width, (int)height);
            grayData = gray.LockBits(grayRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            // A stride is the number of bytes per row including padding to a multiple of 4. For
            // example, a 5-pixel row is 15 bytes at 24 bits and gets a stride of 16, while the
            // gray row is 5 bytes and gets a stride of 8. That is why rows are addressed by row *
            // stride and never by width.
            srcStride = sourceData.Stride;
            grayStride = grayData.Stride;
            sourceScan = sourceData.Scan0;
            src = (byte*)sourceScan.ToPointer();
            grayScan = grayData.Scan0;
            dst = (byte*)grayScan.ToPointer();
            row = 0u;
            while (row < height) {
                srcOffset = 0u;
                col = 0u;
                while (col < width) {
                    // Luminosity weighting of the blue, green and red bytes.
                    dst[(int)row * grayStride + (int)col] = (byte)((uint)(0.11400000005960464 * (float)src[(int)row * srcStride + (int)srcOffset] + 0.5870000123977661 * (float)src[(int)row * srcStride + (int)srcOffset + 1] + 0.29899999499320984 * (float)src[(int)row * srcStride + (int)srcOffset + 2]) & 255);
                    // Worked example: a gray value of 200 with a fourth byte of 128 gives 200 *
                    // 128 / 255 = 100.39, which truncates to 100.
                    if (4u == bytesPerPixel) {
                        // The gray value is scaled by the fourth byte divided by 255, so a pixel
                        // with alpha 128 keeps about half of its gray value.
                        dst[(int)row * grayStride + (int)col] = (byte)((uint)(dst[(int)row * grayStride + (int)col] * ((float)src[(int)row * srcStride + (int)srcOffset + 3] / 255d)) & 255);
                    } // if (4u == bytesPerPixel)
                    // srcOffset steps across the bytes of one source row, while col indexes the
                    // one-byte gray row.
                    srcOffset = srcOffset + bytesPerPixel;
                    col = col + 1;
                } // while (col < width)
                row = row + 1;
            } // while (row < height)
            // Both locks are released before the bitmaps are returned or used again, because a
            // locked bitmap cannot be drawn or locked a second time.
            sourceBMP.UnlockBits(sourceData);
            gray.UnlockBits(grayData);
        } // if ..else
        return gray;
    } // ConvertColorBitmapToGrayscaleBitmap
} // Module1
