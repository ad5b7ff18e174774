namespace AICalc.Core.Financial;

/// <summary>
/// Net present value, internal rate of return and payback period.
///
/// <para>The cash flows are given as the first value followed by pairs of
/// amount and frequency. A frequency of 1 means that entry
/// happens once; a frequency of three means it happens at three consecutive
/// periods. This lets a project be described without typing every year.</para>
///
/// <para>The discount rate and the internal rate of return are given as a
/// percentage per period.</para>
/// </summary>
public static class CashFlows
{
    /// <summary>The highest frequency a single entry accepts.</summary>
    public const int MaxCount = 9999;

    /// <summary>The flows written out one per period, with C0 first.</summary>
    public static List<double> Expand(double cf0, IReadOnlyList<CashFlow> flows)
    {
        var all = new List<double> { cf0 };
        foreach (var f in flows)
        {
            // The cap bounds how long the expanded list can grow from one entry.
            if (f.Count is < 1 or > MaxCount)
                throw new FinancialException($"Each frequency must be between 1 and {MaxCount}.");
            for (var i = 0; i < f.Count; i++) all.Add(f.Amount);
        }
        return all;
    }

    /// <summary>The net present value of the flows at a rate in percent per period.</summary>
    public static double Npv(double ratePct, double cf0, IReadOnlyList<CashFlow> flows)
        => Npv(ratePct / 100.0, Expand(cf0, flows));

    /// <summary>The worth of the project at the end of the last period, at the same rate.</summary>
    public static double Nfv(double ratePct, double cf0, IReadOnlyList<CashFlow> flows)
    {
        var all = Expand(cf0, flows);
        // Compounds the present value forward to the last index, which is Count - 1 periods after
        // C0.
        return Npv(ratePct / 100.0, all) * Math.Pow(1 + ratePct / 100.0, all.Count - 1);
    }

    /// <summary>The rate per period at which the net present value is zero.</summary>
    public static double Irr(double cf0, IReadOnlyList<CashFlow> flows)
    {
        var all = Expand(cf0, flows);
        // Without both signs the NPV never crosses zero, so no root exists.
        if (!all.Any(v => v > 0) || !all.Any(v => v < 0))
            throw new FinancialException(
                "IRR needs at least one negative (money out) and one positive (money in) cash flow.");

        // The lower bound stays just above -1 so that 1 + r is never zero or negative in the
        // power.
        double? root = RootFinder.Find(rate => Npv(rate, all), from: -0.999999, to: 10);
        if (root is null)
            throw new FinancialException("No interest rate makes the NPV zero for these cash flows.");
        return root.Value * 100;
    }

    /// <summary>
    /// The number of periods an investment takes to recover its initial cost;
    /// null if it never does.
    /// </summary>
    public static double? Payback(double cf0, IReadOnlyList<CashFlow> flows, double? discountRatePct = null)
    {
        var all = Expand(cf0, flows);
        double r = (discountRatePct ?? 0) / 100.0;

        double running = 0, previous = 0;
        for (var i = 0; i < all.Count; i++)
        {
            // Each flow is discounted to period 0. A null rate gives plain, undiscounted payback.
            double disc = all[i] / Math.Pow(1 + r, i);
            previous = running;
            running += disc;
            if (i == 0)
            {
                // The first entry already covers the cost: nothing to recover.
                if (running >= 0) return null;
                continue;
            }
            // Interpolates within the period where the running total turns non-negative. For
            // example, with -100, 60, 60 the total is -40 after period 1 and 20 after period 2.
            // That gives 1 + 40/60, about 1.67 periods.
            if (previous < 0 && running >= 0)
                return (i - 1) + (-previous) / disc;
        }
        return null;
    }

    private static double Npv(double r, List<double> all)
    {
        double s = 0;
        for (var i = 0; i < all.Count; i++) s += all[i] / Math.Pow(1 + r, i);
        return s;
    }
}
