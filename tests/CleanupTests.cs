using Xunit;
namespace DepParamDuplicateCleanup.Tests
{
    public class CleanupTests
    {
        [Fact]
        public void Nothing() { }
    }
}
