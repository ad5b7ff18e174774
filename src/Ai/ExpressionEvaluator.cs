using System.Globalization;

namespace AICalc.Core.Ai;

/// <summary>Thrown when an expression can't be worked out; the message says why.</summary>
public sealed class ExpressionException(string message) : Exception(message);

/// <summary>
/// Works out the arithmetic an Ask "expression" reply carries, and a pasted sum's total: numbers,
/// unary minus and plus, brackets, <c>^</c> (right-associative, above <c>* /</c>), then
/// <c>+ -</c>, equal precedence left to right. Decimal arithmetic, so 0.1 + 0.2 is 0.3.
/// </summary>
public static class ExpressionEvaluator
{
    public static decimal Evaluate(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            throw new ExpressionException("The expression is empty.");

        try
        {
            var parser = new Parser(expression);
            var value = parser.Sum();
            if (parser.Peek() is { } extra)
                throw new ExpressionException($"Unexpected '{extra}'.");
            return value;
        }
        catch (OverflowException)
        {
            throw new ExpressionException("The result is too large.");
        }
    }

    /// <summary>Recursive descent over the text, one method per precedence level.</summary>
    private sealed class Parser(string text)
    {
        private int _position;

        /// <summary>The next character that isn't a space, or null at the end.</summary>
        public char? Peek()
        {
            while (_position < text.Length && text[_position] == ' ')
                _position++;
            return _position < text.Length ? text[_position] : null;
        }

        public decimal Sum()
        {
            var value = Product();
            while (Peek() is '+' or '-')
                value = text[_position++] == '+' ? value + Product() : value - Product();
            return value;
        }

        private decimal Product()
        {
            var value = Unary();
            while (Peek() is '*' or '/')
            {
                var multiply = text[_position++] == '*';
                var right = Unary();
                if (!multiply && right == 0)
                    throw new ExpressionException("Division by zero.");
                value = multiply ? value * right : value / right;
            }
            return value;
        }

        // Sign binds looser than ^, so -2 ^ 2 is -(2 ^ 2).
        private decimal Unary()
        {
            switch (Peek())
            {
                case '-':
                    _position++;
                    return -Unary();
                case '+':
                    _position++;
                    return Unary();
                default:
                    return Power();
            }
        }

        private decimal Power()
        {
            var value = Primary();
            if (Peek() != '^')
                return value;
            _position++;
            return Raise(value, Unary());
        }

        private decimal Primary()
        {
            var next = Peek();
            if (next == '(')
            {
                _position++;
                var value = Sum();
                if (Peek() != ')')
                    throw new ExpressionException("A bracket is not closed.");
                _position++;
                return value;
            }

            var start = _position;
            while (_position < text.Length && (char.IsAsciiDigit(text[_position]) || text[_position] == '.'))
                _position++;
            var number = text[start.._position];
            if (number.Length == 0)
                throw new ExpressionException(next is { } ch ? $"Unexpected '{ch}'." : "The expression ends too soon.");
            if (!number.Any(char.IsAsciiDigit) || number.Count(ch => ch == '.') > 1)
                throw new ExpressionException($"'{number}' is not a number.");
            return decimal.Parse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }

        /// <summary>A whole exponent is multiplied out in decimal; any other goes through Math.Pow.</summary>
        private static decimal Raise(decimal value, decimal exponent)
        {
            if (exponent != decimal.Truncate(exponent))
            {
                var power = Math.Pow((double)value, (double)exponent);
                if (double.IsNaN(power))
                    throw new ExpressionException("That power has no real result.");
                return (decimal)power;
            }

            // Squaring and multiplying keeps the steps to the exponent's bit count.
            var result = 1m;
            var factor = value;
            for (var n = decimal.Abs(exponent); n > 0; n = decimal.Truncate(n / 2))
            {
                if (n % 2 == 1)
                    result *= factor;
                if (n > 1)
                    factor *= factor;
            }
            if (exponent >= 0)
                return result;
            // A zero here is 0 itself, or a power too small for decimal whose reciprocal is too large.
            if (result == 0)
                throw new ExpressionException(value == 0 ? "Division by zero." : "The result is too large.");
            return 1 / result;
        }
    }
}
