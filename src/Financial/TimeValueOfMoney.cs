namespace AICalc.Core.Financial;

/// <summary>Thrown when a financial function's arguments can't produce a result.</summary>
public sealed class FinancialException(string message) : Exception(message);

/// <summary>Depreciation-schedule methods.</summary>
public enum DepreciationMethod
{
    StraightLine,
    SumOfYearsDigits,
    DecliningBalance,
    DecliningBalanceToStraightLine
}

/// <summary>Inputs of the depreciation-schedule worksheet.</summary>
/// <param name="Cost">The initial cost of the asset or investment.</param>
/// <param name="Salvage">The value of the asset at the end of its useful life.</param>
/// <param name="Life">The number of years (periods) over which the asset is depreciated.</param>
/// <param name="Method">Which depreciation method to apply.</param>
/// <param name="StartMonth">The month (from 1, up to but not including 13) when the asset is first put into use.</param>
/// <param name="DbRate">The declining-balance rate in percent (only for the declining-balance methods).</param>
public sealed record DepreciationInputs(double Cost, double Salvage, double Life,
    DepreciationMethod Method = DepreciationMethod.StraightLine, double StartMonth = 1d, double DbRate = 200d);

/// <summary>One year (or part-year, if needed) of the depreciation schedule.</summary>
/// <param name="Year">Which year this row is (1, 2, 3, ...).</param>
/// <param name="Depreciation">How much of the cost is depreciated in this year.</param>
/// <param name="Remaining">The remaining undepreciated book value at the end of the year.</param>
/// <param name="Total">The book value at the end of the year that is still above the salvage value.</param>
public sealed record DepreciationYear(int Year, double Depreciation, double Remaining, double Total);

/// <summary>
/// Depreciation schedules: straight-line, sum-of-years-digits and declining-balance (optionally switching to straight-line) — year by year.
/// </summary>
/// <remarks>
/// <para>The first year is a part-year of <c>(13 - startMonth) / 12</c> years, and the last year is cut short so the asset is depreciated exactly up to <c>life</c>. A year's depreciation never takes the book value below the salvage value.</para>
/// </remarks>
public static class Depreciation
{
    /// <summary>Computes the whole depreciation schedule up to and including the year the life runs out in.</summary>
    public static IReadOnlyList<DepreciationYear> Schedule(DepreciationInputs x)
    {
        if (x.Life <= 0)
        {
            throw new FinancialException("The life (LIF) must be greater than zero.");
        }

        if (x.Life > 500)
        {
            throw new FinancialException("The life (LIF) is too long.");
        }

        if (x.StartMonth is < 1 or >= 13)
        {
            throw new FinancialException("The starting month (M01) must be from 1 up to (but not including) 13.");
        }

        if (x.Salvage > x.Cost)
        {
            throw new FinancialException("The salvage value (SAL) can't be more than the cost (CST).");
        }

        if (x.Method is DepreciationMethod.DecliningBalance or DepreciationMethod.DecliningBalanceToStraightLine && x.DbRate <= 0)
        {
            throw new FinancialException("The declining-balance rate (DB) must be greater than zero.");
        }

        // The first year counts the months from StartMonth to year end, so StartMonth 4 gives 9/12
        // = 0.75. Fractional months are kept as they are.
        double firstYear = (13 - x.StartMonth) / 12;
        double Start(int year) => year == 1 ? 0 : firstYear + (year - 2);
        double End(int year) => firstYear + (year - 1);

        int yearCount = 1;
        // The 1e-9 tolerance keeps rounding in End from adding an empty extra year when the life
        // ends exactly on a year boundary. For example, with a life of 5 and StartMonth 1, the
        // loop stops at 5 years, not 6.
        while (End(yearCount) < x.Life - 1e-9)
        {
            yearCount++;
        }

        double depreciableCost = x.Cost - x.Salvage;
        double remaining = x.Cost;
        var schedule = new List<DepreciationYear>(yearCount);

        for (int year = 1; year <= yearCount; year++)
        {
            double start = Start(year);
            // The final year is cut short at Life. With firstYear 0.75 and Life 5, year 6 spans
            // 4.75 to 5, so part is 0.25.
            double end = Math.Min(End(year), x.Life);
            double part = end - start;

            double depreciation = x.Method switch
            {
                DepreciationMethod.StraightLine => depreciableCost * part / x.Life,
                DepreciationMethod.SumOfYearsDigits => depreciableCost * SydShare(x.Life, start, end),
                DepreciationMethod.DecliningBalance => remaining * x.DbRate / 100 / x.Life * part,
                _ => Math.Max(remaining * x.DbRate / 100 / x.Life * part,
                    (remaining - x.Salvage) * Math.Min(1, part / (x.Life - start)))
            };

            // Caps the year so the book value never drops below salvage, and so a negative formula
            // result never raises it. Declining balance can overshoot in a long year; when cost
            // equals salvage, every row is zero. The subtraction can round a hair below salvage,
            // so the book value is held at salvage.
            depreciation = Math.Clamp(depreciation, 0, remaining - x.Salvage);
            remaining = Math.Max(remaining - depreciation, x.Salvage);
            schedule.Add(new DepreciationYear(year, depreciation, remaining, remaining - x.Salvage));
        }

        return schedule;
    }

    /// <summary>Sum-of-years-digits depreciation for the part of the years <c>from</c>..<c>to</c> of an asset that lasts <c>life</c> years (full and part years are prorated in equal shares of the year).</summary>
    private static double SydShare(double life, double from, double to)
    {
        // The 1e-9 tolerance keeps a whole-number life from counting an extra year.
        int totalYears = (int)Math.Ceiling(life - 1e-9);
        double sum = 0;
        double share = 0;
        for (int year = 1; year <= totalYears; year++)
        {
            // Weights run Life, Life-1, …, so a fractional life gives the last year a weight below
            // 1. For life 2.5 the weights are 2.5, 1.5 and 0.5, and their sum is 4.5.
            double weight = life - (year - 1);
            double start = year - 1;
            double end = Math.Min(year, life);
            sum += weight;
            double overlap = Math.Max(0, Math.Min(end, to) - Math.Max(start, from));
            // Each year's weight is prorated by how much of [from, to] falls inside it. A partial
            // last year divides by its own shorter length.
            share += weight * overlap / (end - start);
        }

        return share / sum;
    }
}
