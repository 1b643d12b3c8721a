using System;
using System.Windows.Forms;

namespace Webcam
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
            // Thread1 waits for clients in the foreground, so the program is ended here.
            Environment.Exit(0);
        }
    }
}
