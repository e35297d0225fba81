using Beet;
using Xunit;

namespace Beet.Tests
{
    public class AdapterManagerTests
    {
        /// <summary>
        /// Where COM and WLAN are missing (Linux/Mono), creating the sharing manager and the WLAN
        /// client fails, is logged, and the manager reports no adapters instead of throwing.
        /// </summary>
        [Fact]
        public void WithoutComAndWlanReportsNoAdapters()
        {
            var adapterManager = new AdapterManager();

            Assert.Empty(adapterManager.Adapters);
            Assert.Empty(adapterManager.Interfaces);
        }
    }
}
