using System.Globalization;

namespace AICalc.Core;

/// <summary>
/// "The sum of a set of numbers" on the clipboard: two or more numbers in a
/// culture's format, separated by "+", with an optional trailing "=".
/// </summary>
public static class PastedSum
{
    /// <summary>
    /// Reads the sum. <paramref name="total"/> is the same sum in invariant arithmetic, for
    /// <see cref="Ai.ExpressionEvaluator"/>; <paramref name="shown"/> is the numbers as the
    /// calculator displays them, joined by " + ". False for anything else.
    /// </summary>
    public static bool TryRead(string? text, CultureInfo culture, out string total, out string shown)
    {
        total = shown = "";
        var body = text?.Trim() ?? "";
        if (body.EndsWith('='))
        {
            body = body[..^1];
        }

        var parts = body.Split('+');
        if (parts.Length < 2)
        {
            return false;
        }

        var numbers = new List<decimal>(parts.Length);
        foreach (var part in parts)
        {
            if (!NumberParsing.TryParse(part, culture, out decimal number))
            {
                return false;
            }
            numbers.Add(number);
        }

        total = string.Join(" + ", numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        shown = string.Join(" + ", numbers.Select(n => SimpleCalculator.GroupDigits(SimpleCalculator.FormatNumber(n))));
        return true;
    }
}
