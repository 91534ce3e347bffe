/*
 * Checks ShareCardModel.validateShareUri by accepting one cwm address and rejecting an empty
 * string, another scheme and a missing key.
 */
using Xunit;

namespace CardsWithMe.Tests
{
    public class ShareUriTests
    {
        [Fact]
        public void ValidateShareUriAcceptsOwnerAndKeyOnly()
        {
            Assert.True(ShareCardModel.validateShareUri("cwm://a@b.example/123"));
            Assert.False(ShareCardModel.validateShareUri(""));
            Assert.False(ShareCardModel.validateShareUri("http://a@b.example/123"));
            // Owner and host are present but nothing follows the host.
            Assert.False(ShareCardModel.validateShareUri("cwm://a@b.example.com"));
        }
    }
}
