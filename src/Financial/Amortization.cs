namespace AICalc.Core.Financial;

/// <summary>Sum of principal and interest paid over a span of payments, with the balance left.</summary>
/// <param name="Balance">Balance remaining after the span.</param>
/// <param name="Principal">Principal paid over the span.</param>
/// <param name="Interest">Interest paid over the span.</param>
public readonly record struct AmortizationResult(double Balance, double Principal, double Interest);

/// <summary>One payment period of a schedule.</summary>
/// <param name="Period">Payment number (1-based).</param>
/// <param name="Payment">Payment amount.</param>
/// <param name="Interest">Portion of the payment that is interest.</param>
/// <param name="Principal">Portion of the payment that reduces the debt.</param>
/// <param name="Balance">Balance remaining after the payment.</param>
public readonly record struct AmortizationPeriod(int Period, double Payment, double Interest, double Principal, double Balance);

/// <summary>One year of a schedule.</summary>
/// <param name="Year">Year number (1-based); the final row may be a partial year.</param>
/// <param name="Payments">Total paid in the year.</param>
/// <param name="Interest">Interest portion of the year's payments.</param>
/// <param name="Principal">Principal portion of the year's payments.</param>
/// <param name="Balance">Balance remaining after the year.</param>
public readonly record struct AmortizationYear(int Year, double Payments, double Interest, double Principal, double Balance);

/// <summary>
/// Loan amortization — the "Amortize" key and the amortization table.
///
/// <para>
/// <see cref="Calculate"/> totals principal, interest and remaining balance over
/// a range of payments.
/// </para>
/// <para>
/// <see cref="Schedule"/> keeps each period (payment number, payment, interest,
/// principal, balance), and <see cref="ByYear"/> groups a set of periods up to
/// whole years.
/// </para>
/// <para>
/// The periodic rate comes from P/Y and C/Y, and each interest figure is rounded to
/// <c>decimals</c> places (the "display" setting) before it is subtracted, so
/// the schedules match what the calculator displays.
/// </para>
/// </summary>
public static class Amortization
{
    /// <summary>Total paid, total interest, and balance remaining after a range of payments.</summary>
    /// <param name="loan">Debt to amortize, with PV, PMT and I/Y entered.</param>
    /// <param name="p1">First payment of the range (1-based).</param>
    /// <param name="p2">Last payment of the range.</param>
    /// <param name="decimals">Display decimals — interest is rounded to this before subtracting.</param>
    /// <returns>Principal and interest over the range, and the balance left after it.</returns>
    /// <exception cref="FinancialException">The range is empty or reversed, or P/Y or C/Y is not positive.</exception>
    public static AmortizationResult Calculate(TvmInputs loan, int p1, int p2, int decimals = 2)
    {
        var principal = 0.0;
        var interest = 0.0;
        // With an empty schedule the balance stays at PV; Schedule rejects empty ranges, so this
        // only seeds the loop.
        var balance = loan.PV;
        foreach (var period in Schedule(loan, p1, p2, decimals))
        {
            principal += period.Principal;
            interest += period.Interest;
            balance = period.Balance;
        }
        return new AmortizationResult(balance, principal, interest);
    }

