/*
 * Solves small financial worksheets in closed form: interest-rate conversion, break-even, profit
 * margin and percent change. Each solver takes a target variable plus the other inputs, returns
 * the target, and throws FinancialException when the target cannot be derived from them.
 * RootFinder finds a root of any one-variable function by sampling it, picking the sign change
 * nearest zero and bisecting. The snapshot record groups stored values, dates, cash flows and stat
 * points.
 */
namespace AICalc.Core.Financial;

public sealed record FinancialStoreSnapshot(Dictionary<string, double> Values, Dictionary<string, string> Dates, List<CashFlow> CashFlows, List<DataPoint> StatData);

internal static class RootFinder
{
    // refine roots by scanning for sign changes: samples spread across a log scale (negative too),
    // then bisect the crossing nearest zero.
    public static double? Find(Func<double, double> f, double from, double to)
    {
        // The samples come back sorted and free of duplicates, and always include both bounds.
        var samples = SamplePoints(from, to);
        (double a, double b)? bracket = null;
        double prevX = samples[0], prevY = f(prevX);
        if (prevY == 0)
            return prevX;
        for (int i = 1; i < samples.Count; i++)
        {
            double x = samples[i], y = f(x);
            if (y == 0)
                return x;
            // The finiteness check comes first so that Math.Sign never sees NaN, which would
            // throw; it also stops a jump through infinity from counting as a crossing.
            if (double.IsFinite(prevY) && double.IsFinite(y) && Math.Sign(prevY) != Math.Sign(y))
            {
                double mid = Math.Abs((prevX + x) / 2);
                // The bracket whose midpoint lies closest to zero wins. For example, crossings in
                // [-0.1, -0.05] and [0.02, 0.03] have midpoints 0.075 and 0.025 in absolute value,
                // so the second is kept.
                if (bracket is null || mid < Math.Abs((bracket.Value.a + bracket.Value.b) / 2))
                    bracket = (prevX, x);
            }
            prevX = x; prevY = y;
        }
        if (bracket is null)
            return null;
        var (left, right) = bracket.Value;
        double fl = f(left);
        for (int iter = 0; iter < 200; iter++)
        {
            double mid = (left + right) / 2;
            double fm = f(mid);
            // Bisection ends on an exact zero or once the interval is narrower than 1e-15, and is
            // capped at 200 halvings.
            if (fm == 0 || right - left < 1e-15)
                return mid;
            // The interval keeps f(left) and f(right) on opposite signs, so the root stays between
            // them.
            if (Math.Sign(fm) == Math.Sign(fl)) { left = mid; fl = fm; } else right = mid;
        }
        return (left + right) / 2;
    }

    static List<double> SamplePoints(double lo, double hi)
    {
        var points = new List<double> { 0 };
        // Step 0.05 gives about twenty log-spaced points per decade from 1e-6 to 10, which makes
        // sampling dense near zero.
        for (double e = -6; e <= 1; e += 0.05)
            points.Add(Math.Pow(10, e));
        var all = new SortedSet<double>();
        foreach (double p in points)
        {
            // Each magnitude is tried as both a positive and a negative point, and is dropped if
            // it falls outside [lo, hi].
            if (p <= hi) all.Add(p);
            if (-p >= lo) all.Add(-p);
        }
        all.Add(lo);
        all.Add(hi);
        return all.ToList();
    }
}

/// <summary>Conversion between nominal and effective interest rates.</summary>
public static class InterestConversion
{
    /// <summary>Effective rate (percent per year) from a nominal rate compounded cy times per year.</summary>
    public static double Effective(double nominalPct, double cy)
    {
        if (cy <= 0) throw new FinancialException("C/Y must be greater than zero.");
        // A nominal 12% with cy 12 gives 100·(1.01^12 − 1), about 12.68% effective.
        return 100 * (Math.Pow(1 + nominalPct / 100 / cy, cy) - 1);
    }
    /// <summary>Nominal rate (percent per year) compounded cy times per year that yields eff percent per year.</summary>
    public static double Nominal(double effectivePct, double cy)
    {
        if (cy <= 0) throw new FinancialException("C/Y must be greater than zero.");
        if (effectivePct <= -100) throw new FinancialException("EFF must be above -100%.");
        // This inverts Effective; an EFF at or below -100% would raise a non-positive base to a
        // fractional power.
        return 100 * cy * (Math.Pow(1 + effectivePct / 100, 1.0 / cy) - 1);
    }
}

