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
    }
}
