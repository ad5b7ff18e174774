/*
 * Tests the cash-flow, bond, date and depreciation worksheets. Each one is fed small fixed inputs
 * whose results can be checked by hand, and each error message is compared word for word. Cash
 * flows with a frequency count as that many equal flows in a row. Bond accrued interest depends on
 * the day-count basis and on month-end coupon dates. Depreciation schedules start part way through
 * a year and stop at salvage.
 */
using AICalc.Core.Financial;

namespace AICalc.Core.Tests;

public class CashFlowTests
{
    // -1,000 now, then 300 twice (a frequency of 2), then 500 twice.
    private static readonly CashFlow[] Flows = [new(300, 2), new(500, 2)];

    [Fact]
    public void NpvNfvAndIrr()
    {
        // At 10%: 300/1.1 + 300/1.21 + 500/1.331 + 500/1.4641 ≈ 1,237.83, minus 1,000 gives
        // 237.83.
        Assert.Equal(237.82528515811742, CashFlows.Npv(10, -1000, Flows), 9);
        // NFV is the NPV carried four periods forward: 237.83 × 1.1⁴ ≈ 348.20.
        Assert.Equal(348.2, CashFlows.Nfv(10, -1000, Flows), 9);
        Assert.Equal(19.46758142565183, CashFlows.Irr(-1000, Flows), 6);
    }

    [Theory]
    [InlineData(null, 2.8)]
    [InlineData(10.0, 3.3036)]
    public void Payback(double? rate, double periods) =>
        Assert.Equal(periods, CashFlows.Payback(-1000, Flows, rate)!.Value, 9);

    [Theory]
    [InlineData(-1000, 100)]                            // never recovered
    [InlineData(50, 100)]                               // nothing to recover
    public void NoPayback(double cf0, double amount) =>
        Assert.Null(CashFlows.Payback(cf0, [new(amount, 3)]));

    [Theory]
    [InlineData(-1000, -5, 1, "IRR needs at least one negative (money out) and one positive (money in) cash flow.")]
    [InlineData(-1000, 500, 0, "Each frequency must be between 1 and 9999.")]
    [InlineData(-1000, 500, 10_000, "Each frequency must be between 1 and 9999.")]
    public void IrrErrors(double cf0, double amount, int count, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => CashFlows.Irr(cf0, [new(amount, count)])).Message);
}

public class BondAndDateTests
{
    private static readonly BondInputs Bond5 = new(new DateOnly(2030, 1, 15), 5, new DateOnly(2030, 9, 30));

    [Theory]
    [InlineData(DayCountBasis.Actual, 99.3096987789633, 1.4697802197802199)]
    [InlineData(DayCountBasis.Thirty360, 99.30750684163942, 1.4583333333333335)]
    public void PriceAndYield(DayCountBasis basis, double price, double accrued)
    {
        var bond = Bond5 with { Basis = basis };
        // Coupons are half of 5 per period. On Actual, 107 of the 182 days from 30 Sep to 31 Mar
        // have passed: 2.5 × 107/182 ≈ 1.4698. On 30/360 it is 2.5 × 105/180 ≈ 1.4583.
        var result = Bond.Price(bond, 6);
        Assert.Equal(price, result.Price, 9);
        Assert.Equal(accrued, result.AccruedInterest, 9);
        Assert.Equal(6, Bond.Yield(bond, price), 6);
    }

    [Fact]
    public void LastCouponPeriodUsesSimpleInterest() =>
        Assert.Equal(100.9027792505249, Bond.Price(Bond5 with { Settlement = new DateOnly(2030, 4, 15) }, 3).Price, 9);

    [Fact]
    public void MonthEndRedemptionPaysOnMonthEnds()
    {
        // 30 Sep is a month end, so the coupon before it falls on 31 Mar, not 30 Mar.
        var onCoupon = Bond5 with { Settlement = new DateOnly(2030, 3, 31) };
        // Settlement on a coupon date accrues nothing.
        Assert.Equal(0, Bond.Price(onCoupon, 6).AccruedInterest);
        // 29 Sep is not a month end, so the earlier coupon moves to 29 Mar.
        var notMonthEnd = onCoupon with { Redemption = new DateOnly(2030, 9, 29) };
        Assert.Equal(2.5 * 2 / 184, Bond.Price(notMonthEnd, 6).AccruedInterest, 9);   // 2 of 184 days since 29 Mar
    }

