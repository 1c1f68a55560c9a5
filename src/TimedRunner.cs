/*
 * Runs an action on its own thread and waits for it at most the given time; an action that takes
 * longer is left to finish in the background.
 */
using System;
using System.Threading;

namespace CameraArchive
{
    static class TimedRunner
    {
        internal static void RunWithTimeout(Action action, int milliseconds)
        {
            var worker = new Thread(() => { try { action(); } catch { } }) { IsBackground = true };
            worker.Start();
            worker.Join(milliseconds);
        }
    }
}
