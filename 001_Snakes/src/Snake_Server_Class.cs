using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using Snakes.ImageHandling;


/*
 * Kontur aus einer Folge von Punkten; midpointX/midpointY summieren die Koordinaten auf.
 * */
public class WallContour {
    public System.Drawing.Point[] points;
    public Int32 numpoints = 0;
    public Double midpointX = 0.0;
    public Double midpointY = 0.0;

    public WallContour() {

    }

    /// <summary>
    /// points starts as null. Array.Resize creates the array on the first call and then grows it by
    /// one element each time, copying all existing points.
    /// </summary>
    public void AddPoint(Int32 x, Int32 y) {
        this.numpoints++;
        Array.Resize(ref points, numpoints);
        this.points[this.numpoints - 1].X = x;
        this.points[this.numpoints - 1].Y = y;
        // These fields hold sums, not averages. Divide them by numpoints to get the centre. For
        // points (2,4) and (4,8), the sums are 6 and 12 and the centre is (3,6).
        this.midpointX += x;
        this.midpointY += y;
    }

}

/**
 * Server für die automatische Konturinitialisierung mit Anzeige in der GUI.
 */
public class SnakeServer
{
    /// <summary>Konturinitialisierung per Region-Growing.</summary>
    private SnakeInitializationByRegionGrowing Snake;
    /// <summary>Bitmap zum Übertragen.</summary>
    private System.Drawing.Bitmap bm;
    /// <summary>Breite der zu übertragenden Bitmap in Pixeln.</summary>
    private int bmwidth;
    /// <summary>Höhe der zu übertragenden Bitmap in Pixeln.</summary>
    private int bmheight;
    /// <summary>Schwellwert für das Region-Growing.</summary>
    private byte Tolerance;
    /// <summary>Länge in Prozent für die automatische Entfernung von Abschnitten.</summary>
    private int AutoDeletePercentalLength;
    /// <summary>Flag automatische Entfernung.</summary>
    private bool AutoThinOut;
    /// <summary>Flag morphologische Operationen durchführen.</summary>
    private bool PerformMorphologicalOperations;

    /// <summary>IP-Adresse des Servers.</summary>
    private string ip;
    /// <summary>Portadresse des Servers.</summary>
    private int port;
    /// <summary>Socket-Kennung (Client).</summary>
    private uint calutilsock;
    /// <summary>Socket-Kennung (Server).</summary>
    private uint serversock;
    /// <summary>Container-File zum Abspeichern der Daten.</summary>
    private unsafe CRChunkFile_s *cf;
    /// <summary>Status für Bestehen der Verbindung.</summary>
    private bool connected;
    /// <summary>Zeichenkette mit Bilderindentifkation.</summary>
    private string namestring;
    /// <summary>Bitmap für GUI-Vorschau.</summary>
    private System.Drawing.Bitmap guibm;

    /// <summary>Haupt-Vorschau-Bereich in der GUI.</summary>
    private Panel panelSnakePreview;
    /// <summary>Bild-Aufname-Komponente in der GUI.</summary>
    private PictureBox snakePictureBox;
    /// <summary>Text-Meldungs-Komponente in der GUI.</summary>
    private RichTextBox snakeTextBox;


    /**
     * Führt das Region-Growing auf der übergebenen Bitmap aus und wartet auf dessen Ende.
     * */
    private SnakeInitializationByRegionGrowing getSnakePointsandCorners(Bitmap sbm)
    {
        // This method blocks the calling thread until the region growing is done.
        // Konturinitialisierung anlegen.
        SnakeInitializationByRegionGrowing snake = new SnakeInitializationByRegionGrowing();

        // Bitmap zuweisen (Skalierung 1).
        snake.AssignBitmap(sbm, 1);
        // Schwellwert setzen.
        snake.Tolerance = Tolerance;
        // Lösch-Long setzen.
        snake.AutoDeletePercentalLength = AutoDeletePercentalLength; 
        // AthoThinOut setzen.
        snake.AutoThinOut = AutoThinOut;
        // Flag morphologische Operation durchführen.
        snake.PerformMorphologicalOperations = PerformMorphologicalOperations;
        // Konturberechnung ab Bildmitte starten.
        snake.StartRegionGrowing(sbm.Width / 2,sbm.Height / 2);
        // Warten bis Berechnung beendet.
        snake.IdleEvent.WaitOne(-1,false);
        
        return snake;
    }


