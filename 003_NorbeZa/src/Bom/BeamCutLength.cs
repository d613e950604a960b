/*
 * Subtracts a shortening from a system length, keeping the full length when the shortening is
 * under 0.5 mm or too large.
 */
using System;

namespace NorbeZa.Bom;

public static class BeamCutLength
{
    public static double CutMm(double systemMm, double shortenMm)
    {
        if (systemMm <= 1)
            return 0;
        double shorten = Math.Max(0, shortenMm);
        if (shorten < 0.5 || shorten >= systemMm - 1)
            return systemMm;
        double cut = systemMm - shorten;
        return cut > 1 ? cut : systemMm;
    }
}
