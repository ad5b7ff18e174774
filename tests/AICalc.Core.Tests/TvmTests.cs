/*
 * Tests the time-value-of-money solver and the amortization worksheet against one 30-year loan.
 * Each test clears or changes a value, solves, and compares the answer with a known result or an
 * exact error message. FinancialStore is checked to show that its registers build the same
 * TvmInputs the solver takes. AmortizationTests reuses TvmTests.Loan, so changing that loan
 * changes the expected numbers in both classes.
 */
using AICalc.Core.Financial;

namespace AICalc.Core.Tests;

public class TvmTests
{
    // 200,000 borrowed over 30 years at 6%, paid monthly.
    internal static readonly TvmInputs Loan = new(N: 360, IY: 6, PV: 200_000, PMT: -1199.1010503055138, FV: 0);

    [Theory]
    [InlineData(TvmVariable.N)]
    [InlineData(TvmVariable.IY)]
    [InlineData(TvmVariable.PV)]
    [InlineData(TvmVariable.PMT)]
    [InlineData(TvmVariable.FV)]
    public void SolvesEachVariableOfOneLoan(TvmVariable target)
    {
        double[] values = [Loan.N, Loan.IY, Loan.PV, Loan.PMT, Loan.FV];
        // Indexing by (int)target works only if the TvmVariable values N, IY, PV, PMT and FV are 0
        // to 4 in that order.
        var expected = values[(int)target];
        values[(int)target] = 0;
        // The target's slot is now zero, so the solver must find it again from the other four
        // values. P/Y, C/Y and BGN keep Loan's settings.
        var inputs = Loan with { N = values[0], IY = values[1], PV = values[2], PMT = values[3], FV = values[4] };
        Assert.Equal(expected, Tvm.Solve(target, inputs), 6);
    }

    [Theory]
    [InlineData(12, 12, true, -1193.1353734383224)]   // BGN: each payment a period earlier
    [InlineData(12, 2, false, -1189.6468405068852)]   // compounded twice a year, paid monthly
    public void PaymentTimingAndCompounding(double py, double cy, bool begin, double pmt)
    {
        var loan = Loan with { PY = py, CY = cy, Begin = begin };
        Assert.Equal(pmt, Tvm.Solve(TvmVariable.PMT, loan), 6);
        // This is the round trip: given the payment just found, solving for I/Y must give back 6%.
        Assert.Equal(6, Tvm.Solve(TvmVariable.IY, loan with { PMT = pmt }), 6);
    }

    [Theory]
    [InlineData(TvmVariable.PMT, -1000)]
    [InlineData(TvmVariable.N, 120)]
    [InlineData(TvmVariable.FV, -80_000)]
    public void ZeroRateUsesPlainSums(TvmVariable target, double expected)
    {
        var x = new TvmInputs(N: 120, IY: 0, PV: 200_000, PMT: -1000, FV: -80_000);
        // Only PMT is cleared here, so solving for N or FV must ignore the target's own input.
        // With no interest the values sum to zero: 200,000 − 1,000 × 120 − 80,000 = 0.
        Assert.Equal(expected, Tvm.Solve(target, x with { PMT = target == TvmVariable.PMT ? 0 : x.PMT }), 9);
    }

    [Theory]
    [InlineData(TvmVariable.PMT, 360, 6, 0, 0, "P/Y and C/Y must be greater than zero.")]
    [InlineData(TvmVariable.N, 360, 6, 1199.1, 12, "No answer for N. Check the signs: money paid out should be negative.")]
    [InlineData(TvmVariable.IY, 360, 6, 1199.1, 12, "No interest rate fits. Check the signs: money paid out should be negative.")]
    [InlineData(TvmVariable.PMT, 0, 6, 0, 12, "Enter the number of payments (N) first.")]
    [InlineData(TvmVariable.N, 360, 0, 0, 12, "Can't work out N with no payments and no interest.")]
    [InlineData(TvmVariable.PMT, 360, -1200, 0, 12, "The interest rate is too low (it must be above -100% per period).")]
    public void Errors(TvmVariable target, double n, double iy, double pmt, double py, string message)
    {
        // A positive PMT alongside a positive PV means no cash flow changes sign, so N and I/Y
        // have no answer. An I/Y of −1200 at 12 per year is −100% per period.
        var x = Loan with { N = n, IY = iy, PMT = pmt, PY = py };
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Tvm.Solve(target, x)).Message);
    }

    [Fact]
    public void StoreReadsTheRegisters()
    {
        var store = new FinancialStore();
        store.Set("TVM.N", 360);
        store.Set("TVM.I/Y", 6);
        store.Set("TVM.PV", 200_000);
        store.Set("TVM.BGN", 0.5);                       // only exactly 1 is BGN
        // Record equality shows that unset registers read as zero and that the store's default
        // P/Y, C/Y and BGN match TvmInputs' defaults.
        Assert.Equal(Loan with { PMT = 0 }, store.Tvm);
        Assert.Equal(Loan.PMT, Tvm.Solve(TvmVariable.PMT, store.Tvm), 6);

        store.Set("TVM.P/Y", 4);
        store.Set("TVM.BGN", 1);
        // Setting P/Y leaves C/Y at 12, so the two registers are stored apart.
        Assert.Equal((4, 12, true), (store.Tvm.PY, store.Tvm.CY, store.Tvm.Begin));
    }
}

