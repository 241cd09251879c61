/*
 * Runs the main window in a Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace CoverageTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