    /**
     * Bikdanzeige in der GUI per Thread aktualisieren.
     * */
    private void UpdateGUI(Bitmap bitmap)
    {
        if ((this.snakePictureBox != null) && (bitmap != null))
        {
            if (this.snakePictureBox.InvokeRequired)
            {
                // mehrfache Parameter für den Aufruf der Delegats-Methoden
                object[] objs = new object[] { this.snakePictureBox, bitmap };

                // Delegat für die Bilddarstellung aufrufen
                SetPicBoxImageDelegate DoSetPicBoxImage = new SetPicBoxImageDelegate(this.PicBoxImagesetter);
                
                // BeginInvoke returns at once, so the image is set later on the GUI thread and
                // this method does not wait for it.
                this.snakePictureBox.BeginInvoke(DoSetPicBoxImage, objs);
            }
            else
            {
                // Bilddarstellung direkt 
                PicBoxImagesetter(this.snakePictureBox, bitmap);
            }
        }
    }

    /**
     * Textanzeige in der GUI per Thread aktualisieren.
     * */
    private void UpdateGUI(string text)
    {
        if ((this.snakeTextBox != null) && (text != null))
        {
            if (this.snakeTextBox.InvokeRequired)
            {
                // mehrfache Parameter für den Aufruf der Delegats-Methoden
                object[] objs = new object[] { this.snakeTextBox, text };

                // Delegat für Textanzeige aufrufen
                SetTextBoxTextDelegate DoSetTextBoxText = new SetTextBoxTextDelegate(this.TextBoxTextsetter);
                // The text is appended asynchronously on the GUI thread, so several calls in a row
                // are appended in the order they were posted.
                this.snakeTextBox.BeginInvoke(DoSetTextBoxText, objs);
            }
            else
            {
                // Textanzeige direkt
                TextBoxTextsetter(this.snakeTextBox, text);
            }
        }
    }


    /** Bild in der PictureBox setzen und an die Größe des Vorschau-Panels anpassen.
     * */
    private void PicBoxImagesetter(PictureBox snakePictureBox, Bitmap bm)
    {
        // The PictureBox is resized to the whole preview panel each time an image is set.
        Image oldImage = snakePictureBox.Image;
        snakePictureBox.Image = bm;
        if ((oldImage != null) && (oldImage != bm))
        {
            // Alte Bildressource erst nach dem Ersetzen im GUI-Thread freigeben
            oldImage.Dispose();
        }
        Size panelSize = panelSnakePreview.Size;
        snakePictureBox.Size = panelSize;
        
        // Neuzeichnen der PictureBox erzwingen.
        snakePictureBox.Update();
        
        // Nachrichtenschleife abarbeiten, damit die GUI reaktionsfähig bleibt.
        Application.DoEvents();
    }


    /** Text an die Meldungsbox anhängen und ans Ende scrollen.
     * */
    private void TextBoxTextsetter(RichTextBox textBox, string text)
    {
        // Only ObjectDisposedException is caught. Any other exception from the box goes on to the
        // caller.
        try
        {
            // Layout während der Änderung aussetzen.
            textBox.SuspendLayout();
            // Box fokusieren und Text anhängen.
            textBox.Focus();
            textBox.AppendText(text);
            
            // Nur bei sichtbarer Box ans Ende scrollen.
            if (textBox.Visible)
            {
                textBox.SelectionStart = textBox.Text.Length;
                textBox.ScrollToCaret();
                textBox.Refresh();
            }
            textBox.ResumeLayout();
        }
        catch (ObjectDisposedException) 
        {
            // Box wurde bereits freigegeben - Meldung wird verworfen.
        }
    }



    /**
     * Konstruktor des SnakeServers.
     * */    
	public SnakeServer(string nIP, int nport, 
        Panel panelSnakePreview, PictureBox snakePictureBox, RichTextBox snakeTextBox)
	{
		// Schwellwert für das Region-Growing.
		this.Tolerance = 100;
		// maximale Länge.
		this.AutoDeletePercentalLength = 100;
		// AutoThinOff.
		this.AutoThinOut = false;
		// Morphologische Operationen durchführen.
		this.PerformMorphologicalOperations = true; 

		// IP.
		this.ip = nIP;
		// Port.
		this.port = nport;

		// Vorschaufenster.
		this.panelSnakePreview = panelSnakePreview;
		// Vorschaufenster.
		this.snakePictureBox = snakePictureBox;
		// Vorschaufenster.
		this.snakeTextBox = snakeTextBox;
		// Keine Verbindung.
		this.connected = false;
	} // Ende: public SnakeServer(string nIP, int nport, Panel panelSnakePreview, PictureBox snakePictureBox, RichTextBox snakeTextBox)  .

    /**
     * Startet die Server-Schleife in einem Hintergrund-Thread, der mit dem Fenster endet.
     * */
    public void Start()
    {
        Thread serverThread = new Thread(new ThreadStart(this.ServerLoop));
        serverThread.IsBackground = true;
        serverThread.Start();
    }

