namespace AICalc.Core.Financial;

/// <summary>A bond's price, and the accrued interest part of it.</summary>
public readonly record struct BondPrice(double Price, double AccruedInterest);
