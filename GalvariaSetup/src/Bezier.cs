/*
 * A cubic-bezier timing curve, as CSS writes one: the curve runs from (0,0) to (1,1) with control
 * points (X1,Y1) and (X2,Y2). Ease finds the curve parameter whose x is the animation's time, by a
 * few Newton steps, falling back to bisection when they stall or leave 0..1, and returns that
 * point's y.
 */
using System;
using System.Windows.Media.Animation;

namespace Galvaria.Setup
{
    public class Bezier : IEasingFunction
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        public double Ease(double normalizedTime)
        {
            double x = Math.Max(0, Math.Min(1, normalizedTime));
            double s = x;
            for (int i = 0; i < 8; i++)
            {
                double error = Curve(s, X1, X2) - x;
                if (Math.Abs(error) < 1e-7) return Curve(s, Y1, Y2);
                double slope = Slope(s, X1, X2);
                if (Math.Abs(slope) < 1e-6) break;
                s -= error / slope;
                if (s < 0 || s > 1) break;
            }

            // X1 and X2 in 0..1 keep x rising with s, so halving always closes in.
            double lo = 0, hi = 1;
            s = x;
            for (int i = 0; i < 40; i++)
            {
                if (Curve(s, X1, X2) < x) lo = s; else hi = s;
                s = (lo + hi) / 2;
            }
            return Curve(s, Y1, Y2);
        }

        /// <summary>One coordinate of the curve at s, with the end points at 0 and 1.</summary>
        static double Curve(double s, double p1, double p2)
        {
            double r = 1 - s;
            return 3 * r * r * s * p1 + 3 * r * s * s * p2 + s * s * s;
        }

        static double Slope(double s, double p1, double p2)
        {
            double r = 1 - s;
            return 3 * r * r * p1 + 6 * r * s * (p2 - p1) + 3 * s * s * (1 - p2);
        }
    }
}
