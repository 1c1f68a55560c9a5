/*
 * Console entry of the stand-in camera (see StandInCamera.cs):
 *   mono camera.exe --seed seed.json --user admin --password secret --http 8081 --sdk 37777
 * Ports default to 0 (a free port); the ports in use are printed. Runs until stopped (Ctrl+C).
 */
using System;
using System.IO;

namespace CameraStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string seed = null, user = "admin", password = "admin"; int httpPort = 0, sdkPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--seed": seed = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--http": httpPort = int.Parse(args[i + 1]); break;
                    case "--sdk": sdkPort = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            using (var camera = new StandInCamera(seed == null ? "{}" : File.ReadAllText(seed), user, password, httpPort, sdkPort))
            {
                Console.WriteLine("camera on 127.0.0.1 http " + camera.HttpPort + " sdk " + camera.SdkPort);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
