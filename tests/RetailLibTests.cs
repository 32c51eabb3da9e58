using TelveVan;
using Xunit;

namespace TSV.Tests
{
    public class RetailLibTests
    {
        // Track 2 as the kiosk's card readers hand it on: ';' account '=' YYMM service code and discretionary data '?'.
        private const string VisaTrack2 = ";4111111111111111=25121011234567890?";

        [Fact]
        public void GetCardInfoSplitsTrackTwoIntoAccountMonthAndYear()
        {
            string account, month, year;
            Assert.True(RetailLib.GetCardInfo(VisaTrack2, out account, out month, out year));
            Assert.Equal("4111111111111111", account);
            Assert.Equal("12", month);
            Assert.Equal("25", year);
        }

        [Fact]
        public void GetCardInfoRejectsBadReadsWithEmptyFields()
        {
            string account, month, year;
            // A reader reports a failed track read as ";E?"; a missing track comes as null.
            Assert.False(RetailLib.GetCardInfo(";E?", out account, out month, out year));
            Assert.Equal(new[] { "", "", "" }, new[] { account, month, year });
            Assert.False(RetailLib.GetCardInfo(null, out account, out month, out year));
            Assert.Equal(new[] { "", "", "" }, new[] { account, month, year });
        }

        [Fact]
        public void GetCardTypeNeedsTheLuhnChecksum()
        {
            Assert.Equal(RetailLib.CardType.Visa, RetailLib.GetCardType(VisaTrack2));
            Assert.Equal(RetailLib.CardType.Unknown, RetailLib.GetCardType(";4111111111111112=25121011234567890?"));
        }
    }
}
