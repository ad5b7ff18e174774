namespace AICalc.Core.Financial;

/// <summary>The inputs to a depreciation schedule.</summary>
/// <param name="Method">The method used.</param>
/// <param name="Life">The life of the asset in years.</param>
/// <param name="StartMonth">The month the asset is bought, 1 to 12.</param>
/// <param name="Cost">The original cost.</param>
/// <param name="Salvage">Its value at the end of its life.</param>
/// <param name="DbRate">The declining-balance rate as a percentage; the screen's ACC.</param>
public readonly record struct DepreciationInputs(
    DepreciationMethod Method,
    double Life,
    double StartMonth,
    double Cost,
    double Salvage,
    double DbRate = 200);

/// <summary>One year of a depreciation schedule.</summary>
public readonly record struct DepreciationYear(
    int Year, double Depreciation, double BookValue, double DepreciableValue);
