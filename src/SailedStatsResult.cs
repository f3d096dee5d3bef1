/*
 * What ChartVoyage.SailedStats measures along a track: the distance sailed in nautical miles, the
 * hours of timed legs, and the average speed over those legs (null when no timed hours elapsed).
 */
namespace ChartroomAtSea
{
    internal sealed class SailedStatsResult
    {
        public double DistanceNm;
        public double MovingHours;
        public double? AverageKn;
    }
}
