namespace AICalc.Core.Financial;

public enum TvmVariable { N, IY, PV, PMT, FV }

/// <summary>
/// The TVM worksheet's inputs: N, I/Y, PV, PMT and FV, the payments (P/Y) and
/// compoundings (C/Y) per year, and whether payments fall at the start of each period.
/// </summary>
public readonly record struct TvmInputs(
    double N, double IY, double PV, double PMT, double FV,
    double PY = 12, double CY = 12, bool Begin = false);

/// <summary>
/// TVM mode: a financial solver for N, IY, PV, PMT, FV. N, PV, PMT and FV are solved
/// in closed form; the rate is found by bracketing a root of the residual.
/// </summary>
public static class Tvm
{
    /// <summary>IY/(100·C/Y) is the rate per compounding period; compounded C/Y ÷ P/Y
    /// times, it gives the rate per payment period.</summary>
    public static double PeriodicRate(double iy, double py, double cy) =>
        Math.Pow(1 + (iy / 100) / cy, cy / py) - 1;

    /// <summary>Inverse of <see cref="PeriodicRate"/>, in annual percent.</summary>
    public static double AnnualRate(double i, double py, double cy) =>
        100 * cy * (Math.Pow(1 + i, py / cy) - 1);

    public static double Solve(TvmVariable target, TvmInputs x)
    {
        if (x.PY <= 0 || x.CY <= 0)
        {
            throw new FinancialException("P/Y and C/Y must be greater than zero.");
        }
        if (target == TvmVariable.IY)
        {
            return SolveRate(x);
        }

        // With 12% a year, C/Y 12 and P/Y 12, this is 0.01 per payment period.
        double i = PeriodicRate(x.IY, x.PY, x.CY);
        if (i <= -1)
        {
            throw new FinancialException("The interest rate is too low (it must be above -100% per period).");
        }

        // On BEG every payment moves one period earlier, which multiplies its present value by 1 +
        // i.
        double due = x.Begin ? 1 + i : 1; // BEG: the first payment lands at the start.
        // Below this size the annuity formula divides by a near-zero i, so the plain sums take
        // over.
        bool zeroRate = Math.Abs(i) < 1e-12;

        double result;
        switch (target)
        {
            case TvmVariable.PV:
                result = zeroRate
                    ? -(x.PMT * x.N + x.FV)
                    : -(x.PMT * due * Annuity(i, x.N) + x.FV * Discount(i, x.N));
                break;

            case TvmVariable.FV:
                result = zeroRate
                    ? -(x.PV + x.PMT * x.N)
                    : -(x.PV + x.PMT * due * Annuity(i, x.N)) / Discount(i, x.N);
                break;

            case TvmVariable.PMT:
            {
                double factor = zeroRate ? x.N : due * Annuity(i, x.N);
                // At a nonzero rate, N = 0 makes the annuity zero as well, so this one check
                // covers both branches.
                if (factor == 0)
                {
                    throw new FinancialException("Enter the number of payments (N) first.");
                }
                result = zeroRate
                    ? -(x.PV + x.FV) / x.N
                    : -(x.PV + x.FV * Discount(i, x.N)) / factor;
                break;
            }

            case TvmVariable.N:
            {
                if (zeroRate)
                {
                    if (x.PMT == 0)
                    {
                        throw new FinancialException("Can't work out N with no payments and no interest.");
                    }
                    result = -(x.PV + x.FV) / x.PMT;
                }
                else
                {
                    // From PV + PMT·due·(1 − v)/i + FV·v = 0 with v = (1+i)^−N, v equals this
                    // ratio, so N = −ln m / ln(1+i).
                    double m = (x.PMT * due + x.PV * i) / (x.PMT * due - x.FV * i);
                    // A ratio that is zero, negative, NaN or infinite has no real logarithm; this
                    // is what wrong cash-flow signs lead to.
                    if (!(m > 0) || double.IsInfinity(m))
                    {
                        throw new FinancialException("No answer for N. Check the signs: money paid out should be negative.");
                    }
                    result = -Math.Log(m) / Math.Log(1 + i);
                }
                // A negative count means the cash flows only balance before time zero.
                if (result < 0)
                {
                    throw new FinancialException("No answer for N. Check the signs: money paid out should be negative.");
                }
                break;
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(target));
        }

        if (!double.IsFinite(result))
        {
            throw new FinancialException("The result is too large to show.");
        }
        return result;
    }

    /// <summary>Σ cashflow_t·(1+i)^(−t) for the TVM formula: PV at t=0, the N payments
    /// at t=1…N (or t=0…N−1 on BEG), FV at t=N.</summary>
    public static double Residual(TvmInputs x, double i)
    {
        // Uses the same cutoff as Solve, so the residual stays continuous with the zero-rate
        // formulas near i = 0.
        if (Math.Abs(i) < 1e-12)
        {
            return x.PV + x.PMT * x.N + x.FV;
        }
        double due = x.Begin ? 1 + i : 1;
        return x.PV + x.PMT * due * Annuity(i, x.N) + x.FV * Discount(i, x.N);
    }

    private static double Discount(double i, double n) => Math.Pow(1 + i, -n);

    // (1 − (1+i)^−N) / i: the present value of N unit payments.
    private static double Annuity(double i, double n) => (1 - Discount(i, n)) / i;

    private static double SolveRate(TvmInputs x)
    {
        // With no periods every cash flow sits at one instant and no rate changes the residual.
        if (x.N <= 0)
        {
            throw new FinancialException("Enter the number of payments (N) first.");
        }
        // The lower bound stays just above −100% per period, where 1 + i would reach zero; the
        // upper bound is 1000% per period.
        double? periodic = RootFinder.Find(r => Residual(x, r), -0.999999, 10);
        if (periodic is not double r)
        {
            throw new FinancialException("No interest rate fits. Check the signs: money paid out should be negative.");
        }
        // The root is per payment period, so it is turned back into the annual percent the
        // worksheet shows.
        return AnnualRate(r, x.PY, x.CY);
    }
}