    /// <summary>Amortization table grouped by year.</summary>
    /// <remarks>
    /// The final year is trued up to the true balance at payoff, with the
    /// adjustment folded into the year's Payments, or into its Interest when
    /// <paramref name="fixedPayments"/> is set.
    /// </remarks>
    /// <param name="loan">Debt to schedule.</param>
    /// <param name="fixedPayments">True keeps each year's payments equal and lets the year's last interest/principal absorb the finishing adjustment.</param>
    /// <param name="decimals">Display decimals — interest is rounded to this before subtracting.</param>
    /// <returns>One entry per year, the last possibly partial.</returns>
    /// <exception cref="FinancialException">The term, P/Y or C/Y is not positive, or the schedule is too long to list.</exception>
    public static List<AmortizationYear> ByYear(TvmInputs loan, bool fixedPayments = false, int decimals = 2)
    {
        // N and P/Y are rounded to whole counts; 14400 rows is the listing limit, below Schedule's
        // own 100,000.
        var payments = (int)Math.Round(loan.N);
        var perYear = (int)Math.Round(loan.PY);
        if (payments < 1 || perYear < 1)
        {
            throw new FinancialException("A schedule needs at least one payment.");
        }
        if (payments > 14400)
        {
            throw new FinancialException("That's too many payments to list.");
        }

        // The payment is rounded to display decimals first so every row pays the amount shown.
        var pmt = Math.Round(loan.PMT, decimals, MidpointRounding.AwayFromZero);
        var years = new List<AmortizationYear>();

        double totalPayment = 0, totalInterest = 0, principal = 0;
        foreach (var period in Schedule(loan with { PMT = pmt }, 1, payments, decimals))
        {
            totalPayment += period.Payment;
            totalInterest += period.Interest;
            principal += period.Principal;

            // A year closes on each multiple of P/Y, and also at the last payment, so a short
            // final year still gets a row.
            if (period.Period % perYear == 0 || period.Period == payments)
            {
                // The year number comes from the period: with 12 per year, period 12 is year 1 and
                // period 13 is year 2.
                years.Add(new AmortizationYear((period.Period - 1) / perYear + 1, totalPayment, totalInterest, principal, period.Balance));
                principal = totalInterest = totalPayment = 0;
            }
        }

        // The rounded payment leaves a residual at payoff, so the last row is trued
        // up to the balance -FV and the adjustment folded into that year's interest
        // (fixed-payment mode) or payments.
        var last = years[^1];
        // The gap between the target balance −FV and the balance the rounded payments left.
        var trueResidual = -loan.FV - last.Balance;
        years[^1] = fixedPayments
            ? last with { Interest = last.Interest - trueResidual, Principal = last.Principal + trueResidual, Balance = -loan.FV }
            : last with { Payments = last.Payments + trueResidual, Principal = last.Principal + trueResidual, Balance = -loan.FV };
        return years;
    }

    /// <summary>Every payment period in a range, with payment, interest portion, principal portion and balance after each.</summary>
    /// <param name="loan">Debt to schedule, with PV, PMT and I/Y entered.</param>
    /// <param name="p1">First payment shown (1-based).</param>
    /// <param name="p2">Last payment shown; the balance at <paramref name="p1"/> is carried forward from period 1 first.</param>
    /// <param name="decimals">Display decimals — interest is rounded to this before subtracting.</param>
    /// <returns>One entry per payment in the range, in order.</returns>
    /// <exception cref="FinancialException">The range is empty or reversed, P2 exceeds 100,000, or P/Y or C/Y is not positive.</exception>
    public static List<AmortizationPeriod> Schedule(TvmInputs loan, int p1, int p2, int decimals = 2)
    {
        // Interest rounding makes each balance depend on every earlier one, so the loop always
        // starts at period 1 and only rows from P1 on are kept.
        if (p1 < 1 || p2 < p1)
        {
            throw new FinancialException("P1 must be at least 1, and P2 can't be less than P1.");
        }
        if (p2 > 100_000)
        {
            throw new FinancialException("P2 is too large.");
        }
        if (loan.PY <= 0 || loan.CY <= 0)
        {
            throw new FinancialException("P/Y and C/Y must be greater than zero.");
        }

        var r = Tvm.PeriodicRate(loan.IY, loan.PY, loan.CY);
        var balance = loan.PV;
        var schedule = new List<AmortizationPeriod>(p2 - p1 + 1);
        for (var period = 1; period <= p2; period++)
        {
            // In begin mode the first payment is made at once, so it carries no interest.
            var interest = loan.Begin && period == 1
                ? 0.0
                : Math.Round(-balance * r, decimals, MidpointRounding.AwayFromZero);
            // Principal is what remains of the payment after the rounded interest, so each row's
            // interest and principal add up exactly to the payment.
            var applied = loan.PMT - interest;
            balance += applied;
            if (period >= p1)
            {
                schedule.Add(new AmortizationPeriod(period, loan.PMT, interest, applied, balance));
            }
        }
        return schedule;
    }
}
