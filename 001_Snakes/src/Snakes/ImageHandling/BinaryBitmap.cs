/*
 * Wraps a 1-bit-per-pixel GDI+ bitmap and gives bit-level access to its pixel buffer. It also
 * computes a bounding box of the foreground and runs 3x3 erosion, dilation, opening and closing.
 * Pixel access goes through a raw pointer that is valid only between Lock and Unlock, so bit,
 * border, clear and bounding-box calls must sit inside such a pair. The morphology methods take
 * and release the lock themselves. They write into a fresh bitmap of the same size, then dispose
 * the old bitmap and adopt the new one. Bits are addressed most-significant-bit first, so the
 * leftmost pixel of a byte is 0x80.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Snakes.ImageHandling
{
    public partial class BinaryBitmap : IDisposable
    {
        /// <summary>
        /// Replaced by a new instance after every erosion or dilation; the previous instance is
        /// disposed at that point.
        /// </summary>
        private Bitmap m_Bmp;
        /// <summary>
        /// Starts as the whole image and is changed only by CalcBoundingBox; morphology leaves it
        /// as it is.
        /// </summary>
        private Rectangle m_EnclosingRectangle;
        private BitmapData m_bitmapData;

        /// <summary>
        /// Row length in bits, used to turn (x, y) into a bit offset. It is the width rounded up to
        /// a multiple of 32, which is Stride * 8 for the 4-byte-aligned rows GDI+ uses. Example:
        /// width 40 gives 64 bits, i.e. 8 bytes per row.
        /// </summary>
        private int m_width_bits;
        /// <summary>
        /// Cached by Lock and set to null by Unlock; the bit operations dereference it without any
        /// check.
        /// </summary>
        private unsafe byte* m_pixels;

        #region properties
        //in Property: get-Block darf die Klassenvariable bzw. den dahinter verborgenen Wert nicht leeren!
        //dies darf ausschliesslich in set- bzw. in disposing() passieren!
        public Bitmap Bmp
        {
            get { return m_Bmp; }
        }

        public unsafe byte* Data
        {
            get { return (byte*)m_bitmapData.Scan0.ToPointer(); }
        }

        public int Stride
        {
            get { return m_bitmapData.Stride; }
        }

        /// <summary>
        /// Returned boxed as a ValueType, so callers unbox it to Rectangle.
        /// </summary>
        public ValueType ForeGroundRectangle
        {
            get { return m_EnclosingRectangle; }
        }

        #endregion

        //Konstruktor
        public unsafe BinaryBitmap(int width, int height)
        {
            m_Bmp = null;
            m_bitmapData = null;
            m_width_bits = 0;
            m_pixels = null;

            m_Bmp = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
            m_EnclosingRectangle = Rectangle.FromLTRB(0, 0, width, height);

            // Round width up to the next multiple of 32
            m_width_bits = (width + 31) & ~31;
        }

        #region dispose
        //Disposable
        #region IDisposable Member
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_Bmp != null)
                {
                    m_Bmp.Dispose();
                }
            }
            // dieser Codierung wird nicht gefolgt: Release unmanaged Resources
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion

        // Lock the bitmap into system memory.
        public unsafe void Lock()
        {
            Rectangle rect = new Rectangle(0, 0, m_Bmp.Width, m_Bmp.Height);
            // Locks the whole image for reading and writing in its own 1bpp format, so the buffer
            // layout matches what DetermineBytePositionAndMask assumes.
            m_bitmapData = m_Bmp.LockBits(rect, ImageLockMode.ReadWrite, m_Bmp.PixelFormat);
            m_pixels = Data;
        }

        public unsafe void Unlock()
        {
            m_Bmp.UnlockBits(m_bitmapData);
            m_pixels = null;
        }

        /// <summary>
        /// No bounds check is made here; callers use IsPositionValid first if a coordinate may fall
        /// outside. Example: with 64 bits per row, (10, 2) gives bit offset 138, byte 17 (row 2,
        /// byte 1) and mask 1 &lt;&lt; (7 - 2) = 0x20.
        /// </summary>
        private unsafe void DetermineBytePositionAndMask(int x, int y, byte** bytePtr, byte* mask)
        {
            int iPos = y * m_width_bits + x;
            *bytePtr = m_pixels + (iPos >> 3);
            *mask = (byte)(1 << (7 - (iPos & 7)));
        }

        //Füllt den gesperrten Puffer mit dem angegebenen Byte-Wert (wie memset).
        public unsafe void Clear(int value)
        {
            // Covers Stride * Height bytes, so the padding bits at the end of each row are filled
            // as well.
            Module1.memset(m_pixels, value, (uint)(Stride * m_Bmp.Height));
        }

        //Liefert, ob das Bit an (X,Y) gesetzt ist.
        public unsafe bool CheckBit(int x, int y)
        {
            byte* bytePtr;
            byte mask;
            DetermineBytePositionAndMask(x, y, &bytePtr, &mask);
            return (*bytePtr & mask) != 0;
        }

        //Setzt das Bit an (X,Y) auf 1.
        public unsafe void SetBit(int x, int y)
        {
            byte* bytePtr;
            byte mask;
            DetermineBytePositionAndMask(x, y, &bytePtr, &mask);
            *bytePtr |= mask;
        }

        //Setzt das Bit an (X,Y) auf 0.
        public unsafe void ResetBit(int x, int y)
        {
            byte* bytePtr;
            byte mask;
            DetermineBytePositionAndMask(x, y, &bytePtr, &mask);
            *bytePtr &= (byte)~mask;
        }

        //Überprüfen, ob die (X,Y)-Kordinate im Bitmap (innerhalb des Bitmaps) liegt
        public bool IsPositionValid(int x, int y)
        {
            return ((x >= 0) && (x < m_Bmp.Width) && (y >= 0) && (y < m_Bmp.Height));
        }

        #region Border bits
        //Gibt einem Binärbild einen Rand hinzu.
        //SetBorderBit alle Rand-Bits auf 1.
        public void SetBorderBits()
        {
            // Needs the bitmap locked. Corners are written twice, and with a width or height of 1
            // both calls in a loop hit the same pixel.
            int x, y;

            int iImWidth = m_Bmp.Width;
            int iImHeight = m_Bmp.Height;

            //linke und rechte vertikale Bildkante setzen
            for (y = 0; y < iImHeight; y++)
            {
                SetBit(0, y);
                SetBit(iImWidth - 1, y);
            }

            //horizontale Bildkante setzen
            for (x = 0; x < iImWidth; x++)
            {
                SetBit(x, 0);
                SetBit(x, iImHeight - 1);
            }
        }

        //Gibt einem Binärbild einen Rand dazu.
        //ResetBorderBit alle Rand-Bits auf 0.
        public void ResetBorderBits()
        {
            int x, y;

            int iImWidth = m_Bmp.Width;
            int iImHeight = m_Bmp.Height;

            //linke und rechte vertikale Bildkante reseten
            for (y = 0; y < iImHeight; y++)
            {
                ResetBit(0, y);
                ResetBit(iImWidth - 1, y);
            }

            //horizontale Bildkante reseten
            for (x = 0; x < iImWidth; x++)
            {
                ResetBit(x, 0);
                ResetBit(x, iImHeight - 1);
            }
        }
        #endregion

        #region Bounding Box
        //Berechne die Bounding-Box.
        ///<summary>
        ///Berechne die minimale umschließende Rechteck-Fläche eines gegebenen Bildes.
        /// 
        /// Ein Bit-Muster ist eine Abfolge von Nullen und Einsen (auch Bits genannt)
        /// unbenannter Länge. Anhand der Statusverteilung wird hier die äußere 
        /// Grenze der sich ergebenden Startmenge der 1-Bits bestimmt.
        ///</summary>
        public unsafe void CalcBoundingBox()
        {
            // Needs the bitmap locked. It scans whole bytes, so x1 and x2 are byte columns within
            // Stride (padding included), not pixel columns. A byte counts as foreground when any
            // of its bits is set.
            Rectangle rctResult;

            int w = Stride;
            int h = m_Bmp.Height;

            // Minima start at the far end and maxima at 0, so the first foreground byte sets all
            // four.
            int x1 = w;
            int x2 = 0;
            int y1 = h;
            int y2 = 0;

            int x, y;
            byte* p;
            for (y = 0; y < h; y++)
            {
                p = m_pixels + y * w;
                for (x = 0; x < w; x++, p++)
                {
                    //if pixel white
                    if (*p > 0)
                    {
                        if (x < x1)
                        {
                            x1 = x;
                        }

                        if (x > x2)
                        {
                            x2 = x;
                        }

                        if (y < y1)
                        {
                            y1 = y;
                        }

                        if (y > y2)
                        {
                            y2 = y;
                        }
                    }
                }
            }

            // Makes the maxima exclusive edges for Rectangle.FromLTRB.
            x2 += 1;
            y2 += 1;

            // Grows the box by one on every side, clamped to 0..Stride and 0..Height. Example:
            // foreground in byte columns 2..4 and rows 5..9 gives left 1, top 4, right 6, bottom
            // 11.
            int d = 1;
            int top = ((y1 - d) < 0) ? 0 : (y1 - d);
            int left = ((x1 - d) < 0) ? 0 : (x1 - d);
            int right = ((x2 + d) > w) ? w : (x2 + d);
            int bottom = ((y2 + d) > h) ? h : (y2 + d);

            rctResult = Rectangle.FromLTRB(left, top, right, bottom);
            m_EnclosingRectangle = rctResult;
        }
        #endregion

        #region Filter
        /// <summary>
        /// An output pixel becomes 1 only when it and all eight neighbours are 1; everything else,
        /// including the image's outer ring, stays 0.
        /// </summary>
        public unsafe void Erode_Ones()
        {
            Morph_Ones(
                new Morph_Func_Border_Delegate(Erode_Ones_First),
                new Morph_Func_Inner_Delegate(Erode_Ones_Inner),
                new Morph_Func_Border_Delegate(Erode_Ones_Last));
        }

        /// <summary>
        /// Handles the 0x80 pixel, whose left neighbour is bit 0x01 of the previous byte. m1 and m2
        /// AND the rows above, at and below, so a set bit means that column is 1 in all three rows.
        /// w is the row stride in bytes.
        /// </summary>
        private unsafe void Erode_Ones_First(byte* Im, byte* Om, int w)
        {
            byte* Imu, Imd;
            byte m1, m2;

            Imu = Im - w;
            Imd = Im + w;

            m1 = (byte)((*Imu) & (*Im) & (*Imd));
            m2 = (byte)((*(Imu - 1)) & (*(Im - 1)) & (*(Imd - 1)));

            if (((m2 & 0x01) == 0x01) && ((m1 & 0xc0) == 0xc0))
            {
                *Om = (byte)(*Om | 0x80);
            }
        }

        /// <summary>
        /// Handles bits start..end-1, whose whole neighbourhood lies in this byte, so start must be
        /// at least 1 and end at most 7.
        /// </summary>
        private unsafe void Erode_Ones_Inner(byte* Im, byte* Om, int w, int start, int end)
        {
            int iCol;
            byte mask;

            byte* pImu = Im - w;
            byte* pImd = Im + w;

            byte ms = (byte)((*pImu) & (*Im) & (*pImd));
            const int ERODE_MASK = 0xe0;

            for (iCol = start; iCol < end; iCol++)
            {
                // Covers bits iCol-1, iCol and iCol+1. Example: iCol = 3 gives 0xE0 >> 2 = 0x38,
                // and a match sets output bit 0x80 >> 3 = 0x10.
                mask = (byte)(ERODE_MASK >> (iCol - 1));

                if ((ms & mask) == mask)
                {
                    *Om = (byte)(*Om | (0x80 >> iCol));
                }
            }
        }

        /// <summary>
        /// Mirror of Erode_Ones_First for the 0x01 pixel, needing this byte's 0x03 columns and the
        /// next byte's 0x80 column.
        /// </summary>
        private unsafe void Erode_Ones_Last(byte* Im, byte* Om, int w)
        {
            byte* Imu, Imd;
            byte m1, m2;

            Imu = Im - w;
            Imd = Im + w;
            m1 = (byte)((*Imu) & (*Im) & (*Imd));
            m2 = (byte)((*(Imu + 1)) & (*(Im + 1)) & (*(Imd + 1)));

            if (((m1 & 0x03) == 0x03) && ((m2 & 0x80) == 0x80))
            {
                *Om = (byte)(*Om | 0x01);
            }
        }

        /// <summary>
        /// Each visited 1 pixel sets itself and its eight neighbours in the output. Pixels on the
        /// outer ring are never visited, so they do not spread.
        /// </summary>
        public unsafe void Dilate_Ones()
        {
            Morph_Ones(
                new Morph_Func_Border_Delegate(Dilate_Ones_First),
                new Morph_Func_Inner_Delegate(Dilate_Ones_Inner),
                new Morph_Func_Border_Delegate(Dilate_Ones_Last));
        }

        /// <summary>
        /// Writes the three-column block around the 0x80 pixel into the output rows above, at and
        /// below. Writes go only to the output, so new pixels never spread again within the same
        /// pass.
        /// </summary>
        private unsafe void Dilate_Ones_First(byte* Im, byte* Om, int w)
        {
            byte* Omu, Omd;
            Omu = Om - w;
            Omd = Om + w;

            if ((*Im & 0x80) > 0)
            {
                *(Omu - 1) |= 0x01;
                *Omu |= 0xc0;
                *(Om - 1) |= 0x01;
                *Om |= 0xc0;
                *(Omd - 1) |= 0x01;
                *Omd |= 0xc0;
            }
        }

        private unsafe void Dilate_Ones_Inner(byte* Im, byte* Om, int w, int start, int end)
        {
            int iCol;
            byte mask;
            byte* Omu, Omd;
            Omu = Om - w;
            Omd = Om + w;

            const int DILATE_MASK = 0xe0;

            for (iCol = start; iCol < end; iCol++)
            {
                // These are the three output bits centred on input bit iCol, e.g. iCol = 6 gives
                // 0x07.
                mask = (byte)(DILATE_MASK >> (iCol - 1));

                if ((*Im & (0x80 >> iCol)) > 0)
                {
                    *Omu |= mask;
                    *Om |= mask;
                    *Omd |= mask;
                }
            }
        }

        private unsafe void Dilate_Ones_Last(byte* Im, byte* Om, int w)
        {
            byte* Omu, Omd;
            Omu = Om - w;
            Omd = Om + w;

            if ((*Im & 0x01) > 0)
            {
                *(Omu) |= 0x03;
                *(Omu + 1) |= 0x80;
                *(Om) |= 0x03;
                *(Om + 1) |= 0x80;
                *(Omd) |= 0x03;
                *(Omd + 1) |= 0x80;
            }
        }

        /// <summary>
        /// Dilating then eroding fills gaps and holes about one pixel wide; each step allocates and
        /// swaps in a new bitmap.
        /// </summary>
        public void Closing_Ones()
        {
            Dilate_Ones();
            Erode_Ones();
        }

        public void Opening_Ones()
        {
            Erode_Ones();
            Dilate_Ones();
        }

        /// <summary>
        /// Allocates a zeroed output of the same size and walks every row except the first and
        /// last. In each byte it calls First for bit 0x80, Inner for the middle bits and Last for
        /// bit 0x01. As a result, every pixel with all eight neighbours inside the image is handled
        /// exactly once. The input's WidthBytes is used as the row step for both bitmaps, since
        /// they share size and format.
        /// </summary>
        private unsafe void Morph_Ones(
            BinaryBitmap.Morph_Func_Border_Delegate MorphFirst,
            BinaryBitmap.Morph_Func_Inner_Delegate MorphInner,
            BinaryBitmap.Morph_Func_Border_Delegate MorphLast)
        {
            BinaryBitmap OutImg = null;
            byte* pIm;
            byte* pOm;
            int WidthBytes;
            Lock();

            int ImWidth = m_Bmp.Width;
            int ImHeight = m_Bmp.Height;
            WidthBytes = Stride;
            int iRow, iCol;

            // Whole bytes of real pixels per row; the column loop works on bytes, so it needs at
            // least two of them. The remaining bits of a partial last byte follow the loop.
            int OmStride = ImWidth >> 3;

            //Mögliche Restbits
            int nrbits = m_width_bits - ImWidth;
            // Equals Width mod 8, the pixels in a partial last byte. Example: width 20 gives
            // nrbits 12 and (32 - 12) & 7 = 4.
            int remaining = (32 - nrbits) & 7;

            // Starting empty lets erosion only set bits and dilation OR neighbourhoods together.
            OutImg = new BinaryBitmap(ImWidth, ImHeight);
            OutImg.Lock();
            OutImg.Clear(0);

            for (iRow = 1; iRow < ImHeight - 1; iRow++)
            {
                pIm = Data + (iRow * WidthBytes);
                pOm = OutImg.Data + (iRow * OutImg.Stride);

                // Byte 0 gets bits 1..7; bit 0 (x = 0) has no left neighbour.
                MorphInner(pIm, pOm, WidthBytes, 1, 7);
                MorphLast(pIm, pOm, WidthBytes);

                for (iCol = 1; iCol < OmStride - 1; iCol++)
                {
                    pIm = pIm + 1;
                    pOm = pOm + 1;

                    MorphFirst(pIm, pOm, WidthBytes);
                    MorphInner(pIm, pOm, WidthBytes, 1, 7);
                    MorphLast(pIm, pOm, WidthBytes);
                }

                pIm = pIm + 1;
                pOm = pOm + 1;

                // Bit 7 of the last whole byte is left to the switch, since it is either the last
                // pixel or needs the partial next byte.
                MorphFirst(pIm, pOm, WidthBytes);
                MorphInner(pIm, pOm, WidthBytes, 1, 7);
                //Letztes Byte der aktuellen Zeile behandeln.
                switch (remaining)
                {
                    // Width a multiple of 8: bit 7 here is the last pixel and is skipped.
                    case 0:
                        break;
                    // Bit 7 takes its right neighbour from the next byte, whose single pixel is
                    // the last one.
                    case 1:
                        MorphLast(pIm, pOm, WidthBytes);
                        break;
                    case 2:
                        MorphLast(pIm, pOm, WidthBytes);
                        pIm = pIm + 1;
                        pOm = pOm + 1;
                        MorphFirst(pIm, pOm, WidthBytes);
                        break;
                    // Inner covers bits 1..remaining-2 and skips the last pixel. Example:
                    // remaining 4 gives Inner(1, 3), handling x = 17 and 18 of width 20.
                    default:
                        MorphLast(pIm, pOm, WidthBytes);
                        pIm = pIm + 1;
                        pOm = pOm + 1;
                        MorphFirst(pIm, pOm, WidthBytes);
                        MorphInner(pIm, pOm, WidthBytes, 1, remaining - 1);
                        break;
                }
            }

            Unlock();
            OutImg.Unlock();

            // This object takes over the output's bitmap; OutImg is not disposed, so that bitmap
            // stays usable.
            if (m_Bmp != null)
            {
                m_Bmp.Dispose();
            }

            m_Bmp = OutImg.Bmp;
        }

        /// <summary>
        /// Both kinds get input and output byte pointers and the row stride; inner callbacks also
        /// get the bit range.
        /// </summary>
        private unsafe delegate void Morph_Func_Border_Delegate(byte* Im, byte* Om, int w);
        private unsafe delegate void Morph_Func_Inner_Delegate(byte* Im, byte* Om, int w, int start, int end);
        #endregion

    }
}
