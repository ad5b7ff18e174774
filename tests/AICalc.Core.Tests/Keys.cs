/*
 * Turns a string of key characters into calls on a calculator, so a test can write a whole key
 * sequence as one literal. Each character is handled in order. Any character that has no case is
 * looked up in that calculator's operator table, and a character missing from the table throws
 * KeyNotFoundException from the dictionary. Both methods return the same calculator, so Press can
 * follow a constructor or initializer.
 */
namespace AICalc.Core.Tests;

/// <summary>Presses a row of keys, as the app's keypad does: digits, ".", "+-*/^", "=", "%",
/// "~" for ±, "(", ")", "E" for EE, "P" for nPr and "C" for nCr.</summary>
internal static class Keys
{
    public static SimpleCalculator Press(this SimpleCalculator calc, string keys)
    {
        foreach (var key in keys)
        {
            switch (key)
            {
                // Subtracting '0' gives the digit's value; for example, '7' becomes 7.
                case >= '0' and <= '9': calc.InputDigit(key - '0'); break;
                case '.': calc.InputDecimalPoint(); break;
                case '=': calc.Equals(); break;
                case '%': calc.Percent(); break;
                case '~': calc.ToggleSign(); break;
                // The simple calculator has no bracket, exponent or power key, so '(', 'E' or '^'
                // fails the lookup here.
                default: calc.SetOperator(Simple[key]); break;
            }
        }
        return calc;
    }

    public static ScientificCalculator Press(this ScientificCalculator calc, string keys)
    {
        foreach (var key in keys)
        {
            switch (key)
            {
                case >= '0' and <= '9': calc.InputDigit(key - '0'); break;
                case '.': calc.InputDecimalPoint(); break;
                case '=': calc.Equals(); break;
                case '%': calc.Percent(); break;
                case '(': calc.OpenParen(); break;
                case ')': calc.CloseParen(); break;
                case 'E': calc.InputExponent(); break;
                case '~': calc.ToggleSign(); break;
                default: calc.SetOperator(Scientific[key]); break;
            }
        }
        return calc;
    }

    /// <summary>
    /// Only the four basic operators exist on the simple keypad.
    /// </summary>
    private static readonly Dictionary<char, BinaryOperator> Simple = new()
    {
        ['+'] = BinaryOperator.Add, ['-'] = BinaryOperator.Subtract,
        ['*'] = BinaryOperator.Multiply, ['/'] = BinaryOperator.Divide,
    };

    /// <summary>
    /// 'P' and 'C' are binary operators placed between two entries, as in 54C22.
    /// </summary>
    private static readonly Dictionary<char, ScientificOperator> Scientific = new()
    {
        ['+'] = ScientificOperator.Add, ['-'] = ScientificOperator.Subtract,
        ['*'] = ScientificOperator.Multiply, ['/'] = ScientificOperator.Divide,
        ['^'] = ScientificOperator.Power, ['P'] = ScientificOperator.Permutations,
        ['C'] = ScientificOperator.Combinations,
    };
}
