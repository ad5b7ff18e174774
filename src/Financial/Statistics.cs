namespace AICalc.Core.Financial;

public enum RegressionModel { OneVariable, Linear, Logarithmic, Exponential, Power }

/// <summary>
/// STAT mode: the DATA worksheet and its one- and two-variable statistics.
/// </summary>
public static class Statistics
{
    /// <summary>DATA holds at most this many points.</summary>
    public const int MaxPoints = 50;

    /// <summary>In 1-V, each Y is the frequency of its X; this is the largest frequency allowed.</summary>
    public const int MaxFrequency = 9999;

    /// <summary>
    /// Computes the sums and statistics from <paramref name="data"/>:
    /// <code><![CDATA[
    /// n    = number of points
    /// Σx   = Σ x        Σx2 = Σ x²,  Σy and Σy2 likewise
    /// Σxy  = Σ x·y
    /// x̄    = Σx / n,  ȳ = Σy / n
    /// Sx   = √[(Σx² − (Σx)²/n) / (n − 1)]    σx divides by n instead
    /// Sy, σy likewise.
    /// r     = (Σxy − ΣxΣy/n) / √[(Σx² − (Σx)²/n)·(Σy² − (Σy)²/n)]
    /// m = Sxy / Sxx  and b = ȳ − m·x̄.
    /// ]]></code>
    /// Ln and PWR regress the logarithms of X and/or Y, EXP regresses
    /// ln Y, and r is computed on the transformed column.
    /// </summary>
    public static StatisticsResult Compute(IReadOnlyList<DataPoint> data, RegressionModel model)
    {
        if (data.Count == 0)
        {
            throw new FinancialException("Enter some data in the DATA worksheet first.");
        }
        if (data.Count > MaxPoints)
        {
            throw new FinancialException($"DATA holds up to {MaxPoints} points.");
        }
        if (model == RegressionModel.OneVariable)
        {
            return OneVariable(data);
        }

        // Ln and PWR take the log of X; EXP and PWR take the log of Y.
        bool transformX = model is RegressionModel.Logarithmic or RegressionModel.Power;
        bool transformY = model is RegressionModel.Exponential or RegressionModel.Power;

        double n = data.Count;
        double sx = 0, sxx = 0, sy = 0, syy = 0, sxy = 0;
        foreach (DataPoint point in data)
        {
            // A single X or Y that is zero or negative stops the whole fit with a message, not
            // only that point.
            double x = transformX ? Ln(point.X, "X") : point.X;
            double y = transformY ? Ln(point.Y, "Y") : point.Y;
            sx += x;
            sxx += x * x;
            sy += y;
            syy += y * y;
            sxy += x * y;
        }

        double mReal = sx / n, yReal = sy / n;
        // These are centred sums of squares: with X of 1, 2, 3 the sum of x² is 14, the squared
        // sum over n is 36/3 = 12, so ssx is 2.
        double ssx = sxx - sx * sx / n, ssy = syy - sy * sy / n, sSxy = sxy - sx * sy / n;
        double m = double.NaN, b = double.NaN, r = double.NaN;
        // One point, or every X the same, leaves ssx at zero, so slope, intercept and r stay NaN
        // and prediction later refuses the fit.
        if (n >= 2 && ssx > 0)
        {
            m = sSxy / ssx;
            b = yReal - m * mReal;
            // When every Y is equal the line is still fitted, but r stays NaN because ssy is zero.
            if (ssy > 0)
            {
                // Rounding can push the ratio just past ±1; clamping keeps r inside the range a
                // correlation can take.
                r = Math.Clamp(sSxy / Math.Sqrt(ssx * ssy), -1, 1);
            }
        }

        // Undo the transforms: EXP's intercept is ln(a) and its slope ln(b); PWR's intercept is ln(a).
        (double a, double bOut) = model switch
        {
            RegressionModel.Exponential => (Math.Exp(b), Math.Exp(m)),
            RegressionModel.Power => (Math.Exp(b), m),
            _ => (b, m),
        };

        // The Y mean and deviations are of the transformed column, so on EXP and PWR they describe
        // ln Y, not Y.
        return new StatisticsResult(
            data.Count, mReal, SampleSd(ssx, n), PopulationSd(ssx, n),
            yReal, SampleSd(ssy, n), PopulationSd(ssy, n),
            a, bOut, r, sx, sxx, sy, syy, sxy);
    }

