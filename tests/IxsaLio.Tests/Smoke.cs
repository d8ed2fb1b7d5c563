using Cylelix.Core;
using Xunit;

namespace IxsaLio.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void HiveNamesArePersisted() { Assert.Equal("HKLM", Hive.HKLM.ToString()); }
    }
}
