/** REQUEST-BEAMER-IP-Eingabefeld zur Korrektur der vom Beamer abgefragten IP  - Datei.
 *  @class IPrequestForm  : GUI-Fenster zur Eingabe/Änderung der Beamer-IP-Adresse
 */

////  Include
using System;					// All.
using System.Drawing;			// For Form.
using System.Windows.Forms;
using System.IO;                // Datenzugriff auf Dateien.
using System.Text.RegularExpressions;     // Regex.

namespace net2serial
{
    /** GUI-Fenster zur Eingabe/Änderung der Beamer-IP-Adresse.
  *  @class IPrequestForm  : GUI-Fenster zur Eingabe/Änderung der Beamer-IP-Adresse
  */
    public class IPrequestForm : System.Windows.Forms.Form
    {
        /** Eingabefeld für Beamer-IP-Adresse. Hier wird die IP im Format 4 x 3-stellige Ziffern angezeigt und editiert.
         * Führende Nullen werden bei der Anzeige ergänzt und beim Bestätigen wieder entfernt.
         */
        private System.Windows.Forms.MaskedTextBox maskedTextBoxBeamerIP;

        /// <summary>GUI-Element zur Erklärung der Funktion von maskedTextBoxBeamerIP.</summary>
        private System.Windows.Forms.Label labelCurrentIP;

        /// <summary>Knopf zur Übernahme der neu eingegebenen Beamer-IP-Adresse.</summary>
        private System.Windows.Forms.Button buttonOK;

        /// <summary>Knopf zum Verwerfen der Beamer-IP-Eingabe.</summary>
        private System.Windows.Forms.Button buttonCancel;

        /// <summary>Container für die Komponenten des Formulars.</summary>
        private System.ComponentModel.Container components;

        /// <summary>Signed-Char-Array der aktuellen Beamer-IP.</summary>
        public sbyte[] BeamerIP;

        /// <summary>Signed-Char-Array der geänderten Beamer-IP.</summary>
        public sbyte[] BeamerNEWIP;

        /** Zeichenkette mit der Beamer-IP-Adresse.
        Wird mit der übergebenen IP vorbelegt und beim Bestätigen durch die korrigierte
        Eingabe (ohne führende Nullen) ersetzt.
        */
        public string IP;

        /** Zeichenkette für die korrigierte (neue) Beamer-IP-Adresse.
        */
        public string IPNEW;


        /// <summary>Konstruktor der IPrequestForm-Klasse. Erzeugt ein neues IPrequestForm-Objekt.</summary>
        /// <param name="glob_IP">Aktuelle IP-Adresse des Beamers als Zeichenkette</param> 
        public IPrequestForm(string glob_IP)
        {
            // InitializeComponent has to run before the mask text is set, because the control does
            // not exist before it.
            try
            {
                //
                // Der folgende Aufruf ist für den Windows Form-Designer erforderlich.
                //
                InitializeComponent();


                IP = glob_IP;
                this.maskedTextBoxBeamerIP.Text = this.formatIP(glob_IP);
            }  // Ende: try .
            catch
            {
                // Bei Fehlern die bereits angelegten Ressourcen freigeben.
                base.Dispose(true);
                // The form's resources are released first, and then the original exception goes on
                // to the caller.
                throw;
            }  // Ende: catch .
        }  // Ende: public IPrequestForm(string glob_IP)  .

        /// <summary>Gibt die verwendeten Ressourcen von IPrequestForm-Objekt frei.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Bereinigen der verwendeten Ressourcen.
                    if (components != null)
                    {
                        components.Dispose();
                    }  // Ende: if (components != null) .
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }  // Ende: Dispose(bool disposing) .

