using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

namespace CameraArchive.Tests
{
    public class StatusProbeTests
    {
        [Fact]
        public void DemoServiceAnswersTheStatusProbe()
        {
            var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var port = FreePort();
            using (new ArchiveService(AppDomain.CurrentDomain.BaseDirectory, data, port, true, true))
            {
                var text = new WebClient().DownloadString("http://127.0.0.1:" + port + Resources.Messages.jj());
                var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                Assert.Equal(true, status["demo"]);
                Assert.Equal(true, status["setup"]);
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