public class AmortizationTests
{
    private static readonly TvmInputs Loan = TvmTests.Loan;

    [Fact]
    public void CalculatesARange()
    {
        var first = Amortization.Calculate(Loan, 1, 12);
        Assert.Equal(197543.97739633388, first.Balance, 6);
        Assert.Equal(-2456.022603666166, first.Principal, 6);
        // The exact cents show that each period's interest is rounded before it is summed.
        Assert.Equal(-11933.19, first.Interest, 6);

        var second = Amortization.Calculate(Loan, 13, 24);
        // Interest plus principal over two years must equal 24 full payments.
        Assert.Equal(-2 * 12 * Loan.PMT, -(first.Interest + first.Principal + second.Interest + second.Principal), 6);
    }

    [Fact]
    public void ScheduleRoundsEachInterestToTheDisplay()
    {
        var rows = Amortization.Schedule(Loan, 1, 2);
        // First row: 200,000 × 0.5% = 1,000 interest. Principal is the payment less that interest,
        // and the balance is 200,000 − 199.10 ≈ 199,800.90.
        Assert.Equal(new AmortizationPeriod(1, Loan.PMT, -1000, -199.1010503055138, 199800.8989496945), rows[0]);
        Assert.Equal(-999.00, rows[1].Interest);        // 199,800.90 × 0.5 % = 999.0045

        var begin = Amortization.Schedule(Loan with { Begin = true }, 1, 2);
        // In BGN mode the first payment falls at the start, before any interest accrues.
        Assert.Equal(0, begin[0].Interest);
    }

    [Theory]
    [InlineData(false, -14390.23, -457.01, -13933.22)]
    [InlineData(true, -14389.20, -455.98, -13933.22)]
    public void ByYearTrueUpsTheLastYear(bool fixedPayments, double payments, double interest, double principal)
    {
        // Both cases end at a zero balance with the same principal. With fixedPayments false, the
        // last year pays and charges 1.03 more than the steady 14,389.20.
        var years = Amortization.ByYear(Loan, fixedPayments);
        Assert.Equal(30, years.Count);
        Assert.Equal(new AmortizationYear(1, -14389.20, -11933.19, -2456.01, 197543.99), Round(years[0]));
        Assert.Equal(new AmortizationYear(30, payments, interest, principal, 0), Round(years[^1]));
    }

    [Fact]
    public void ByYearEndsOnAShortYear()
    {
        // At 12 payments a year, 30 payments span two and a half years, so a third, partial year
        // is reported.
        var years = Amortization.ByYear(Loan with { N = 30 });
        Assert.Equal(3, years.Count);
        Assert.Equal(3, years[^1].Year);
    }

    [Theory]
    [InlineData(5, 4, "P1 must be at least 1, and P2 can't be less than P1.")]
    [InlineData(0, 4, "P1 must be at least 1, and P2 can't be less than P1.")]
    [InlineData(1, 100_001, "P2 is too large.")]
    public void ScheduleRangeErrors(int p1, int p2, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Amortization.Calculate(Loan, p1, p2)).Message);

    [Theory]
    [InlineData(0, "A schedule needs at least one payment.")]
    [InlineData(14401, "That's too many payments to list.")]
    public void ByYearErrors(double n, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Amortization.ByYear(Loan with { N = n })).Message);

    /// <summary>
    /// Rounding to cents lets the rows be compared with exact record equality.
    /// </summary>
    private static AmortizationYear Round(AmortizationYear y) =>
        new(y.Year, Math.Round(y.Payments, 2), Math.Round(y.Interest, 2), Math.Round(y.Principal, 2), Math.Round(y.Balance, 2));
}
