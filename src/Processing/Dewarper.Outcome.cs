/*
 * Declares a result enum and small private holders used by the rest of Dewarper, each keeping one
 * or two values and exposing a predicate, lookup or distance over them. RowMatch and RightEdge
 * each hold a CapFitState, so its Hc scales their tolerances.
 */
using OpenCvSharp;

namespace ElbeBex.Processing;

public static partial class Dewarper
{
    public enum Outcome { Ok, Warning, Unsafe, Skipped }

    private struct IndexState { public int Index; }

    private struct GridState
    {
        public int Step;
        public int Gh;
        public double[,] Field;
    }

    private sealed class PositionDistance
    {
        public int P;

        internal int DistanceTo(int q)
        {
            return System.Math.Abs(q - P);
        }
    }

    private sealed class SampleSeries
    {
        public double[] Ys;

        /// <summary>
        /// A NaN entry marks a column with no sample; SampleAt returns the raw value, NaN included,
        /// so test HasSample before using it.
        /// </summary>
        internal bool HasSample(int j)
        {
            return !double.IsNaN(Ys[j]);
        }

        internal double SampleAt(int j)
        {
            return Ys[j];
        }
    }

    private sealed class BaselineSeries
    {
        public double[] Ys;
        public double YMid;

        internal bool HasSample(int j)
        {
            return !double.IsNaN(Ys[j]);
        }

        internal double SampleAt(int j)
        {
            return Ys[j];
        }

        internal bool IsFarFromMid(Line d)
        {
            // This is a strict test: with YMid 100, a line at 125 is not far but one at 126 is.
            return System.Math.Abs(d.YMid - YMid) > 25;
        }
    }

    private sealed class ColumnGap
    {
        public Line Line;
        public int Column;

        internal double GapTo(Line e)
        {
            return System.Math.Abs(e.Ys[Column] - Line.Ys[Column]);
        }
    }

    private sealed class NeighbourGap
    {
        public Line Line;
        public List<Line> J;

        internal double GapAt(int i)
        {
            return System.Math.Abs(J[i].YMid - Line.YMid);
        }
    }

    private sealed class Threshold
    {
        public int Y;

        internal bool IsAtLeast(double t)
        {
            return (t >= Y);
        }
    }

    private sealed class CapFitState
    {
        public double Hc;
        public System.Collections.Generic.List<(double, double)> Ends;
        public double LaB;
        public double LaBLo;
        public double La;

        internal bool IsCapHeight(Comp c)
        {
            // The band is inclusive and scaled by Hc: with Hc 20, heights from 9 through 50 pass.
            return c.H >= 0.45 * Hc && c.H <= 2.5 * Hc;
        }

        internal bool IsEndInBand(double d, int i)
        {
            // The band on the first item is half-open: a value equal to LaBLo passes, but one
            // equal to LaB does not.
            return Ends[i].Item1 < LaB && Ends[i].Item1 >= LaBLo;
        }

        internal bool IsEndBelow((double, double) e)
        {
            return e.Item1 < La;
        }
    }

    private sealed class RowMatch
    {
        public int Y;
        public CapFitState State;

        internal bool IsOnRow(Comp c)
        {
            // Compares the vertical centre: Y 10 and Bottom 30 give 20, which with Hc 10 matches
            // rows 14 through 26.
            return System.Math.Abs((c.Y + c.Bottom) / 2.0 - Y) <= 0.6 * State.Hc;
        }
    }

    private sealed class ColumnWindow
    {
        public int X0;

        internal bool Contains(Comp c)
        {
            // The window is half-open and 200 wide: X0 100 accepts Cx from 100 up to but not
            // including 300.
            return c.Cx >= X0 && c.Cx < X0 + 200;
        }
    }

    private sealed class RightEdge
    {
        public double R0;
        public CapFitState State;

        internal bool IsNearEdge(double v)
        {
            // With R0 500 and Hc 10, v must exceed 488.
            return v > (R0 - 1.2 * State.Hc);
        }
    }

    private static class CachedDelegates
    {
        public static System.Func<TLine, int> LineKey;
    }
}
