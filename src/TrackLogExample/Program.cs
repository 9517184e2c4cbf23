/*
 * Entry point: enables visual styles and GDI text rendering, then runs TrackLogExampleForm's
 * message loop on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace TrackLogExample
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrackLogExampleForm());
        }
    }
}
