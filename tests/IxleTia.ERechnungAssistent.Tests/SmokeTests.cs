using System;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds()
        {
            Assert.Equal("Lokal auf diesem PC", new SettingsStorageOption(SettingsStorageScope.Central, "Lokal auf diesem PC").ToString());
        }
    }
}
