using System;
using System.Windows;

namespace PcbTrace.Processing
{
    /// <summary>
    /// Reach adds the amplitudes of both harmonics to A, so it bounds At from above without always
    /// being reached. For example, A=1, B=0.3, C=0.4, D=E=0 gives 1.5.
    /// </summary>
    public sealed record PadOutline(Point Middle, double A, double B, double C, double D, double E, int Rays)
    {
        /// <summary>
        /// Pad boundary radius in direction <paramref name="angle"/> (radians from the pad
        /// center): r(θ) = A + B cos θ + C sin θ + D cos 2θ + E sin 2θ.
        /// </summary>
        public double At(double angle)
            => A + B * Math.Cos(angle) + C * Math.Sin(angle)
               + D * Math.Cos(2.0 * angle) + E * Math.Sin(2.0 * angle);

        /// <summary>Largest radial extent of the fitted pad outline.</summary>
        public double Reach => A + Math.Sqrt(B * B + C * C) + Math.Sqrt(D * D + E * E);
    }
}
