namespace AICalc.Core.Financial;

public enum DayCountBasis { Actual, Thirty360 }

/// <summary>How a year is counted between two dates.</summary>
public static class DayCount
{
    /// <summary>
    /// The number of days between two dates under a basis.
    ///
    /// <para>For <see cref="DayCountBasis.Actual"/> it is the calendar.</para>
    ///
    /// <para>For <see cref="DayCountBasis.Thirty360"/> it is the standard rule
    /// for months and days: a day of 31 counts as 30, and once the first day
    /// has been counted as 30 a 31st is not then counted. So 31 January to
    /// 28 February is 28 days, a month of 30.</para>
    /// </summary>
    public static int DaysBetween(DateOnly d1, DateOnly d2, DayCountBasis basis)
    {
        if (basis == DayCountBasis.Actual)
            return d2.DayNumber - d1.DayNumber;

        int day1 = d1.Day, day2 = d2.Day;
        // The end day of 31 counts as 30 only when the start day is 30 or 31. This test reads day1
        // before it is changed, although a start day of 31 passes it either way. For example, 31
        // Jan to 31 Mar gives 60.
        if (day2 == 31 && day1 >= 30) day2 = 30;
        if (day1 == 31) day1 = 30;

        // For 31 Jan to 28 Feb this gives one month of 30 plus (28 - 30), which is 28.
        return (d2.Year - d1.Year) * 360 + (d2.Month - d1.Month) * 30 + (day2 - day1);
    }

    /// <summary>
    /// The date a number of days after another. Only works for the actual
    /// calendar: on the 30/360 basis two different dates can give the same
    /// count, so there is no single date to return.
    /// </summary>
    public static DateOnly AddDays(DateOnly date, int days, DayCountBasis basis)
    {
        if (basis != DayCountBasis.Actual)
            throw new FinancialException("Switch to ACT to work out a date. With 30/360 several dates can give the same count.");

        // A result outside DateOnly's range is reported as a FinancialException, like the other
        // input errors.
        try { return date.AddDays(days); }
        catch (ArgumentOutOfRangeException) { throw new FinancialException("That date is out of range."); }
    }
}
