/*
 * Starts the tray tracker by running its application context's message loop.
 */
using System;
using System.Windows.Forms;

namespace SyreTec
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new TrackerAppContext());
        }
    }
}
