namespace AICalc.Core.Financial;

/// <summary>
/// Bond pricing.
///
/// <para>The coupon dates come down from the redemption date in steps of
/// 12 divided by the number of coupons per year. Where the redemption date
/// falls on the last day of its month, each coupon date does too, so that a
/// bond maturing on 30 September pays on 31 March and then 30 September.</para>
///
/// <para>The first coupon period is usually not a whole period. It is then
/// measured from the settlement date: for Actual/365 the days between those
/// dates are taken from the real calendar.</para>
/// </summary>
public static class Bond
{
    /// <summary>Everything a bond calculation shares between its functions.</summary>
    private readonly record struct Period(int N, double A, double E, double Dsc);

    private static Period For(BondInputs b)
    {
        if (b.CouponsPerYear is not (1 or 2))
            throw new FinancialException("Coupons must be paid once or twice a year.");

        if (b.Settlement >= b.Redemption)
            throw new FinancialException(
                "The settlement date (SDT) must be before the redemption date (RDT).");

        int step = 12 / b.CouponsPerYear;
        bool monthEnd = b.Redemption.Day == DateTime.DaysInMonth(b.Redemption.Year, b.Redemption.Month);

        // Counts back from redemption until a coupon date is on or before settlement, so N is the
        // number of coupons still to be paid. For example, take redemption on 30 Sep 2030 with two
        // coupons a year and settlement on 15 Jan 2030. Then N is 2, P1 is 30 Sep 2029 and P2 is
        // 31 Mar 2030.
        int n = 1;
        while (CouponDate(b.Redemption, n * step, monthEnd) > b.Settlement) n++;

        DateOnly p1 = CouponDate(b.Redemption, n * step, monthEnd);
        DateOnly p2 = CouponDate(b.Redemption, (n - 1) * step, monthEnd);

        double a, e, dsc;
        if (b.Basis == DayCountBasis.Actual)
        {
            a = DayCount.DaysBetween(p1, b.Settlement, DayCountBasis.Actual);
            e = DayCount.DaysBetween(p1, p2, DayCountBasis.Actual);
            dsc = DayCount.DaysBetween(b.Settlement, p2, DayCountBasis.Actual);
        }
        else
        {
            a = DayCount.DaysBetween(p1, b.Settlement, DayCountBasis.Thirty360);
            e = 360.0 / b.CouponsPerYear;
            // On 30/360 every period is 180 or 360 days, so the days to the next coupon are what
            // is left of it after the accrued days.
            dsc = e - a;
        }

        return new Period(n, a, e, dsc);
    }

    private static DateOnly CouponDate(DateOnly redemption, int monthsBack, bool monthEnd)
    {
        DateOnly d = redemption.AddMonths(-monthsBack);
        // AddMonths keeps the day where it can, so 30 Sep less six months gives 30 Mar. Snapping
        // to the month end gives 31 Mar instead.
        return monthEnd ? new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)) : d;
    }

    /// <summary>The price of a bond at a yield, as a percentage.</summary>
    public static BondPrice Price(BondInputs bond, double yieldPct)
    {
        Period p = For(bond);
        int f = bond.CouponsPerYear;
        double c = bond.CouponRate / f;
        double y = yieldPct / 100.0 / f;

        // Accrued interest is the share of one coupon already earned since P1. It is taken off the
        // full price.
        double accrued = p.A / p.E * c;
        if (y <= -1) throw new FinancialException("The yield is too low.");

        double price;
        if (p.N == 1)
        {
            // With one coupon left, the price is discounted with simple interest over the part
            // period rather than compounded.
            price = (bond.RedemptionValue + c) / (1 + p.Dsc / p.E * y) - accrued;
        }
        else
        {
            double w = p.Dsc / p.E;
            price = bond.RedemptionValue / Math.Pow(1 + y, p.N - 1 + w);
            // The first coupon is W of a period away, and each later one a whole period further.
            for (int t = 1; t <= p.N; t++) price += c / Math.Pow(1 + y, t - 1 + w);
            price -= accrued;
        }

        if (!double.IsFinite(price)) throw new FinancialException("The result is too large to show.");
        return new BondPrice(price, accrued);
    }

    /// <summary>The yield of a bond at a price per 100.</summary>
    public static double Yield(BondInputs bond, double price)
    {
        if (price <= 0) throw new FinancialException("The price (PRI) must be greater than zero.");
        Period p = For(bond);

        // The root is an annual rate as a decimal. The lower bound keeps the per-period yield
        // above -0.99, so 1 + y stays positive.
        double? root = RootFinder.Find(r => Price(bond, r * 100).Price - price,
                                       from: -0.99 * bond.CouponsPerYear, to: 10);
        if (root is null) throw new FinancialException("No yield gives that price.");
        return root.Value * 100;
    }
}
