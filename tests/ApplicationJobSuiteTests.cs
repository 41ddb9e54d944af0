using Xunit;
using ZaldeVia;

namespace ZaldeVia.Tests
{
    // ApplicationGroupsTests has no test here: ProcessRouting.ValidateApplications takes only
    // "X:\..." paths, which no temporary file under Mono on Linux has (see README).
    public class ApplicationJobSuiteTests
    {
        [Fact]
        public void ApplicationJobSuitePasses()
        {
            ZaldeVia.ApplicationJobTests.Run((ok, name) => Assert.True(ok, name));
        }
    }
}
