using System.Globalization;

namespace AICalc.Core;

public enum BinaryOperator { None, Add, Subtract, Multiply, Divide }
public enum UnaryOperator { Square, SquareRoot, Reciprocal }

/// <summary>
/// Logic for the basic mode: standard two-key arithmetic with
/// <c>+ − × ÷</c>, the usual one-key operations (<c>%</c>, <c>x²</c>,
/// <c>√x</c>, <c>1/x</c>), and clipboard copy/paste.
/// </summary>
/// <remarks>
/// The evaluation rules follow the stock Windows Calculator in Standard mode:
/// pressing an operator repeatedly keeps a running total, pressing <c>=</c>
/// repeats the last operation, and typing a number after a result starts a
/// fresh entry. The display builds its own digit by digit, so <c>0.1 + 0.2</c>
/// shows <c>0.3</c>.
/// </remarks>
public sealed class SimpleCalculator
{
    // -- model ----------------------------------------------------------

    /// <summary>The digits being typed, e.g. "12.50", or "-0.25".</summary>
    private string _entry = "0";

    /// <summary>True after an operator or "="; the next digit starts a fresh entry.</summary>
    private bool _startNew = true;

    /// <summary>The value of the entry or of the last result.</summary>
    private decimal _current;

    /// <summary>The left-hand value of the pending operation.</summary>
    private decimal _accumulator;

    /// <summary>The operator waiting in <see cref="_accumulator"/>, if any.</summary>
    private BinaryOperator _pending;

    /// <summary>The last completed operation, repeated when <c>=</c> is pressed again.</summary>
    private BinaryOperator _lastOperator;

    /// <summary>The right-hand side of <see cref="_lastOperator"/>.</summary>
    private decimal _lastOperand;

    /// <summary>Just after "=", the next digit starts over instead of editing the result.</summary>
    private bool _justEvaluated;

    /// <summary>Just after an operator, until a number or a result (√x, %, paste) takes its place.</summary>
    private bool _operatorJustPressed;

    // -- state ----------------------------------------------------------

    /// <summary>The number on the main display — the entry being typed, or a result.</summary>
    public string Display => Error ?? _entry;

    /// <summary>As <see cref="Display"/>, with digits grouped in threes.</summary>
    public string FormattedDisplay => Error ?? GroupDigits(_entry);

    /// <summary>Description of what was pressed ("3 × "), shown above the number.</summary>
    public string Expression { get; private set; } = "";

    /// <summary>Set when the last operation failed (divide by zero, overflow…). Null otherwise.</summary>
    public string? Error { get; private set; }

    /// <summary>True when <see cref="Error"/> is set.</summary>
    public bool HasError => Error != null;

    /// <summary>The current value as a number, for copying.</summary>
    public decimal Value => _current;

    // -- entry ----------------------------------------------------------

    public const int MaxInputDigits = 16;

    /// <summary>Type a digit (0–9); invariant across cultures.</summary>
    public void InputDigit(int digit)
    {
        if (digit < 0 || digit > 9) { throw new ArgumentOutOfRangeException(nameof(digit)); }

        BeginTyping();
        if (_startNew)
        {
            _entry = digit.ToString(Inv);
            _startNew = false;
        }
        else if (_entry == "0")
        {
            // A lone "0" is replaced, not appended to, so typing 0 then 7 gives "7" rather than
            // "07".
            _entry = digit.ToString(Inv);                       // no "0" -> "007" soup
        }
        else if (_entry == "-0")
        {
            // Keeps the sign when "-0" was produced by toggling sign on an empty entry, so typing
            // 5 gives "-5".
            _entry = "-" + digit.ToString(Inv);
        }
        else if (CountDigits(_entry) < MaxInputDigits)
        {
            _entry += digit.ToString(Inv);
        }

        // _current tracks the entry on every keystroke, so an operator pressed now sees the typed
        // value.
        _current = Parse(_entry);
    }

    /// <summary>Type the decimal point (always "." in the entry).</summary>
    public void InputDecimalPoint()
    {
        BeginTyping();
        if (_startNew)
        {
            // A point typed as the first key of a fresh entry becomes "0." instead of a bare ".".
            _entry = "0.";
            _current = 0m;
            _startNew = false;
            return;
        }
        // A second point is ignored, and so is a point once the entry already holds sixteen
        // digits.
        if (!_entry.Contains('.') && CountDigits(_entry) < MaxInputDigits)
        {
            _entry += ".";
        }
    }

