using System;
using Xunit;

namespace WindowCapture.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void AppDataIsRedirected()
        {
            Assert.StartsWith(TestEnvironment.AppData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }
    }
}
