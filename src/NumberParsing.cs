using System.Globalization;

namespace AICalc.Core;

/// <summary>
/// Reads one number written in a culture's format, as "copy" gives it: the
/// culture's decimal and group separators, a leading sign and white space
/// around it. Used by the calculators' Paste.
/// </summary>
public static class NumberParsing
{
    private const NumberStyles Styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
        | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

    /// <summary>A number for the basic calculator; false for anything else.</summary>
    public static bool TryParse(string? text, CultureInfo culture, out decimal value)
    {
        value = 0m;
        return text != null
            && decimal.TryParse(text, Styles, culture, out value)
            && GroupedWell(text, culture.NumberFormat);
    }

    /// <summary>A number for the scientific calculator, which also takes an exponent; false for anything else, NaN and infinity included.</summary>
    public static bool TryParse(string? text, CultureInfo culture, out double value)
    {
        value = 0d;
        return text != null
            && double.TryParse(text, Styles | NumberStyles.AllowExponent, culture, out value)
            && double.IsFinite(value)
            && GroupedWell(text, culture.NumberFormat);
    }

    /// <summary>
    /// The parser lets group separators stand anywhere, so "1,2" would read as 12; here every
    /// group after the first must have the culture's size, as a copied number's do.
    /// </summary>
    private static bool GroupedWell(string text, NumberFormatInfo format)
    {
        var whole = text.Trim();
        var point = whole.IndexOf(format.NumberDecimalSeparator, StringComparison.Ordinal);
        if (point >= 0)
        {
            whole = whole[..point];
        }
        var exponent = whole.IndexOfAny(['e', 'E']);
        if (exponent >= 0)
        {
            whole = whole[..exponent];
        }

        var groups = whole.Split(format.NumberGroupSeparator);
        var sizes = format.NumberGroupSizes;
        // Groups are sized from the right: the first size is the group next to the point, and
        // the last size repeats.
        for (var i = 0; i < groups.Length - 1; i++)
        {
            if (groups[^(i + 1)].Length != sizes[Math.Min(i, sizes.Length - 1)])
            {
                return false;
            }
        }
        return true;
    }
}
