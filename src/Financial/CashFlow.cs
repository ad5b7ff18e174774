namespace AICalc.Core.Financial;

/// <summary>An amount received or paid, together with how many times it happens.</summary>
public readonly record struct CashFlow(double Amount, int Count = 1);
