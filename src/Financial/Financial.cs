/*
 * Keeps the calculator's financial state: numbers and dates under ordinal string keys, plus
 * cash-flow and statistics lists. Snapshot copies this state into a serializable form with dates
 * as text. Restore rebuilds the state from a snapshot, dropping bad dates, cash flows with counts
 * outside 1 to 9,999, and entries beyond 24 flows or 50 points.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICalc.Core.Financial;

// Which shifted/indicator lamps on the keypad are lit.
public readonly record struct KeypadIndicators(
    bool Second, bool Inv, bool Hyp, bool Begin, bool Radians,
    bool Enter, bool Set, bool Compute, bool Computed, bool UpDown,
    bool InsDel, bool Constant = false);


// Named financial registers and dates, plus the cash-flow list and statistics data.
public sealed class FinancialStore
{
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateOnly> _dates = new(StringComparer.Ordinal);

    public List<CashFlow> CashFlows { get; } = new();
    public List<DataPoint> StatData { get; } = new();

    public double Get(string key, double fallback = 0) =>
        _values.TryGetValue(key, out var value) ? value : fallback;

    public double? TryGet(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Passing null deletes the key, so Get then returns its fallback rather than a stored zero.
    /// </summary>
    public void Set(string key, double? value)
    {
        if (value.HasValue) _values[key] = value.Value;
        else _values.Remove(key);
    }

    public DateOnly? GetDate(string key) => _dates.TryGetValue(key, out var date) ? date : null;

    public void SetDate(string key, DateOnly? date)
    {
        if (date.HasValue) _dates[key] = date.Value;
        else _dates.Remove(key);
    }

    public FinancialStoreSnapshot Snapshot()
    {
        // Dates are written as invariant yyyy-MM-dd text, the exact format Restore parses back.
        var dates = _dates.ToDictionary(kv => kv.Key,
            kv => kv.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The snapshot gets new containers, so later edits to the store leave the snapshot's
        // collections unchanged.
        return new FinancialStoreSnapshot(new Dictionary<string, double>(_values), dates,
            CashFlows.ToList(), StatData.ToList());
    }

    public void Restore(FinancialStoreSnapshot snapshot)
    {
        _values.Clear();
        foreach (var (key, value) in snapshot.Values ?? new Dictionary<string, double>())
            _values[key] = value;

        _dates.Clear();
        foreach (var (key, text) in snapshot.Dates ?? new Dictionary<string, string>())
        {
            // A date that fails to parse is skipped, which leaves that key unset.
            if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
                _dates[key] = date;
        }

        CashFlows.Clear();
        // The count filter runs before Take, so 30 flows with 2 invalid keep the first 24 of the
        // remaining 28.
        CashFlows.AddRange((snapshot.CashFlows ?? new List<CashFlow>())
            .Where(f => f.Count is >= 1 and <= 9_999).Take(24));

        StatData.Clear();
        StatData.AddRange((snapshot.StatData ?? new List<DataPoint>()).Take(50));
    }

    public TvmInputs Tvm => new(
        Get("TVM.N"), Get("TVM.I/Y"), Get("TVM.PV"), Get("TVM.PMT"), Get("TVM.FV"),
        Get("TVM.P/Y", 12), Get("TVM.C/Y", 12), Get("TVM.BGN") == 1);
}
