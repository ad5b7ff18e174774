namespace AICalc.Core.Financial;

/// <summary>
/// Holds the computed statistics.
/// </summary>
public sealed record StatisticsResult(
    int N,
    double MeanX,
    double Sx,
    double SigmaX,
    double MeanY,
    double Sy,
    double SigmaY,
    double A,
    double B,
    double R,
    double SumX,
    double SumX2,
    double SumY,
    double SumY2,
    double SumXY);
