using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

using System.Collections;

namespace Snakes.ImageHandling
{
    /// <summary>
    /// Automatische Konturinitialisierung per Region-Growing, ausgeführt in einem eigenen Thread.
    /// </summary>
    public partial class SnakeInitializationByRegionGrowing : System.Threading.CustomThread
    {
        /// <summary>Bitmap zur Berechnung der Initialkonturen.</summary>
        private Bitmap regionGrowingBitmap;
        /// <summary>Maske, um Region einfärblich zu überlagern.</summary>
        private BinaryBitmap regionGrowingMask;

        /// <summary>Startpunkt zur Regionausbreitung</summary>
        private Point seedPixel;
        /// <summary>Gray-Wert des Startpunktes.</summary>
        private byte seedGray;

        /// <summary>Schwellwert für die Regionausbreitung.</summary>
        private byte tolerance;
        /// <summary>Spalten-Versatz.</summary>
        private int colOffset;
        /// <summary>Zeilen-Versatz.</summary>
        private int rowOffset;

        /// <summary>Länge automatisch gelöschter Abschnitte in Prozent, relativ zur Gesamtlänge.</summary>
        private int autoDeletePercentalLength;
        /// <summary>Flag morphologische Operationen durchführen?</summary>
        private bool performMorphologicalOperations;
        /// <summary>Flag automatischer Löschvorgang?</summary>
        private bool autoThinOut;
        /// <summary>Skalierungsfaktor zwischen Region-Growing-Bitmap und Snakes-Bitmap.</summary>
        private float scale;
        
        /// <summary>ArrayList für alle gefundenen Initialkonturen.</summary>
        private ArrayList extractedSnakes;


        /// <summary>Äußere Kontur.</summary>
        public WallContour c_outer;
        /// <summary>Innere Kontur.</summary>
        public WallContour c_inner;

        /// <summary>Eigenschaft zur Erfragung des Gray-Wertes des Startpunktes.</summary>
        public byte SeedGray
        {
            // Read-access to private member
            get
            {
                return seedGray;
            }
        }
        

        /// <summary>Eigenschaft zur Erfragung und zum Setzen des Schwellwertes.</summary>
        public byte Tolerance
        {
            // Read-access to private member
            get
            {
                return tolerance;
            }

            // Write-access to private member
            set
            {
                this.tolerance = value;
            }
        }
        
        /// <summary>Eigenschaft zur Erfragung und zum Setzen der Löschlänge in Prozent.</summary>
        public int AutoDeletePercentalLength
        {
            // Read-access to private member
            get
            {
                return autoDeletePercentalLength;
            }

            // Write-access to private member
            set
            {
                this.autoDeletePercentalLength = value;
            }
        }
        

        /// <summary>Eigenschaft, ob morphologische Operationen durchgeführt werden.</summary>
        /// <returns>Morphologisches Opening</returns>
        public bool PerformMorphologicalOperations
        {
            // Read-access to private member
            get
            {
                return performMorphologicalOperations;
            }

            // Write-access to private member
            set
            {
                this.performMorphologicalOperations = value;
            }
        }
        

        /// <summary>Eigenschaft für den automatischen Löschvorgang.</summary>
        /// <returns>Automatischer Löschvorgang</returns>
        /// <remarks>Flag automatischer Löschvorgang?</remarks>
        public bool AutoThinOut
        {
            // Read-access to private member
            get
            {
                return autoThinOut;
            }

            // Write-access to private member
            set
            {
                this.autoThinOut = value;
            }
        }
        

        /// <summary>Eigenschaft zur Erfragung der gefundenen Initialkonturen.</summary>
        public ArrayList ExtractedSnakes
        {
            // Read-access to private member
            get
            {
                return extractedSnakes;
            }
        }


        /**
         * Default-Konstruktor der Initial-Snake-by-Region-Growing-Klasse.
         * 
         * */
        public SnakeInitializationByRegionGrowing() : base("Region-Growing-Thread")
        {
            // The base constructor has already started the worker thread at this point, and it
            // waits for StartRegionGrowing.
            this.regionGrowingBitmap = null;
            this.regionGrowingMask = null;

            this.tolerance = 10;
            this.colOffset = 0;
            this.rowOffset = 0;
            this.autoDeletePercentalLength = 10;
            this.performMorphologicalOperations = true;
            this.autoThinOut = true;
            this.scale = 1;
				
            try 
						{
                // Liste für die gefundenen Konturen bereitstellen.
                this.extractedSnakes = new ArrayList();

                // Innere und äußere Kontur anlegen.
                c_outer = new WallContour();     
                c_inner = new WallContour();				
						} 
						catch
						{
              // Bei Fehlern die Ressourcen der Basisklasse freigeben.
							base.Dispose(true);
							// Base disposal ends the worker thread that was already started, so it
							// is not left running when construction fails.
							throw;
						} 
        } // Ende: public SnakeInitializationByRegionGrowing()  .

        /// <summary>Gibt die Region-Growing-Maske frei.</summary>
        private void ReleaseMask()
        {
            if (regionGrowingMask != null)
            {
                regionGrowingMask.Dispose();
            }
        }

        /// <summary>Weist die Bitmap für das Region-Growing und den Skalierungsfaktor zu.</summary>
        public void AssignBitmap(Bitmap bitmap, float regionGrowingBitmapScale)
        {
            this.regionGrowingBitmap = bitmap;
            this.scale = regionGrowingBitmapScale;
        }