    /// <summary>Y′ = a + b·X′, Y′ = a + b·ln X′, Y′ = a·b^X′, or Y′ = a·X′^b.</summary>
    public static double PredictY(StatisticsResult s, RegressionModel model, double x)
    {
        RequireFit(s, model);
        double y = model switch
        {
            RegressionModel.Linear => s.A + s.B * x,
            RegressionModel.Logarithmic => s.A + s.B * Ln(x, "X′"),
            RegressionModel.Exponential => s.A * Math.Pow(s.B, x),
            _ => s.A * Math.Pow(x, s.B),
        };
        return Finite(y);
    }

    /// <summary>Inverts the fit: X′ = (Y′ − a)/b, X′ = e^((Y′ − a)/b),
    /// X′ = ln(Y′/a)/ln b, or X′ = (Y′/a)^(1/b).</summary>
    public static double PredictX(StatisticsResult s, RegressionModel model, double y)
    {
        RequireFit(s, model);
        // EXP with b = 1 is flat too, because ln b is zero and would be the divisor.
        if (s.B == 0 || (model == RegressionModel.Exponential && s.B == 1))
        {
            throw new FinancialException("The fitted line is flat, so no X′ gives that Y′.");
        }
        double x = model switch
        {
            RegressionModel.Linear => (y - s.A) / s.B,
            RegressionModel.Logarithmic => Math.Exp((y - s.A) / s.B),
            RegressionModel.Exponential => Ln(y / s.A, "Y′ ÷ a") / Math.Log(s.B),
            _ => Math.Pow(Positive(y / s.A, "Y′ ÷ a"), 1 / s.B),
        };
        return Finite(x);
    }

    /// <summary>1-V: each Y is a frequency; n = Σf, Σ(X·f), Σ(X²·f).</summary>
    private static StatisticsResult OneVariable(IReadOnlyList<DataPoint> data)
    {
        // n counts occurrences, not rows: two rows with frequencies 3 and 4 give n = 7.
        double n = 0, sx = 0, sxx = 0;
        foreach (DataPoint point in data)
        {
            double f = point.Y;
            if (f is < 1 or > MaxFrequency || f != Math.Floor(f))
            {
                throw new FinancialException(
                    $"In 1-V, each Y is how many times X occurs: a whole number from 1 to {MaxFrequency}.");
            }
            n += f;
            sx += f * point.X;
            sxx += f * point.X * point.X;
        }

        // Cancellation can make ss slightly negative for equal X values; the deviation helpers
        // clamp it to zero before the square root.
        double ss = sxx - sx * sx / n;
        return new StatisticsResult(
            (int)n, sx / n, SampleSd(ss, n), PopulationSd(ss, n),
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            sx, sxx, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>
    /// With n = 1 there are no degrees of freedom, so the sample deviation is NaN while the
    /// population one is zero.
    /// </summary>
    private static double SampleSd(double ss, double n) => n < 2 ? double.NaN : Math.Sqrt(Math.Max(0, ss) / (n - 1));

    private static double PopulationSd(double ss, double n) => Math.Sqrt(Math.Max(0, ss) / n);

    private static double Ln(double v, string what) => Math.Log(Positive(v, what));

    private static double Positive(double v, string what) =>
        v > 0 ? v : throw new FinancialException(
            $"This model takes the log of {what}, so every {what} must be greater than zero. Try LIN.");

    private static void RequireFit(StatisticsResult s, RegressionModel model)
    {
        if (model == RegressionModel.OneVariable)
        {
            throw new FinancialException("Pick a two-variable model (LIN, Ln, EXP or PWR) to predict.");
        }
        if (double.IsNaN(s.A) || double.IsNaN(s.B))
        {
            throw new FinancialException("Need at least two points with different X values to fit a line.");
        }
    }

    private static double Finite(double v) =>
        double.IsFinite(v) ? v : throw new FinancialException("No answer for that value with this model.");
}
