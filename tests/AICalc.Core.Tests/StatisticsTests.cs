/*
 * Covers the financial worksheet math: Statistics fitting and prediction over DataPoint lists, the
 * interest, breakeven, profit-margin and percent-change solvers, and FinancialStore's snapshot and
 * restore. Each solver takes all the inputs plus an enum naming the one to compute, and the tests
 * pass 0 for that target's own value when it isn't needed. Bad input makes the code throw
 * FinancialException with a user-facing message, which the error tests compare word for word.
 */
using System.Globalization;
using System.Text.Json;
using AICalc.Core.Financial;

namespace AICalc.Core.Tests;

public class StatisticsTests
{
    [Fact]
    public void OneVariableCountsFrequencies()
    {
        // In one-variable mode Y is a frequency: X=2 three times and X=4 once gives N 4, mean 2.5,
        // ΣX 10 and ΣX² 28. The squared deviations sum to 3, so Sx = √(3/3) = 1 and σx = √(3/4). A
        // is NaN because no line is fitted.
        var s = Statistics.Compute([new(2, 3), new(4, 1)], RegressionModel.OneVariable);
        Assert.Equal((4, 2.5, 10d, 28d), (s.N, s.MeanX, s.SumX, s.SumX2));
        Assert.Equal(1, s.Sx, 12);
        Assert.Equal(Math.Sqrt(0.75), s.SigmaX, 12);
        Assert.True(double.IsNaN(s.A));
    }

    /// <summary>
    /// Each data set lies exactly on its model, so r is 1 and PredictX inverts PredictY. The
    /// Logarithmic X values are 1, e and e², so ln x is 0, 1, 2 and y = 1 + 2 ln x.
    /// </summary>
    [Theory]
    [InlineData(RegressionModel.Linear, "1 2 3", "3 5 7", 1, 2, 4, 9)]                       // y = 1 + 2x
    [InlineData(RegressionModel.Logarithmic, "1 2.718281828459045 7.38905609893065", "1 3 5", 1, 2, 1, 1)]
    [InlineData(RegressionModel.Exponential, "0 1 2", "2 6 18", 2, 3, 3, 54)]                // y = 2·3^x
    [InlineData(RegressionModel.Power, "1 2 3", "2 16 54", 2, 3, 4, 128)]                    // y = 2x³
    public void FitsAndPredicts(RegressionModel model, string xs, string ys, double a, double b, double x, double y)
    {
        var data = Points(xs, ys);
        var s = Statistics.Compute(data, model);
        Assert.Equal((a, b, 1d), (Math.Round(s.A, 9), Math.Round(s.B, 9), Math.Round(s.R, 9)));
        Assert.Equal(y, Statistics.PredictY(s, model, x), 9);
        Assert.Equal(x, Statistics.PredictX(s, model, y), 9);
    }

    /// <summary>
    /// Frequencies must be whole numbers from 1 to 9999. An empty list is refused, and the log
    /// models need positive Y (EXP) or positive X (PWR).
    /// </summary>
    [Theory]
    [InlineData(RegressionModel.OneVariable, "1", "0.5", "In 1-V, each Y is how many times X occurs: a whole number from 1 to 9999.")]
    [InlineData(RegressionModel.OneVariable, "", "", "Enter some data in the DATA worksheet first.")]
    [InlineData(RegressionModel.Exponential, "1 2", "1 -1", "This model takes the log of Y, so every Y must be greater than zero. Try LIN.")]
    [InlineData(RegressionModel.Power, "0 2", "1 1", "This model takes the log of X, so every X must be greater than zero. Try LIN.")]
    public void ComputeErrors(RegressionModel model, string xs, string ys, string message)
    {
        var data = xs.Length == 0 ? [] : Points(xs, ys);
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Statistics.Compute(data, model)).Message);
    }

    [Fact]
    public void ComputeRefusesMoreThanFiftyPoints() =>
        Assert.Throws<FinancialException>(() => Statistics.Compute(Enumerable.Repeat(new DataPoint(1), 51).ToList(), RegressionModel.Linear));

    /// <summary>
    /// Pairs space-separated X and Y values, read with the invariant culture.
    /// </summary>
    private static List<DataPoint> Points(string xs, string ys) =>
        xs.Split(' ').Zip(ys.Split(' '), (x, y) => new DataPoint(Parse(x), Parse(y))).ToList();

    private static double Parse(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    [Theory]
    [InlineData(RegressionModel.OneVariable, "1 2", "3 5", "Pick a two-variable model (LIN, Ln, EXP or PWR) to predict.")]
    [InlineData(RegressionModel.Linear, "2 2", "3 5", "Need at least two points with different X values to fit a line.")]
    [InlineData(RegressionModel.Linear, "1 2", "3 3", "The fitted line is flat, so no X′ gives that Y′.")]
    [InlineData(RegressionModel.Exponential, "1 2", "3 3", "The fitted line is flat, so no X′ gives that Y′.")]
    public void PredictXErrors(RegressionModel model, string xs, string ys, string message)
    {
        var data = Points(xs, ys);
        // The one-variable case is computed with Linear, so the error comes only from PredictX's
        // check on the model.
        var s = Statistics.Compute(data, model == RegressionModel.OneVariable ? RegressionModel.Linear : model);
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Statistics.PredictX(s, model, 4)).Message);
    }
}