    /// <summary>Erase the last digit; back on "0" when the entry empties.</summary>
    public void Backspace()
    {
        if (HasError) { Clear(); return; }
        if (_justEvaluated)
        {
            // Backspace after "=" only clears the expression line.
            Expression = "";
            _justEvaluated = false;
            return;
        }
        // A result on the display is not editable digit by digit, so backspace does nothing until
        // typing starts.
        if (_startNew)
        {
            return;
        }

        _entry = _entry[..^1];
        // Removing the last digit of "-5" leaves "-", and of "-0.5" can leave "-0"; both collapse
        // to "0" so the display never shows a bare sign.
        if (_entry is "" or "-" or "-0")
        {
            _entry = "0";
        }
        _current = Parse(_entry);
    }

    /// <summary>Flips the sign on the entry.</summary>
    public void ToggleSign()
    {
        if (HasError) { return; }

        // The entry and _current are flipped together; "0" stays unsigned, while _current negates
        // to the same zero.
        if (_entry.StartsWith('-'))
        {
            _entry = _entry[1..];
        }
        else if (_entry != "0")
        {
            _entry = "-" + _entry;
        }
        _current = -_current;
        // The negated total after an operator is now the right side, so the next operator folds it.
        _operatorJustPressed = false;
    }

    // -- operators ------------------------------------------------------

    /// <summary>
    /// Press a binary operator. A number plus another operator in a row folds
    /// the first into the running total ("2 + 3 ×" shows 5 × as its start).
    /// </summary>
    public void SetOperator(BinaryOperator op)
    {
        if (HasError || op == BinaryOperator.None) { return; }

        // An operator after a freshly typed or computed number folds the pending step first:
        // "2 + 3 ×" computes 5 and makes it the new left side.
        if (_pending != BinaryOperator.None && (!_startNew || !_operatorJustPressed))
        {
            // On a failed fold TryApply has already set the error, so the new operator is not
            // recorded.
            if (!TryApply(_accumulator, _pending, _current, out var partial))
            {
                return;
            }
            _accumulator = partial;
        }
        else if (_pending == BinaryOperator.None || _justEvaluated)
        {
            _accumulator = _current;
        }

        _pending = op;
        Expression = $"{Show(_accumulator)} {Symbol(op)}";
        ShowResult(_accumulator);
        _operatorJustPressed = true;
        _justEvaluated = false;
    }

    /// <summary>
    /// <c>=</c>: completes the pending operation, or, pressed again ("3 = =
    /// = …"), keeps repeating the last one with its right-hand side.
    /// </summary>
    public void Equals()
    {
        if (HasError) { return; }

        decimal left;
        BinaryOperator op;
        decimal right;

        // A pending operator takes priority; otherwise "=" reuses the last operator and right side
        // with the shown value on the left, so "2 + 3 = =" gives 5 then 8.
        if (_pending != BinaryOperator.None)
        {
            left = _accumulator;
            op = _pending;
            right = _current;
        }
        else if (_lastOperator != BinaryOperator.None)
        {
            left = _current;
            op = _lastOperator;
            right = _lastOperand;
        }
        else
        {
            // "=" with nothing to apply just echoes the value, e.g. "7 =".
            Expression = $"{Show(_current)} =";
            ShowResult(_current);
            _justEvaluated = true;
            return;
        }

        Expression = $"{Show(left)} {Symbol(op)} {Show(right)} =";
        // The operation is recorded before it is tried; if it fails, SetError clears _lastOperator
        // again, so a failed "=" cannot be repeated.
        _pending = BinaryOperator.None;
        _lastOperator = op;
        _lastOperand = right;

        if (!TryApply(left, op, right, out var result))
        {
            return;
        }
        ShowResult(result);
        _justEvaluated = true;
    }

    /// <summary>
    /// The percent key. With a pending operator, the current number becomes a
    /// share of the accumulator ("200 + 20 %" is 200 + 40); otherwise it is
    /// simply divided by 100.
    /// </summary>
    public void Percent()
    {
        if (HasError) { return; }

        // Only + and − take a share of the accumulator ("200 + 20 %" gives 40); with × or ÷
        // pending, 20 % is simply 0.2, so "50 × 20 %" multiplies by 0.2.
        decimal result;
        try
        {
            result = _pending is BinaryOperator.Add or BinaryOperator.Subtract
                ? _accumulator * _current / 100m
                : _current / 100m;
        }
        catch (OverflowException)
        {
            SetError("Overflow");
            return;
        }
        ShowResult(result);
        _justEvaluated = false;
    }

