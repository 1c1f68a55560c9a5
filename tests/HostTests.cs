/*
 * Checks the service at the program level: the demo status probe, a restart on an existing data
 * folder, finding and signalling a running instance through Launcher, and the package check. The
 * restart test disposes the first host, writes a camera list into its DataDir, then starts a
 * second host there. The package test copies the built output to a temporary folder and runs
 * PackageIntegrity.Verify in an AppDomain based on that copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Resources;
using Xunit;

namespace CameraArchive.Tests
{
    public class HostTests
    {
        [Fact]
        public void DemoServiceAnswersTheStatusProbe()
        {
            using (var host = new TestService(demo: true))
            {
                var status = host.Send("GET", Messages.jj()).Json;
                Assert.Equal(true, status["demo"]);
                Assert.Equal(true, status["setup"]);
            }
        }

        [Fact]
        public void AStartOnAnExistingDataFolderReadsItsKeyAndCameras()
        {
            string dataDir, key;
            // The first host is disposed before the file is written and the second starts, so the
            // two never hold the folder at once.
            using (var first = new TestService()) { dataDir = first.DataDir; key = first.Service.AccessKey; }
            // The camera list is encrypted with FileProtection under the Messages.R() name, so the
            // new start reads it as its own; the camera's name then appears in a licensed reply.
            FileProtection.WriteEncryptedFile(Path.Combine(dataDir, Messages.R()), new JavaScriptSerializer().Serialize(new[] { new DeviceConfig { id = "c1", name = "North gate", ip = "127.0.0.1" } }));
            using (var again = new TestService(dataDir: dataDir))
            {
                Assert.Equal(key, again.Service.AccessKey);
                Assert.Contains("North gate", again.Licensed(Messages.tn(), new { }, again.SetUpAdmin()).Body);
            }
        }

        [Fact]
        public void ASecondStartFindsTheRunningInstanceAndSignalsIt()
        {
            using (var host = OnTheProgramPort())
            {
                // Invoke writes the method's out value back into args[0]; it must equal this
                // process's id, the process running the host.
                var args = new object[] { 0 };
                Assert.True((bool)typeof(Launcher).GetMethod("TryGetWorkerPort", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
                var process = Process.GetCurrentProcess().Id;
                Assert.Equal(process, args[0]);
                // Activation fails until an event handle named Messages.OB() exists. Once it is
                // created, TryActivateExisting succeeds and signals it, and WaitOne(0) sees that
                // without waiting.
                Assert.False(Launcher.TryActivateExisting(process));
                using (var activation = new EventWaitHandle(false, EventResetMode.AutoReset, Messages.OB()))
                {
                    Assert.True(Launcher.TryActivateExisting(process));
                    Assert.True(activation.WaitOne(0));
                }
            }
        }

        [Fact]
        public void TheBuiltPackagePassesItsCheckUntilAFileChangesOrIsAdded()
        {
            // The path climbs from the test's bin folder to src/bin and reuses the test's
            // configuration folder name, the parent of BaseDirectory, then net48.
            var output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src", "bin",
                Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'))), "net48"));
            var folder = Path.Combine(Path.GetTempPath(), "ca-package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(output)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            Verify(folder);
            // A single appended byte makes Verify throw Messages.nT(). After NetSDKCS.dll is
            // restored, an added extra.dll makes it throw Messages.nU(), so a changed file and an
            // added file are each caught.
            File.AppendAllText(Path.Combine(folder, "NetSDKCS.dll"), " ");
            Assert.Equal(Messages.nT(), Assert.ThrowsAny<Exception>(() => Verify(folder)).Message);
            File.Copy(Path.Combine(output, "NetSDKCS.dll"), Path.Combine(folder, "NetSDKCS.dll"), true);
            File.WriteAllText(Path.Combine(folder, "extra.dll"), "");
            Assert.Equal(Messages.nU(), Assert.ThrowsAny<Exception>(() => Verify(folder)).Message);
        }

        /// <summary>Runs PackageIntegrity.Verify with the folder as the install folder.</summary>
        static void Verify(string folder)
        {
            // The domain is unloaded in finally, so it is freed even when Verify throws.
            var domain = AppDomain.CreateDomain("package", null, new AppDomainSetup { ApplicationBase = folder });
            try { domain.DoCallBack(PackageIntegrity.Verify); }
            finally { AppDomain.Unload(domain); }
        }

        /// <summary>A service on the program's own port 8787, waiting while a program run by hand holds it.</summary>
        static TestService OnTheProgramPort()
        {
            // Port 8787 is retried every 500 ms. Once tries passes 120, after about a minute of
            // waiting, the SocketException is rethrown.
            for (int tries = 0; ; tries++)
            {
                try { return new TestService(port: 8787); }
                catch (SocketException) { if (tries > 120) throw; Thread.Sleep(500); }
            }
        }
    }
}