public class SolverTests
{
    [Fact]
    public void ConvertsInterest()
    {
        // 12% nominal compounded 12 times is 1.01^12 − 1 ≈ 12.6825% effective, and Nominal turns
        // it back into 12%. Zero periods and a rate of -100% are refused.
        Assert.Equal(12.682503013196978, InterestConversion.Effective(12, 12), 9);
        Assert.Equal(12, InterestConversion.Nominal(12.682503013196978, 12), 9);
        Assert.Throws<FinancialException>(() => InterestConversion.Effective(12, 0));
        Assert.Throws<FinancialException>(() => InterestConversion.Nominal(-100, 12));
    }

    /// <summary>
    /// With FC 1000, VC 5 and P 15, breakeven Q = 1000 / (15 − 5) = 100. At Q 150 the profit is 150
    /// × 10 − 1000 = 500, and zero profit needs FC = 1500.
    /// </summary>
    [Theory]
    [InlineData(BreakevenVariable.Q, 0, 100)]
    [InlineData(BreakevenVariable.PFT, 150, 500)]
    [InlineData(BreakevenVariable.FC, 150, 1500)]
    [InlineData(BreakevenVariable.VC, 150, 15d - 1000d / 150)]
    [InlineData(BreakevenVariable.P, 150, 5d + 1000d / 150)]
    public void SolvesBreakeven(BreakevenVariable target, double q, double expected) =>
        Assert.Equal(expected, Breakeven.Solve(target, fc: 1000, vc: 5, p: 15, pft: 0, q: q), 9);

    /// <summary>
    /// VC and P need a quantity to divide by, and Q needs P − VC to be non-zero.
    /// </summary>
    [Theory]
    [InlineData(BreakevenVariable.VC, 15, 0, "Enter a quantity (Q) first.")]
    [InlineData(BreakevenVariable.P, 15, 0, "Enter a quantity (Q) first.")]
    [InlineData(BreakevenVariable.Q, 5, 100, "Price (P) must differ from the variable cost (VC).")]
    public void BreakevenErrors(BreakevenVariable target, double p, double q, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => Breakeven.Solve(target, 1000, 5, p, 0, q)).Message);

    /// <summary>
    /// Margin is taken on the selling price: (100 − 60) / 100 = 40%.
    /// </summary>
    [Theory]
    [InlineData(ProfitMarginVariable.MAR, 60, 100, 0, 40)]
    [InlineData(ProfitMarginVariable.SEL, 60, 0, 40, 100)]
    [InlineData(ProfitMarginVariable.CST, 0, 100, 40, 60)]
    public void SolvesProfitMargin(ProfitMarginVariable target, double cost, double selling, double margin, double expected) =>
        Assert.Equal(expected, ProfitMargin.Solve(target, cost, selling, margin), 9);

    [Theory]
    [InlineData(ProfitMarginVariable.MAR, 0, 40, "Enter a selling price (SEL) first.")]
    [InlineData(ProfitMarginVariable.SEL, 100, 100, "The margin must be below 100%.")]
    public void ProfitMarginErrors(ProfitMarginVariable target, double selling, double margin, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => ProfitMargin.Solve(target, 60, selling, margin)).Message);

    /// <summary>
    /// 100 rising 10% per period for 2 periods gives 100 × 1.1² = 121; the other cases solve the
    /// same relation for OLD, %CH and #PD.
    /// </summary>
    [Theory]
    [InlineData(PercentChangeVariable.NEW, 100, 0, 10, 2, 121)]
    [InlineData(PercentChangeVariable.OLD, 0, 121, 10, 2, 100)]
    [InlineData(PercentChangeVariable.CH, 100, 121, 0, 2, 10)]
    [InlineData(PercentChangeVariable.PD, 100, 121, 10, 0, 2)]
    public void SolvesPercentChange(PercentChangeVariable target, double old, double @new, double ch, double pd, double expected) =>
        Assert.Equal(expected, PercentChange.Solve(target, old, @new, ch, pd), 9);

    /// <summary>
    /// Each case shows one way the relation can't be solved: OLD from a -100% change, CH with no
    /// OLD or with a zero #PD, CH or PD when OLD and NEW differ in sign, and PD when %CH is zero.
    /// </summary>
    [Theory]
    [InlineData(PercentChangeVariable.OLD, 100, 121, -100, 2, "Can't work out OLD from a -100% change.")]
    [InlineData(PercentChangeVariable.CH, 0, 121, 0, 2, "Enter a starting value (OLD) first.")]
    [InlineData(PercentChangeVariable.CH, 100, 121, 0, 0, "#PD must not be zero.")]
    [InlineData(PercentChangeVariable.CH, 100, -121, 0, 2, "OLD and NEW must have the same sign.")]
    [InlineData(PercentChangeVariable.PD, 100, -121, 10, 0, "OLD and NEW must be non-zero with the same sign.")]
    [InlineData(PercentChangeVariable.PD, 100, 121, 0, 0, "%CH must be above -100% and not zero.")]
    public void PercentChangeErrors(PercentChangeVariable target, double old, double @new, double ch, double pd, string message) =>
        Assert.Equal(message, Assert.Throws<FinancialException>(() => PercentChange.Solve(target, old, @new, ch, pd)).Message);
}

