using System;

namespace Base;

public class NetworkMetricCalculator
{
    /// <summary>
    /// Sparks per second for the number of sparks sent in the time of deltaTicks.
    /// </summary>
    private static double GetSparkRate(long deltaTicks, int number)
    {
        return number / TimeSpan.FromTicks(deltaTicks).TotalSeconds;
    }
    public static string GetSummary(long deltaTicks, int number, int sparkSize)
    {
        double sparkRate = GetSparkRate(deltaTicks, number);
        return $"Sparks: {number}, Time: {TimeSpan.FromTicks(deltaTicks).TotalMilliseconds:F1} ms, SparkRate: {sparkRate:F1} sparks/s, DataRate: {sparkRate * sparkSize:F0} bytes/s";
    }
}
