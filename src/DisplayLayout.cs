/*
 * Computes the uniform scale that fits content of a given width and height inside the 0.39 by 0.32
 * monitor glass that PortableModel builds.
 */
using System;

namespace PortableTerminal;

internal static class DisplayLayout
{
    internal const float DeployedScale = 2f;

    /// <summary>
    /// Takes the smaller of the two axis ratios so both sides fit; for example, 1.0 by 0.5 gives
    /// min(0.39, 0.64) = 0.39.
    /// </summary>
    internal static float Fit(float width, float height)
    {
        // A zero, negative, NaN or infinite size throws instead of producing an infinite or NaN
        // scale.
        if (width <= 0 || height <= 0 || float.IsNaN(width) || float.IsNaN(height)
            || float.IsInfinity(width) || float.IsInfinity(height))
            throw new ArgumentOutOfRangeException();
        // Fill the 0.390 x 0.320 monitor glass.
        return Math.Min(.39f / width, .32f / height);
    }
}
