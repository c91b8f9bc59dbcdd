using TELSANIA.Core.Plugins.Helpers;
using Xunit;

namespace TELSANIA.Plugins.Tests
{
    public class LicenseActivationHelperTests
    {
        [Theory]
        [InlineData(" Enterprise ", 10001002)]
        [InlineData("professional", 10001001)]
        [InlineData("trial", 10001000)]
        [InlineData(null, 10001000)]
        public void MapTierToChoiceValue_maps_known_tiers_and_falls_back_to_free(string tier, int expected)
        {
            Assert.Equal(expected, LicenseActivationHelper.MapTierToChoiceValue(tier));
        }

        [Theory]
        [InlineData("BYOK", 10001001)]
        [InlineData("aibuilder", 10001002)]
        [InlineData("hosted", 10001003)]
        [InlineData("", 10001003)]
        public void MapAiModeToChoiceValue_maps_byok_and_aibuilder_and_all_else_to_none(string mode, int expected)
        {
            Assert.Equal(expected, LicenseActivationHelper.MapAiModeToChoiceValue(mode));
        }
    }
}