    /// <summary>The one-value keys — <c>x²</c>, <c>√x</c>, <c>1/x</c>.</summary>
    public void ApplyUnary(UnaryOperator op)
    {
        if (HasError) { return; }

        var value = _current;
        try
        {
            switch (op)
            {
                case UnaryOperator.Square:
                    ShowResult(value * value);
                    break;
                case UnaryOperator.SquareRoot:
                    // Negative roots are refused before Sqrt, which assumes a non-negative
                    // argument.
                    if (value < 0) { SetError("Invalid input"); return; }
                    ShowResult(Sqrt(value));
                    break;
                case UnaryOperator.Reciprocal:
                    if (value == 0m) { SetError("Cannot divide by zero"); return; }
                    ShowResult(1m / value);
                    break;
            }
        }
        catch (OverflowException)
        {
            SetError("Overflow");
            return;
        }
        _justEvaluated = false;
    }

    // -- clearing -------------------------------------------------------

    /// <summary>C: throws the entry away, keeping the pending operation.</summary>
    public void ClearEntry()
    {
        // Right after "=" or over an error there is no entry of its own to drop, so C acts as a
        // full clear.
        if (HasError || _justEvaluated)
        {
            Clear();
            return;
        }
        _entry = "0";
        _current = 0m;
        // Leaving _startNew false lets the next digit edit this "0" while the pending operator
        // stays in place.
        _startNew = false;
    }

    /// <summary>AC: wipes display and history.</summary>
    public void Clear()
    {
        _entry = "0";
        _current = 0m;
        _startNew = true;
        _justEvaluated = false;
        _accumulator = 0m;
        _pending = _lastOperator = BinaryOperator.None;
        _lastOperand = 0m;
        Expression = "";
        Error = null;
    }

    // -- clipboard ------------------------------------------------------

    /// <summary>
    /// Pastes a number in the current culture's format (what "copy" produces),
    /// replacing the entry. Returns false (display unchanged) for anything else.
    /// </summary>
    public bool Paste(string? text) => Paste(text, CultureInfo.CurrentCulture);

    /// <summary>
    /// Pastes "the sum of a set of numbers" (<see cref="PastedSum"/>):
    /// the set of values becomes the calculation, so the display shows them
    /// as a sum and the result is their total — e.g. "600,000 + 52,000"
    /// lands as 600,000 + 52,000 = 652,000. Returns false
    /// (display unchanged) for anything else.
    /// </summary>
    public bool PasteSum(string? text, CultureInfo culture)
    {
        if (!PastedSum.TryRead(text, culture, out var total, out var shown))
        {
            return false;
        }

        decimal value;
        try
        {
            // The total text is evaluated as an expression rather than parsed, so it has to be
            // valid arithmetic; an evaluation failure leaves the calculator untouched.
            value = Ai.ExpressionEvaluator.Evaluate(total);
        }
        catch (Ai.ExpressionException)
        {
            return false;
        }

        // Clear comes before the expression line is set, because Clear empties Expression.
        Clear();
        Expression = shown + " =";
        ShowResult(value);
        _justEvaluated = true;
        return true;
    }

    /// <inheritdoc cref="Paste(string?)"/>
    public bool Paste(string? text, CultureInfo culture)
    {
        if (!NumberParsing.TryParse(text, culture, out decimal value))
        {
            return false;
        }

        // Clears an error or a finished result first, so a paste after "=" starts a new
        // calculation instead of feeding the repeat.
        BeginTyping();
        ShowResult(value);
        return true;
    }

    // -- internals ------------------------------------------------------

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Called before new input; right after "=" or over an error, it starts over.</summary>
    private void BeginTyping()
    {
        if (HasError)
        {
            Clear();
        }
        if (_justEvaluated)
        {
            Expression = "";
            _justEvaluated = false;
            _startNew = true;
            // A new number after "=" drops the repeat, so a later "=" does not reapply the old
            // operator to it.
            _lastOperator = BinaryOperator.None;
        }
    }

    /// <summary>Puts <paramref name="value"/> on the entry line, as the result of a step.</summary>
    private void ShowResult(decimal value)
    {
        _current = value;
        _entry = FormatNumber(value);
        // The next digit replaces this result rather than appending to its formatted text.
        _startNew = true;
        _operatorJustPressed = false;
    }

