/*
 * Entry point of the desktop program.
 */
using System;

namespace CameraArchive
{
    static class Program
    {
        [STAThread]
        static void Main() { Launcher.Start(); }
    }
}
