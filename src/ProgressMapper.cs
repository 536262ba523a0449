using System;

namespace Quadenix.Bootstrapper;

/// <summary>
/// Combines WiX progress reports into one monotonic percentage.
///
/// Preparation is estimated from elapsed time and fills the first band, cache
/// progress fills the second band, execute progress fills the third band, and
/// completion sets the value to 100.
/// </summary>
public sealed class ProgressMapper
{
    public const int PrepareBandEnd = 10;
    public const int CacheBandEnd = 25;
    public const int ExecuteBandEnd = 99;

    // Time constant of the exponential curve that approaches the end of the
    // prepare band without ever reaching it.
    private const double PrepareTimeConstantSeconds = 20.0;

    private int current;

    public int Current => current;

    public void Reset() => current = 0;

    /// <summary>
    /// The elapsed-time curve reaches about 6 (of 10) at 20 s and 8 at 32 s. It stops at 9, so the
    /// cache band still has room to move; past about 800 s the curve rounds to exactly 1.0.
    /// </summary>
    public int MapPrepare(double elapsedSeconds)
    {
        if (elapsedSeconds <= 0)
            return Advance(0);

        var fraction = 1.0 - Math.Exp(-elapsedSeconds / PrepareTimeConstantSeconds);
        return Advance(Math.Min(PrepareBandEnd - 1, (int)Math.Floor(PrepareBandEnd * fraction)));
    }

    public int MapCache(int cachePercentage)
    {
        // Cache 0..100 maps onto 10..25, e.g. 50 maps to 10 + round(7.5) = 18 (banker's rounding).
        return Advance(ScaleIntoBand(cachePercentage, PrepareBandEnd, CacheBandEnd));
    }

    public int MapExecute(int executePercentage)
    {
        // Execute 0..100 maps onto 25..99, e.g. 50 maps to 62. Only MapComplete reaches 100.
        return Advance(ScaleIntoBand(executePercentage, CacheBandEnd, ExecuteBandEnd));
    }

    /// <summary>
    /// Bypasses Advance. It is the only way to reach 100, and it sets 100 unconditionally.
    /// </summary>
    public int MapComplete()
    {
        current = 100;
        return current;
    }

    private static int ScaleIntoBand(int trackPercentage, int bandStart, int bandEnd)
    {
        // Out-of-range reports are clamped so a bad value cannot leave the band.
        var clamped = Math.Max(0, Math.Min(100, trackPercentage));
        return bandStart + (int)Math.Round((bandEnd - bandStart) * (clamped / 100.0));
    }

    /// <summary>
    /// Keeps the value monotonic. A lower candidate returns the current value unchanged.
    /// </summary>
    private int Advance(int candidate)
    {
        if (candidate > current)
            current = candidate;

        return current;
    }
}