    /**
     * Nimmt Bilder vom Kalibrierungs-Client an und antwortet mit den Wandkonturen.
     * */
    private unsafe void ServerLoop()
    {
        msclr.interop.marshal_context context = new msclr.interop.marshal_context();
        string portText = this.port.ToString();
        string tempFolder = Path.GetTempPath();
        sbyte* folder = context.MarshalString(ref tempFolder);
        string[] names = new string[] { "snake", "tolerance", "autodeletepercentallength", "autothinout", "morphologicaloperations", "outer", "inner" };
        sbyte*[] ansi = new sbyte*[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            ansi[i] = context.MarshalString(ref names[i]);
        }

        // Server-Socket öffnen.
        this.serversock = Module1.cr_simple_net_server(context.MarshalString(ref this.ip), context.MarshalString(ref portText));
        while (true)
        {
            // Auf den Kalibrierungs-Client warten.
            this.calutilsock = Module1.cr_simple_net_accept_client(this.serversock);
            this.connected = true;
            UpdateGUI("Calibration client connected.\n");
            while (this.connected)
            {
                cr_simple_net_op_t op;
                Module1.cr_simple_net_op_init(&op);
                op.sock = this.calutilsock;
                // Bild in den Temp-Ordner und danach die Chunk-Datei empfangen.
                sbyte* path = null;
                Module1.crReceiveFile(&op, folder, &path);
                if (path != null)
                {
                    this.namestring = new string(path);
                    Module1.free(path);
                }
                this.cf = Module1.crChunkFileRecvNet(&op);
                if (Module1.cr_simple_net_op_fail(&op) != 0)
                {
                    this.connected = false;
                    UpdateGUI("Calibration client disconnected.\n");
                    continue;
                }

                this.bm = new Bitmap(this.namestring);
                this.bmwidth = this.bm.Width;
                this.bmheight = this.bm.Height;
                // Einstellungen aus dem Block "snake" übernehmen.
                CRChunkBlock_s* block = Module1.crChunkFileFindTypeID(this.cf, ansi[0], 0);
                uint value;
                if (block != null)
                {
                    if (Module1.crChunkBlockOptionAsUints(block, ansi[1], &value, 1) == 1)
                        this.Tolerance = (byte)value;
                    if (Module1.crChunkBlockOptionAsUints(block, ansi[2], &value, 1) == 1)
                        this.AutoDeletePercentalLength = (int)value;
                    if (Module1.crChunkBlockOptionAsUints(block, ansi[3], &value, 1) == 1)
                        this.AutoThinOut = value != 0;
                    if (Module1.crChunkBlockOptionAsUints(block, ansi[4], &value, 1) == 1)
                        this.PerformMorphologicalOperations = value != 0;
                }

                // Konturen berechnen und als Optionen "outer" und "inner" zurücksenden.
                this.Snake = getSnakePointsandCorners(this.bm);
                WallContour[] contours = new WallContour[] { this.Snake.c_outer, this.Snake.c_inner };
                for (int c = 0; c < contours.Length && block != null; c++)
                {
                    uint[] values = new uint[2 * contours[c].numpoints];
                    for (int i = 0; i < contours[c].numpoints; i++)
                    {
                        values[2 * i] = (uint)contours[c].points[i].X;
                        values[2 * i + 1] = (uint)contours[c].points[i].Y;
                    }
                    fixed (uint* v = values)
                    {
                        Module1.crChunkUintsToBlockOption(block, ansi[5 + c], v, (uint)values.Length);
                    }
                }
                Module1.crChunkFileSendNet(&op, this.cf);

                // Vorschau mit eingezeichneten Konturen.
                this.guibm = new Bitmap(this.bm);
                using (Graphics g = Graphics.FromImage(this.guibm))
                {
                    if (this.Snake.c_outer.numpoints > 1)
                        g.DrawPolygon(Pens.Red, this.Snake.c_outer.points);
                    if (this.Snake.c_inner.numpoints > 1)
                        g.DrawPolygon(Pens.Lime, this.Snake.c_inner.points);
                }
                UpdateGUI(this.guibm);
                UpdateGUI(string.Format("{0}: {1} outer, {2} inner contour points\n",
                    Path.GetFileName(this.namestring), this.Snake.c_outer.numpoints, this.Snake.c_inner.numpoints));
                this.Snake.Dispose();
            }
        }
    }

    /// <summary>Delegat zum Setzen des Vorschaubilds im GUI-Thread.</summary>
    private delegate void SetPicBoxImageDelegate(PictureBox snakePictureBox, Bitmap bm);

    /// <summary>Delegat zum Anhängen von Meldungstext im GUI-Thread.</summary>
    private delegate void SetTextBoxTextDelegate(RichTextBox snakeTextBox, string text);
}
