using GARVIDEX.TSV.DatabaseComponents;
using Xunit;

namespace TSV.Tests
{
    public class ShopperTests
    {
        [Fact]
        public void ChangedSecretAuthorizesOnlyItself()
        {
            var shopper = new Shopper(1) { ShopperName = " Alice " };
            shopper.ChangeSecret("s3cret");
            Assert.True(shopper.Authorize("s3cret"));
            Assert.False(shopper.Authorize("wrong"));
            Assert.Equal("alice", shopper.ShopperName);
        }
    }
}
