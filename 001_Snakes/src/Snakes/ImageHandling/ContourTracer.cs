/*
 * Finds the boundaries of foreground regions in a binary bitmap. A raster scan spots the start of
 * each unvisited outer boundary and each unvisited hole boundary. TraceContour then follows that
 * boundary step by step, collecting Points into one ArrayList per contour. A second bitmap of the
 * same size marks scanned pixels, contour pixels and probed background pixels, so no boundary is
 * started twice. AssignBitmap must run before FindContours, which locks both bitmaps only while it
 * runs.
 */
using System;
using System.Drawing;
using System.Collections;

namespace Snakes.ImageHandling
{
    public partial class ContourTracer
    {
        /// <summary>
        /// FindSuccessor updates this in place; Delta indexes delta and gives the next direction to
        /// probe.
        /// </summary>
        private class DirectionalPoint
        {
            public Point Pixel;
            public int Delta;
        }

        private BinaryBitmap unmodifiedRegion;
        private BinaryBitmap visitedRegion;

        private ArrayList innerContours;
        private ArrayList outerContours;

        private int maxContourLength;

        /// <summary>
        /// Index 0 is right, 1 down, 2 left and 3 up in image coordinates, so adding 1 turns
        /// clockwise on screen and adding 3 turns one step back.
        /// </summary>
        private static Size[] delta;

        public ArrayList InnerContours
        {
            get
            {
                return innerContours;
            }
        }
        public ArrayList OuterContours
        {
            get
            {
                return outerContours;
            }
        }
        public int MaxContourLength
        {
            get
            {
                return maxContourLength;
            }
        }

        public ContourTracer()
        {
            unmodifiedRegion = null;
            visitedRegion = null;

            innerContours = new ArrayList();
            outerContours = new ArrayList();
        }

        //AssignBitmap--------------------------
        public void AssignBitmap(BinaryBitmap bitmap)
        {
            // Kept by reference; this class only reads it.
            unmodifiedRegion = bitmap;

            visitedRegion = new BinaryBitmap(unmodifiedRegion.Bmp.Width, unmodifiedRegion.Bmp.Height);
            visitedRegion.Lock();
            visitedRegion.Clear(0);
            visitedRegion.Unlock();
        }

        #region Search By Contour (SBC) - search unset and continous 1-bit-areas
        
        //Finde Konturen. Hierbei werden alle Konturen nach "außen" und nach "innen" gefunden.
        public void FindContours()
        {
            int x, y;
            bool isInner = false;
            DirectionalPoint visited = new DirectionalPoint();

            innerContours.Clear();
            outerContours.Clear();

            int nX = unmodifiedRegion.Bmp.Width;

            int nY = unmodifiedRegion.Bmp.Height;
            maxContourLength = 0;

            unmodifiedRegion.Lock();
            visitedRegion.Lock();

            for (y = 1; y < (nY - 1); y++)
            {
                // Tracks whether the previous pixel in the row was foreground, so 0-to-1 and
                // 1-to-0 transitions are found; it resets at each row.
                isInner = false;

                for (x = 1; x < (nX - 1); x++)
                {
                    if (unmodifiedRegion.CheckBit(x, y))
                    {
                        // A step onto foreground that no trace reached starts an outer contour,
                        // probing right first.
                        if (!isInner && !visitedRegion.CheckBit(x, y))
                        {
                            visited.Pixel.X = x;
                            visited.Pixel.Y = y;
                            visited.Delta = 0;

                            //method -> trace contour
                            TraceOuterContour(visited);

                            // Keeps the largest point count of any contour so far.
                            maxContourLength = ((maxContourLength <
                                ((ArrayList)outerContours[outerContours.Count - 1]).Count))
                                ? ((ArrayList)outerContours[outerContours.Count - 1]).Count : maxContourLength;
                        }

                        isInner = true;
                    }
                    else
                    {
                        // A background pixel after foreground that no trace probed lies in a hole.
                        // Its boundary is traced from the foreground pixel on the left, probing
                        // downwards first.
                        if (isInner && !visitedRegion.CheckBit(x, y))
                        {
                            visited.Pixel.X = x - 1;
                            visited.Pixel.Y = y;
                            visited.Delta = 1;

                            //method -> trace contour
                            TraceInnerContour(visited);

                            maxContourLength = (maxContourLength <
                                ((ArrayList)innerContours[innerContours.Count - 1]).Count) ?
                                ((ArrayList)innerContours[innerContours.Count - 1]).Count : maxContourLength;
                        }

                        isInner = false;
                    }

                    // Marks every scanned pixel, so later traces and rows skip it.
                    visitedRegion.SetBit(x, y);
                }
            }

            unmodifiedRegion.Unlock();
            visitedRegion.Unlock();
        }


