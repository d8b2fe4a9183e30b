/*
 * Selects period statistics, total statistics, or both kinds of download statistics.
 */
namespace Galsatec.Managers.Downloads
{
    public enum StatsType
    {
        PeriodStatsOnly,
        TotalStatsOnly,
        AllStats
    }
}
