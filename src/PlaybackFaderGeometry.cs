namespace MiroDex.Inject
{
    /// <summary>Vertical fader band of a playback pane, as ratios of an element's size.</summary>
    internal static class PlaybackFaderGeometry
    {
        public const double BottomRatio = 0.9839d;
        const double TopRatio = 1d - BottomRatio;

        public static readonly double[] PaneXTry = { 0.5d, 0.4d, 0.6d };

        public static double YForLevel(double level01, double height)
        {
            double level = Compat.Clamp(level01, 0d, 1d);
            return height * TopRatio * level + height * BottomRatio * (1d - level);
        }

        public static bool IsInFaderBand(double y, double height)
        {
            return y >= height * TopRatio && y <= height * BottomRatio;
        }
    }
}
