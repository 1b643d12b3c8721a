/** Hauptfenster von net2serial - Datei.
 *  @class net2serial_form  : Hauptfenster mit Snake-Vorschau, Meldungen und Beamer-IP
 */

////  Include
using System;					// All.
using System.Collections.Generic;
using System.Drawing;			// For Form.
using System.IO;                // Datenzugriff auf Dateien.
using System.Windows.Forms;

namespace net2serial
{
    /** Hauptfenster von net2serial.
     *  @class net2serial_form  : Hauptfenster mit Snake-Vorschau, Meldungen und Beamer-IP
     */
    public class net2serial_form : System.Windows.Forms.Form
    {
        /// <summary>Vorschau-Bereich für das Snake-Bild.</summary>
        private System.Windows.Forms.Panel panelSnakePreview;

        /// <summary>Anzeige des Bildes mit den Konturen.</summary>
        private System.Windows.Forms.PictureBox snakePictureBox;

        /// <summary>Meldungen des Snake-Servers.</summary>
        private System.Windows.Forms.RichTextBox snakeTextBox;

        /// <summary>Knopf zum Ändern der Beamer-IP-Adresse.</summary>
        private System.Windows.Forms.Button buttonBeamerIP;

        /// <summary>Container für die Komponenten des Formulars.</summary>
        private System.ComponentModel.Container components;

        /// <summary>IP-Adresse des Snake-Servers.</summary>
        public string SnakeServerIP;

        /// <summary>Port des Snake-Servers.</summary>
        public int SnakeServerPort;

        /// <summary>Aktuelle Beamer-IP-Adresse.</summary>
        public string BeamerIP;

        /// <summary>Snake-Server (nur im VR-Wall-Modus).</summary>
        public SnakeServer snakeServer;

        /// <summary>Konstruktor: liest die Konfiguration und startet im VR-Wall-Modus den Snake-Server.</summary>
        /// <param name="configFile">Konfigurationsdatei mit Zeilen der Form Schlüssel=Wert</param>
        /// <param name="vrWallMode">1: Snake-Server starten</param>
        public net2serial_form(string configFile, int vrWallMode)
        {
            InitializeComponent();

            // Konfiguration lesen.
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(configFile))
            {
                string[] pair = line.Split(new char[] { '=' }, 2);
                if (pair.Length == 2)
                {
                    settings[pair[0].Trim()] = pair[1].Trim();
                }
            }
            this.SnakeServerIP = settings["SnakeServerIP"];
            this.SnakeServerPort = int.Parse(settings["SnakeServerPort"]);
            this.BeamerIP = settings["BeamerIP"];

            if (vrWallMode == 1)
            {
                this.snakeServer = new SnakeServer(this.SnakeServerIP, this.SnakeServerPort, this.panelSnakePreview, this.snakePictureBox, this.snakeTextBox);
                this.snakeServer.Start();
            }
        }  // Ende: public net2serial_form(string configFile, int vrWallMode)  .

        /// <summary>Gibt die verwendeten Ressourcen frei.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }  // Ende: Dispose(bool disposing) .

        #region Vom Windows Form-Designer generierter Code
        /// <summary>Erforderliche Methode für die Designerunterstützung.</summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelSnakePreview = new System.Windows.Forms.Panel();
            this.snakePictureBox = new System.Windows.Forms.PictureBox();
            this.snakeTextBox = new System.Windows.Forms.RichTextBox();
            this.buttonBeamerIP = new System.Windows.Forms.Button();
            this.panelSnakePreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.snakePictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // panelSnakePreview .
            // 
            this.panelSnakePreview.Controls.Add(this.snakePictureBox);
            this.panelSnakePreview.Location = new System.Drawing.Point(12, 12);
            this.panelSnakePreview.Name = "panelSnakePreview";
            this.panelSnakePreview.Size = new System.Drawing.Size(640, 480);
            this.panelSnakePreview.TabIndex = 0;
            // 
            // snakePictureBox .
            // 
            this.snakePictureBox.Location = new System.Drawing.Point(0, 0);
            this.snakePictureBox.Name = "snakePictureBox";
            this.snakePictureBox.Size = new System.Drawing.Size(640, 480);
            this.snakePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.snakePictureBox.TabIndex = 0;
            this.snakePictureBox.TabStop = false;
            // 
            // snakeTextBox .
            // 
            this.snakeTextBox.Location = new System.Drawing.Point(12, 498);
            this.snakeTextBox.Name = "snakeTextBox";
            this.snakeTextBox.ReadOnly = true;
            this.snakeTextBox.Size = new System.Drawing.Size(490, 100);
            this.snakeTextBox.TabIndex = 1;
            this.snakeTextBox.Text = "";
            // 
            // buttonBeamerIP .
            // 
            this.buttonBeamerIP.Location = new System.Drawing.Point(512, 498);
            this.buttonBeamerIP.Name = "buttonBeamerIP";
            this.buttonBeamerIP.Size = new System.Drawing.Size(140, 30);
            this.buttonBeamerIP.TabIndex = 2;
            this.buttonBeamerIP.Text = "Beamer IP";
            this.buttonBeamerIP.UseVisualStyleBackColor = true;
            this.buttonBeamerIP.Click += new System.EventHandler(this.buttonBeamerIP_Click);
            // 
            // net2serial_form .
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(664, 610);
            this.Controls.Add(this.panelSnakePreview);
            this.Controls.Add(this.snakeTextBox);
            this.Controls.Add(this.buttonBeamerIP);
            this.Name = "net2serial_form";
            this.Text = "net2serial";
            this.panelSnakePreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.snakePictureBox)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        /** Beamer-IP-Dialog öffnen und die IP nach dem Schließen übernehmen.
         */
        private void buttonBeamerIP_Click(System.Object sender, System.EventArgs e)
        {
            using (IPrequestForm dialog = new IPrequestForm(this.BeamerIP))
            {
                dialog.ShowDialog(this);
                this.BeamerIP = dialog.IP;
            }
            this.snakeTextBox.AppendText(string.Format("Beamer IP: {0}\n", this.BeamerIP));
        }  // Ende: private void buttonBeamerIP_Click(System.Object sender, System.EventArgs e) .
    }
}