    [Theory]
    [InlineData(2030, 9, 30, 2, "The settlement date (SDT) must be before the redemption date (RDT).")]
    [InlineData(2030, 10, 1, 2, "The settlement date (SDT) must be before the redemption date (RDT).")]
    [InlineData(2030, 1, 15, 4, "Coupons must be paid once or twice a year.")]
    public void BondErrors(int year, int month, int day, int coupons, string message)
    {
        // Settlement equal to or after redemption is rejected, and so are four coupons a year.
        var bond = Bond5 with { Settlement = new DateOnly(year, month, day), CouponsPerYear = coupons };
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Bond.Price(bond, 6)).Message);
    }

    [Theory]
    [InlineData("2030-01-31", "2030-03-31", 59, 60)]
    [InlineData("2030-01-31", "2030-02-28", 28, 28)]
    [InlineData("2030-01-30", "2030-03-31", 60, 60)]
    [InlineData("2030-01-15", "2030-03-31", 75, 76)]
    [InlineData("2029-12-31", "2031-01-01", 366, 361)]
    public void DaysBetween(string from, string to, int actual, int thirty360)
    {
        var (d1, d2) = (DateOnly.Parse(from), DateOnly.Parse(to));
        Assert.Equal(actual, DayCount.DaysBetween(d1, d2, DayCountBasis.Actual));
        // Under 30/360 a 31st as the start day counts as the 30th. An ending 31st counts as the
        // 30th only when the start is the 30th or later. For example, 15 Jan to 31 Mar gives 2 ×
        // 30 + 16 = 76.
        Assert.Equal(thirty360, DayCount.DaysBetween(d1, d2, DayCountBasis.Thirty360));
    }

    [Fact]
    public void AddDaysOnlyOnActual()
    {
        Assert.Equal(new DateOnly(2030, 3, 31), DayCount.AddDays(new DateOnly(2030, 1, 31), 59, DayCountBasis.Actual));
        // Adding days is defined only on the Actual basis.
        Assert.Throws<FinancialException>(() => DayCount.AddDays(new DateOnly(2030, 1, 31), 59, DayCountBasis.Thirty360));
        Assert.Equal("That date is out of range.",
            Assert.Throws<FinancialException>(() => DayCount.AddDays(DateOnly.MaxValue, 1, DayCountBasis.Actual)).Message);
    }
}

public class DepreciationTests
{
    [Theory]
    [InlineData(DepreciationMethod.StraightLine, 1000, 4, "1350 1800 1800 1800 1800 450")]
    [InlineData(DepreciationMethod.SumOfYearsDigits, 1000, 4, "2250 2550 1950 1350 750 150")]
    [InlineData(DepreciationMethod.DecliningBalance, 1000, 4, "3000 2800 1680 1008 512 0")]
    [InlineData(DepreciationMethod.DecliningBalanceToStraightLine, 0, 1, "4000 2400 1440 1080 1080")]
    public void Schedules(DepreciationMethod method, double salvage, double startMonth, string years)
    {
        var schedule = Depreciation.Schedule(new DepreciationInputs(10_000, salvage, 5, method, startMonth));
        // Straight line: (10,000 − 1,000)/5 = 1,800 a year, and a year starting in month 4 takes
        // 9/12 of that, 1,350. Declining balance at the default 200% is 40% a year, 3,000 in the
        // first part-year, and is capped at salvage with 512 in year five. The switch to straight
        // line spreads the 2,160 left over the last two years.
        Assert.Equal(years, string.Join(" ", schedule.Select(y => Math.Round(y.Depreciation, 6))));
        Assert.Equal(salvage, schedule[^1].Remaining, 9);
        Assert.Equal(0, schedule[^1].Total, 9);
    }

    [Fact]
    public void AYearThatReachesSalvageLeavesTheNextAtZero()
    {
        // Half a year at 200% over a one-year life would take all 10,000, so the first year stops
        // at 9,666.70 above salvage.
        var x = new DepreciationInputs(10_000, 333.3, 1, DepreciationMethod.DecliningBalance, StartMonth: 7);
        var schedule = Depreciation.Schedule(x);
        Assert.Equal("9666.7 0", string.Join(" ", schedule.Select(y => Math.Round(y.Depreciation, 6))));
        Assert.Equal(333.3, schedule[^1].Remaining);
    }

    [Theory]
    [InlineData(0, 1000, 1, 200, "The life (LIF) must be greater than zero.")]
    [InlineData(501, 1000, 1, 200, "The life (LIF) is too long.")]
    [InlineData(5, 12_000, 1, 200, "The salvage value (SAL) can't be more than the cost (CST).")]
    [InlineData(5, 1000, 13, 200, "The starting month (M01) must be from 1 up to (but not including) 13.")]
    [InlineData(5, 1000, 1, 0, "The declining-balance rate (DB) must be greater than zero.")]
    public void Checks(double life, double salvage, double startMonth, double dbRate, string message)
    {
        // Each row breaks one rule and keeps the other inputs valid, so that rule's message is the
        // one raised.
        var x = new DepreciationInputs(10_000, salvage, life, DepreciationMethod.DecliningBalance, startMonth, dbRate);
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Depreciation.Schedule(x)).Message);
    }
}
