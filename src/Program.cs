/*
 * Entry point: enables visual styles and runs the main launcher window on an STA thread until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Pioneer.Launcher {
    /// <summary>
    /// 入口程式。
    /// </summary>
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