        /// <summary>Setzt den skalierten Startpunkt und startet die Berechnung im Thread.</summary>
        public void StartRegionGrowing(int x, int y)
        {
            // The seed is given in caller coordinates and scaled into the region-growing bitmap.
            // With x=320 and scale 0.5 this gives 160. The cast cuts off any fraction.
            this.seedPixel.X = (int)(x * (double)this.scale);
            this.seedPixel.Y = (int)(y * (double)this.scale);
            // The bitmap, tolerance and flags must be set before this call, because the worker
            // reads them once Execute begins.
            StartExecution();
        }

        /// <summary>Glättet den Regionsrand durch morphologisches Closing und Opening.</summary>
        private void SmoothRegionBorder()
        {
            // Closing comes first, filling small gaps in the region. Opening then removes small
            // protrusions. Swapping the two changes the resulting border.
            regionGrowingMask.Closing_Ones();
            regionGrowingMask.Opening_Ones();
        }

        /// <summary>Lässt die Region vom Startpunkt aus über alle 4-Nachbarn wachsen, deren Grauwert
        /// höchstens um den Schwellwert vom Grauwert des Startpunkts abweicht.</summary>
        private unsafe void GrowRegion()
        {
            Bitmap grayBitmap = Module1.ConvertColorBitmapToGrayscaleBitmap(regionGrowingBitmap);
            int width = grayBitmap.Width;
            int height = grayBitmap.Height;
            BitmapData grayData = grayBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte* gray = (byte*)grayData.Scan0.ToPointer();
            int stride = grayData.Stride;
            this.seedGray = gray[seedPixel.Y * stride + seedPixel.X];

            ReleaseMask();
            regionGrowingMask = new BinaryBitmap(width, height);
            regionGrowingMask.Lock();
            regionGrowingMask.Clear(0);

            // Flutfüllung mit eigenem Stapel der noch zu prüfenden Pixel.
            Stack pending = new Stack();
            pending.Push(seedPixel);
            while (pending.Count > 0)
            {
                Point p = (Point)pending.Pop();
                if (regionGrowingMask.IsPositionValid(p.X, p.Y) && !regionGrowingMask.CheckBit(p.X, p.Y)
                    && Math.Abs(gray[p.Y * stride + p.X] - seedGray) <= tolerance)
                {
                    regionGrowingMask.SetBit(p.X, p.Y);
                    pending.Push(new Point(p.X + 1, p.Y));
                    pending.Push(new Point(p.X - 1, p.Y));
                    pending.Push(new Point(p.X, p.Y + 1));
                    pending.Push(new Point(p.X, p.Y - 1));
                }
            }

            regionGrowingMask.ResetBorderBits();
            regionGrowingMask.Unlock();
            grayBitmap.UnlockBits(grayData);
            grayBitmap.Dispose();
        }

        /// <summary>Extrahiert die äußeren und inneren Konturen der Maske als Initialkonturen.</summary>
        private void ExtractInitialSnakes()
        {
            ContourTracer tracer = new ContourTracer();
            tracer.AssignBitmap(regionGrowingMask);
            tracer.FindContours();

            extractedSnakes.Clear();
            c_outer = new WallContour();
            c_inner = new WallContour();
            ArrayList[] contourLists = new ArrayList[] { tracer.OuterContours, tracer.InnerContours };
            WallContour[] longestContours = new WallContour[] { c_outer, c_inner };

            for (int i = 0; i < contourLists.Length; i++)
            {
                ArrayList longest = null;
                foreach (ArrayList contour in contourLists[i])
                {
                    // Punkte in die Koordinaten der Snakes-Bitmap zurückrechnen.
                    ArrayList snake = new ArrayList();
                    foreach (Point p in contour)
                    {
                        snake.Add(new Point((int)(p.X / scale) + colOffset, (int)(p.Y / scale) + rowOffset));
                    }
                    // Kurze Konturen nur bei AutoThinOut auslassen.
                    if (!autoThinOut || contour.Count * 100 >= autoDeletePercentalLength * tracer.MaxContourLength)
                    {
                        extractedSnakes.Add(snake);
                    }
                    if (longest == null || snake.Count > longest.Count)
                    {
                        longest = snake;
                    }
                }
                if (longest != null)
                {
                    foreach (Point p in longest)
                    {
                        longestContours[i].AddPoint(p.X, p.Y);
                    }
                }
            }
        }

        /// <summary>Berechnung im Thread: Region wachsen lassen, optional glätten und Konturen extrahieren.</summary>
        protected override void Execute()
        {
            // This runs on the worker thread. The steps depend on each other: the mask is grown
            // first, optionally smoothed, and only then are contours extracted from it.
            GrowRegion();
            if (performMorphologicalOperations)
            {
                SmoothRegionBorder();
            }
            ExtractInitialSnakes();
            Console.WriteLine("Automatische Konturinitialisierung beendet!");
        }

        /// <summary>Gibt die Maske und die Ressourcen der Basisklasse frei.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The worker thread is ended first, so it no longer uses the mask. The mask
                    // is released in finally even if this throws.
                    base.Dispose(true);
                }
                finally
                {
                    ReleaseMask();
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
