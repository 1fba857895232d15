/*
 * Starts the application by running MainForm on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace SDF2SegY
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
