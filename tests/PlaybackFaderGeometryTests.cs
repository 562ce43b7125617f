using Xunit;

namespace MiroDex.Inject.Tests
{
    public class PlaybackFaderGeometryTests
    {
        const double Height = 400d;

        [Fact]
        public void LevelsAreClampedIntoTheBandWithBothEndsIncluded()
        {
            double bottom = PlaybackFaderGeometry.YForLevel(0d, Height);
            double top = PlaybackFaderGeometry.YForLevel(1d, Height);
            double middle = PlaybackFaderGeometry.YForLevel(0.5d, Height);

            Assert.Equal(Height * 0.9839d, bottom, 9);
            Assert.Equal(Height * (1d - 0.9839d), top, 9);
            Assert.Equal((top + bottom) / 2d, middle, 9);
            Assert.Equal(bottom, PlaybackFaderGeometry.YForLevel(-0.5d, Height));
            Assert.Equal(top, PlaybackFaderGeometry.YForLevel(3d, Height));

            Assert.True(PlaybackFaderGeometry.IsInFaderBand(bottom, Height));
            Assert.True(PlaybackFaderGeometry.IsInFaderBand(top, Height));
            Assert.True(PlaybackFaderGeometry.IsInFaderBand(middle, Height));
            Assert.False(PlaybackFaderGeometry.IsInFaderBand(bottom + 0.01d, Height));
            Assert.False(PlaybackFaderGeometry.IsInFaderBand(top - 0.01d, Height));
            Assert.Equal(0.5d, PlaybackFaderGeometry.PaneXTry[0]);
        }
    }
}
