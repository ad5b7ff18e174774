namespace AICalc.Core.Financial;

/// <summary>The inputs to a bond calculation.</summary>
/// <param name="Settlement">When the buyer takes the bond.</param>
/// <param name="CouponRate">The annual coupon rate, as a decimal.</param>
/// <param name="Redemption">When the bond repays its value.</param>
/// <param name="RedemptionValue">The value repaid at that date, per 100.</param>
/// <param name="Basis">How the year is counted.</param>
/// <param name="CouponsPerYear">2 (six-monthly) or 1 (annual).</param>
public readonly record struct BondInputs(
    DateOnly Settlement,
    double CouponRate,
    DateOnly Redemption,
    double RedemptionValue = 100,
    DayCountBasis Basis = DayCountBasis.Actual,
    int CouponsPerYear = 2);