    private bool TryApply(decimal left, BinaryOperator op, decimal right, out decimal result)
    {
        result = 0m;
        try
        {
            switch (op)
            {
                case BinaryOperator.Add:
                    result = left + right;
                    return true;
                case BinaryOperator.Subtract:
                    result = left - right;
                    return true;
                case BinaryOperator.Multiply:
                    result = left * right;
                    return true;
                case BinaryOperator.Divide:
                    // 0 ÷ 0 and n ÷ 0 get different messages: the first has no defined value, the
                    // second has none finite.
                    if (right == 0m)
                    {
                        SetError(left == 0m ? "Result is undefined" : "Cannot divide by zero");
                        return false;
                    }
                    result = left / right;
                    return true;
                default:
                    // With no operator the right side simply becomes the result, as when "="
                    // follows a lone number.
                    result = right;
                    return true;
            }
        }
        catch (OverflowException)
        {
            SetError("Overflow");
            return false;
        }
    }

    private void SetError(string message)
    {
        Error = message;
        // Clearing the operators here means no pending or repeated step survives an error.
        _pending = _lastOperator = BinaryOperator.None;
        _startNew = true;
    }

    /// <summary>How an operator is shown on the display line.</summary>
    public static string Symbol(BinaryOperator op) => op switch
    {
        BinaryOperator.Add => "+",
        BinaryOperator.Subtract => "−",
        BinaryOperator.Multiply => "×",
        BinaryOperator.Divide => "÷",
        _ => "",
    };

    /// <summary>
    /// A number for the display: at most <see cref="MaxInputDigits"/> significant
    /// digits, no trailing zeros, scientific notation beyond ±1E16 or below 1E-15.
    /// </summary>
    public static string FormatNumber(decimal value)
    {
        if (value == 0m)
        {
            return "0";
        }

        var magnitude = Math.Abs(value);
        // Counts the digits before the point; for 12345.6, the whole part 12345 has 5. Values below
        // 1 count 0.
        var integerDigits = magnitude >= 1m ? decimal.Truncate(magnitude).ToString(Inv).Length : 0;
        // Below 1E-15, rounding to sixteen places would show 0, so such values switch to
        // scientific notation instead.
        if (integerDigits > MaxInputDigits || magnitude < 0.000000000000001m)
        {
            return ((double)value).ToString("0.###############E+0", Inv);
        }

        // Decimal places take the digits the whole part leaves: 12345.6 keeps 11 places. The cap
        // of 28 is decimal's largest scale.
        var decimals = Math.Max(0, MaxInputDigits - integerDigits);
        var rounded = Math.Round(value, Math.Min(decimals, 28), MidpointRounding.AwayFromZero);
        return rounded.ToString("0.############################", Inv);
    }

    /// <summary>Thousands separators over a plain "123456.78" string, without localisation (digits stay the same).</summary>
    public static string GroupDigits(string number)
    {
        // Scientific notation is returned as is; grouping its mantissa would misplace the commas.
        if (number.Contains('E') || number.Contains('e'))
        {
            return number;
        }

        var negative = number.StartsWith('-');
        var body = negative ? number[1..] : number;
        var point = body.IndexOf('.');
        var whole = point >= 0 ? body[..point] : body;
        var frac = point >= 0 ? body[point..] : "";

        // Commas go in from the right so each insert leaves the earlier positions valid: "1234567"
        // becomes "1,234,567".
        for (var i = whole.Length - 3; i > 0; i -= 3)
        {
            whole = whole.Insert(i, ",");
        }
        return (negative ? "-" : "") + whole + frac;
    }

    /// <summary>As <see cref="FormatNumber"/>, with grouping, shown in the expression line.</summary>
    private static string Show(decimal value) => GroupDigits(FormatNumber(value));

    private static int CountDigits(string s) => s.Count(char.IsAsciiDigit);

    /// <summary>
    /// A trailing point ("12.") is trimmed so the entry still parses while typing.
    /// </summary>
    private static decimal Parse(string s) =>
        decimal.Parse(s.TrimEnd('.'), NumberStyles.Number, Inv);

    /// <summary>Square root of a non-negative number, refined by Newton's method.</summary>
    private static decimal Sqrt(decimal x)
    {
        if (x == 0m) { return 0m; }
        // A double estimate starts Newton's method near the root, so a few steps reach decimal
        // precision. The loop stops when a step no longer changes the guess.
        var guess = (decimal)Math.Sqrt((double)x);
        for (var i = 0; i < 10; i++)
        {
            var next = (guess + x / guess) / 2m;
            if (next == guess) { break; }
            guess = next;
        }
        return guess;
    }
}