public class FinancialStoreTests
{
    [Fact]
    public void SnapshotSurvivesJsonAndRestores()
    {
        var store = new FinancialStore();
        // Values are keyed by worksheet and field, as in TVM.PV.
        store.Set("TVM.PV", 200_000);
        store.SetDate("DATE.DT1", new DateOnly(2030, 1, 31));
        store.CashFlows.Add(new CashFlow(-500, 3));
        store.StatData.Add(new DataPoint(2, 5));

        // The snapshot survives a JSON round trip, and restoring it into a store that already
        // holds TVM.FV removes that value.
        var json = JsonSerializer.Serialize(store.Snapshot());
        var restored = new FinancialStore();
        restored.Set("TVM.FV", 1);
        restored.Restore(JsonSerializer.Deserialize<FinancialStoreSnapshot>(json)!);

        Assert.Equal(200_000, restored.Get("TVM.PV"));
        Assert.Null(restored.TryGet("TVM.FV"));                 // Restore replaces everything
        Assert.Equal(new DateOnly(2030, 1, 31), restored.GetDate("DATE.DT1"));
        Assert.Equal([new CashFlow(-500, 3)], restored.CashFlows);
        Assert.Equal([new DataPoint(2, 5)], restored.StatData);
    }

    [Fact]
    public void RestoreKeepsToTheWorksheetsLimits()
    {
        // The flows with counts of 0 and 10,000 are dropped, and only the first 24 of the 30
        // remaining flows are kept. A date must be a real ISO yyyy-MM-dd date, so February 30 and
        // the US-style date are dropped, and the statistics data stops at 50 points.
        var flows = new List<CashFlow> { new(1, 0), new(1, 10_000) };
        flows.AddRange(Enumerable.Range(1, 30).Select(i => new CashFlow(i, i)));
        var dates = new Dictionary<string, string> { ["good"] = "2030-02-28", ["bad"] = "2030-02-30", ["us"] = "02/28/2030" };
        var store = new FinancialStore();
        store.Restore(new FinancialStoreSnapshot(new(), dates, flows, Enumerable.Repeat(new DataPoint(1), 60).ToList()));

        Assert.Equal(Enumerable.Range(1, 24).Select(i => new CashFlow(i, i)), store.CashFlows);
        Assert.Equal(50, store.StatData.Count);
        Assert.Equal(new DateOnly(2030, 2, 28), store.GetDate("good"));
        Assert.Null(store.GetDate("bad"));
        Assert.Null(store.GetDate("us"));
    }
}