        #region Vom Windows Form-Designer generierter Code
        /// <summary>Erforderliche Methode für die Designerunterstützung. Der Inhalt der Methode darf mit dem Code-Editor nicht geändert werden.</summary>
        private void InitializeComponent()
        {
            this.maskedTextBoxBeamerIP = new System.Windows.Forms.MaskedTextBox();
            this.labelCurrentIP = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // maskedTextBoxBeamerIP .
            // 
            this.maskedTextBoxBeamerIP.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.29091F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.maskedTextBoxBeamerIP.Location = new System.Drawing.Point(47, 94);
            this.maskedTextBoxBeamerIP.Mask = "990\\.990\\.990\\.990";
            this.maskedTextBoxBeamerIP.Name = "maskedTextBoxBeamerIP";
            this.maskedTextBoxBeamerIP.Size = new System.Drawing.Size(220, 38);
            this.maskedTextBoxBeamerIP.TabIndex = 18;
            // 
            // labelCurrentIP .
            // 
            this.labelCurrentIP.AutoSize = true;
            this.labelCurrentIP.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.29091F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCurrentIP.Location = new System.Drawing.Point(49, 51);
            this.labelCurrentIP.Name = "labelCurrentIP";
            this.labelCurrentIP.Size = new System.Drawing.Size(216, 32);
            this.labelCurrentIP.TabIndex = 17;
            this.labelCurrentIP.Text = "BeamerIP to Init";
            // 
            // buttonOK .
            // 
            this.buttonOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 21.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonOK.Location = new System.Drawing.Point(162, 204);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(140, 50);
            this.buttonOK.TabIndex = 20;
            this.buttonOK.TabStop = false;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel .
            // 
            this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCancel.Location = new System.Drawing.Point(12, 204);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(140, 50);
            this.buttonCancel.TabIndex = 19;
            this.buttonCancel.TabStop = false;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // IPrequestForm .
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(314, 264);
            this.ControlBox = false;
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.maskedTextBoxBeamerIP);
            this.Controls.Add(this.labelCurrentIP);
            this.Name = "IPrequestForm";
            this.ShowIcon = false;
            this.Text = "IP Request";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /** Übernahme der eingegebenen Beamer-IP-Adresse.
        * Führende Nullen jeder Ziffernfolge werden entfernt und das Ergebnis in IP abgelegt.
        */
        private void maskedTextBoxBeamerIP_Leave() {
                // Durch "." getrennte IP-Ziffernfolgen.
                string[] IPTokens = null;
                // Laufvariable.
                int Index_01 = 0;
                // Laufvariable.
                int Index_02 = 0;
                // Hilfsvariable.
                string tempString = null;
                
                // Array mit Delimitern.
                char[] split = new Char[] { '.' };
                // Array mit der abzustreifenden Null.
                char[] zeroOnly = new Char[] { '0' };

                // IP-Eingabe-Zahlen trennen.
                IPTokens = maskedTextBoxBeamerIP.Text.Split( split );
                // Führende Nullen abstreifen (012.052.048.028 -> 12.52.48.28).
                for (Index_01 = 0; Index_01 < IPTokens.Length; Index_01++) { 
                    // Leerstellen nicht gefüllter Maskenstellen entfernen und führende Nullen abstreifen.
                    IPTokens[Index_01] = IPTokens[Index_01].Replace(" ", String.Empty).TrimStart(zeroOnly);
                    // IP vollständig abgestreift (IP war nur aus Nullen).
                    if (IPTokens[Index_01] == String.Empty)
                    {
                        // Ergänzen.
                        IPTokens[Index_01] = "0";
                    }  // IP vollständig abgestreift (IP war nur aus Nullen).
                }  // Führende Nullen abstreifen.
                // IP-Eingabe zusammensetzung aus mit Delimiterchars versehenen Token-Zeichenketten.
                for (Index_02 = 0; Index_02< IPTokens.Length; Index_02++)
                { 
                    // Kombination aus IP-Eingabe beim rekombinieren neu zusammensetzen.
                    tempString += IPTokens[Index_02];
                    if (Index_02 < IPTokens.Length - 1) // Keinen Delimiterchar am letzten Token anhängen.
                    { 
                        // Kombination aus IP-Eingabe beim rekombinieren neu zusammensetzen.
                        tempString += ".";
                    }  // Keinen Delimiterchar am letzten Token anhängen.
                } // IP-Eingabe zusammensetzung aus mit Delimiterchars versehenen Token-Zeichenketten.

                // Zusammengesetzte Zeichenkette in der Klassenvariable ablegen.
                this.IP = tempString; 
        }  // Ende: private void maskedTextBoxBeamerIP_Leave() .

        /** IP-Dialog verwerfen. Die Eingabe wird verworfen, IP behält den übergebenen Wert.
        */
        private void buttonCancel_Click(System.Object sender, System.EventArgs e)
        {
            // Dialogbox schließen.
            this.Close();
        }  // Ende: private void buttonCancel_Click(System.Object sender, System.EventArgs e) .

        /** IP-Dialog bestätigen und die korrigierte IP übernehmen.
         */
        private void buttonOK_Click(System.Object sender, System.EventArgs e) {
            // Eingabefehler-korrigierte IP re-übergeben.
            maskedTextBoxBeamerIP_Leave();
            // Dialogbox schließen.
            this.Close();
        }  // Ende: private void buttonOK_Click(System.Object sender, System.EventArgs e) .

        /** IP-Adresse für die Anzeige in der Eingabemaske aufbereiten: Jede Ziffernfolge wird mit
         *  führenden Nullen auf 3 Stellen ergänzt und alle Ziffernfolgen ohne Trennzeichen aneinandergehängt.
         *  Beispiel: 12.52.48.28 -> 012052048028
         *
         *  @return formatierte Zeichenkette für die Eingabemaske
        */
        private string formatIP(string ip)
        {
            // Laufvariable
            int Index_01;
	        // Delimitierte IP-Token
	        string[] tokens = null;
            // Laufvariable
	        int Index_02;
            // Delimiter
	        char[] split = new Char[] {'.'};

            // Für jeden einzelnen Token im Array:
	        // Führende Nullen bis zu 3 Stellen ergänzen.
            tokens = ip.Split(split);
            // Tokens with three or more characters are left unchanged. A token of "5" gets two
            // zeros, giving "005".
            for (Index_01 = 0; Index_01 < tokens.Length; Index_01++) {
                for (Index_02 =  tokens[Index_01].Length; Index_02  < 3; Index_02 ++)
		        {
			        // Eine führende Null voranstellen.
        	        tokens[Index_01] = "0" + tokens[Index_01];
		        }  // Führende Nullen bis zu 3 Stellen ergänzen.
            }  // Für jeden einzelnen Token im Array.

	        // The tokens are joined with no separator, because the mask supplies the dots. Only
	        // four tokens of exactly three digits each line up with the 12 mask positions.
	        return 	string.Join("", tokens);
	}  // Ende: formatIP(string ip).
}
}