public enum BreakevenVariable { FC, VC, P, PFT, Q }

/// <summary>Closed-form break-even: profit = Price*Q − FixedCost − VarCost*Q.</summary>
public static class Breakeven
{
    /// <summary>
    /// Each case rearranges one profit equation. For Q, with fc 1000, pft 0, p 15 and vc 5, the
    /// result is 1000 / 10 = 100.
    /// </summary>
    public static double Solve(BreakevenVariable target, double fc, double vc, double p, double pft, double q) => target switch
    {
        BreakevenVariable.PFT => p * q - fc - vc * q,
        BreakevenVariable.FC => p * q - vc * q - pft,
        BreakevenVariable.VC => q == 0 ? throw new FinancialException("Enter a quantity (Q) first.")
            : (p * q - fc - pft) / q,
        BreakevenVariable.P => q == 0 ? throw new FinancialException("Enter a quantity (Q) first.")
            : (pft + fc + vc * q) / q,
        BreakevenVariable.Q => p == vc ? throw new FinancialException("Price (P) must differ from the variable cost (VC).")
            : (fc + pft) / (p - vc),
        _ => throw new ArgumentOutOfRangeException(nameof(target))
    };
}

public enum ProfitMarginVariable { CST, SEL, MAR }

/// <summary>Profit margin: selling = cost / (1 − margin%), margin = (selling − cost) / selling.</summary>
public static class ProfitMargin
{
    /// <summary>
    /// For SEL, a cost of 60 at a 40% margin gives 60 / 0.6 = 100. MAR is the margin on selling
    /// price, not a markup on cost.
    /// </summary>
    public static double Solve(ProfitMarginVariable target, double cost, double selling, double marginPct) => target switch
    {
        ProfitMarginVariable.MAR => selling == 0 ? throw new FinancialException("Enter a selling price (SEL) first.")
            : (selling - cost) / selling * 100,
        ProfitMarginVariable.SEL => marginPct >= 100 ? throw new FinancialException("The margin must be below 100%.")
            : cost / (1 - marginPct / 100),
        ProfitMarginVariable.CST => selling * (1 - marginPct / 100),
        _ => throw new ArgumentOutOfRangeException(nameof(target))
    };
}

public enum PercentChangeVariable { OLD, NEW, CH, PD }

/// <summary>Percent change: new = old·(1 + %CH/100)^#PD.</summary>
public static class PercentChange
{
    public static double Solve(PercentChangeVariable target, double oldValue, double newValue, double changePct, double periods)
    {
        double factor = 1 + changePct / 100;
        switch (target)
        {
            case PercentChangeVariable.NEW:
                return oldValue * Math.Pow(factor, periods);
            case PercentChangeVariable.OLD:
                // This power is zero when %CH is -100 and the periods are positive, because every
                // value is wiped out.
                double denominator = Math.Pow(factor, periods);
                if (denominator == 0)
                    throw new FinancialException("Can't work out OLD from a -100% change.");
                return newValue / denominator;
            case PercentChangeVariable.CH:
                if (oldValue == 0)
                    throw new FinancialException("Enter a starting value (OLD) first.");
                if (periods == 0)
                    throw new FinancialException("#PD must not be zero.");
                double ratio = newValue / oldValue;
                if (ratio < 0)
                    throw new FinancialException("OLD and NEW must have the same sign.");
                // For example, OLD 100, NEW 121 and 2 periods give a ratio of 1.21 with square
                // root 1.1, so %CH is 10.
                return (Math.Pow(ratio, 1 / periods) - 1) * 100;
            case PercentChangeVariable.PD:
                if (oldValue == 0 || newValue / oldValue <= 0)
                    throw new FinancialException("OLD and NEW must be non-zero with the same sign.");
                if (factor <= 0 || changePct == 0)
                    throw new FinancialException("%CH must be above -100% and not zero.");
                // The periods come from the log of the growth ratio over the log of the per-period
                // factor. For example, 100 to 121 at 10% gives ln 1.21 / ln 1.1 = 2.
                return Math.Log(newValue / oldValue) / Math.Log(factor);
            default:
                throw new ArgumentOutOfRangeException(nameof(target));
        }
    }
}

/// <summary>X/Y data point for the numeric stat engines.</summary>
public readonly record struct DataPoint(double X, double Y = 1);