        // Finde die Konturen
        private void TraceOuterContour(DirectionalPoint start)
        {
            // Erzeuge Outer-Contour
            ArrayList outerContour = new ArrayList();
            outerContours.Add(outerContour);

            // Erzeuge Contour
            TraceContour(start, outerContour);
        }

        private void TraceInnerContour(DirectionalPoint start)
        {
            // Erzeuge Inner-Contour
            ArrayList innerContour = new ArrayList();
            innerContours.Add(innerContour);

            // Erzeuge Contour
            TraceContour(start, innerContour);
        }

        // Verfolge die Kontur ab dem Startpunkt und sammle ihre Pixel.
        private void TraceContour(DirectionalPoint start, ArrayList contour)
        {
            // Works on a copy because the caller reuses one DirectionalPoint for every start, and
            // start.Pixel must stay fixed for the end test.
            DirectionalPoint current = new DirectionalPoint();
            current.Pixel = start.Pixel;
            current.Delta = start.Delta;
            Point pixel;
            Point second = start.Pixel;
            Point last = new Point(-1, -1);
            bool firstStep = true;

            // Die erste Suche beginnt in Startrichtung, jede weitere eine Richtung zurückgedreht.
            // Ende: wieder am Startpixel und der nächste Schritt führt zum selben Pixel wie der
            // erste Schritt (auch bei Einzelpixel, einpixeliger Linie und Loch).
            while (true)
            {
                pixel = current.Pixel;
                if (!firstStep)
                {
                    // Turns one step back before searching, so the path keeps hugging the region
                    // on the same side.
                    current.Delta = (current.Delta + 3) % 4;
                }
                FindSuccessor(current);
                if (firstStep)
                {
                    second = current.Pixel;
                }
                else if (pixel == start.Pixel && current.Pixel == second)
                {
                    break;
                }
                // Bleibt der Weg auf einem Pixel stehen (Umkehr), wird es nur einmal eingetragen.
                if (pixel != last)
                {
                    contour.Add(pixel);
                    visitedRegion.SetBit(pixel.X, pixel.Y);
                    last = pixel;
                }
                firstStep = false;
            }
        }

        /// <summary>
        /// Probes up to three directions, turning clockwise after each background hit and marking
        /// that pixel visited. On a hit it moves there and keeps the direction. If all three miss,
        /// the pixel stays put with Delta advanced three times. The next call then reaches the
        /// pixel it came from on its second probe. Example: an isolated pixel with direction 0
        /// misses right, down and left and ends with Delta 3.
        /// </summary>
        private void FindSuccessor(DirectionalPoint DP)
        {
            int i;
            Point point = new Point();

            for (i = 0; i < 3; i++)
            {
                point = DP.Pixel + delta[DP.Delta];
                if (unmodifiedRegion.CheckBit(point.X, point.Y))
                {
                    DP.Pixel = point;
                    break;
                }
                else
                {
                    visitedRegion.SetBit(point.X, point.Y);
                    DP.Delta = (DP.Delta + 1) % 4;
                }
            }
        }
        #endregion

        #region static delta variable
        
        //static delta variable for deltapoint coordinates
        static ContourTracer()
        {
            delta = new Size[4];
            delta[0] = new Size(1, 0);
            delta[1] = new Size(0, 1);
            delta[2] = new Size(-1, 0);
            delta[3] = new Size(0, -1);
        }
        #endregion
    }
}
