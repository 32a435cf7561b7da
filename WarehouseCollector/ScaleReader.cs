/*
 * Turns the scale's serial bytes into confirmed gross weights. SerialFramer cuts the byte stream
 * into CRLF-terminated lines, X80.Parse checks one line against one of two frame dialects and
 * converts it to kilograms, and StableWindow receives each parsed reading, or null, with a clock
 * value. It reports a reading as ready only after the same stable gross value has repeated for
 * long enough, and ReadingId names the current run so Confirm can check a caller still means that
 * run.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WarehouseCollector;

public sealed record ScaleReading(string Raw, string Protocol, string Status, string Kind, decimal Amount, string Unit, decimal GrossKg, DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Only a stable, gross, positive weight counts toward a run.
    /// </summary>
    public bool Eligible => Status == "ST" && Kind == "GS" && GrossKg > 0;
}

public static class X80
{
    /// <summary>
    /// Groups: 1 an optional two-digit @ prefix, 2 the status, 3 the weight kind, 4 a number field
    /// of up to 16 sign, digit, dot or space characters, 5 the unit.
    /// </summary>
    private static readonly Regex Frame = new("^(?:@([0-9]{2}))?(ST|US|OV|OL),(GS|NT|TR),([ +\\-0-9.]{1,16})\\s*(kg|g|t|lb)$", RegexOptions.CultureInvariant);

    public static ScaleReading? Parse(string raw, string protocol, DateTimeOffset observedAt)
    {
        // The 96-character cap matches the framer's line limit; any other protocol name yields
        // null.
        if (raw.Length > 96 || protocol is not ("x80-tf0" or "x80-tf5")) return null;
        var line = raw.EndsWith("\r\n", StringComparison.Ordinal) ? raw[..^2] : raw;
        var match = Frame.Match(line);
        // x80-tf0 rejects OL; x80-tf5 rejects both the @ prefix and OV.
        if (!match.Success || protocol == "x80-tf0" && match.Groups[2].Value == "OL" || protocol == "x80-tf5" && (match.Groups[1].Success || match.Groups[2].Value == "OV"))
        {
            return null;
        }
        // Removes spaces between a sign and the digits, so "-  12.5" becomes "-12.5".
        var number = Regex.Replace(match.Groups[4].Value.Trim(), "^([+\\-]) +", "$1");
        // Allows up to 8 integer and 6 fraction digits with at least one digit before the point,
        // so ".5" and "1.2.3" are rejected.
        if (!Regex.IsMatch(number, @"^[+\-]?\d{1,8}(?:\.\d{1,6})?$")
            || !decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
        {
            return null;
        }
        var unit = match.Groups[5].Value;
        var factor = unit switch
        {
            "g" => 0.001m,
            "t" => 1000m,
            "lb" => 0.45359237m,
            _ => 1m,
        };
        // For example 2.5 t gives 2500 kg, and 10 lb gives 4.5359237, stored as 4.536 after
        // rounding.
        var grossKg = amount * factor;
        if (Math.Abs(grossKg) > 100_000_000m) return null;
        // Amount and Unit keep the scale's own figure; only GrossKg is converted and rounded to
        // three places, midpoints away from zero.
        return new ScaleReading(raw, protocol, match.Groups[2].Value, match.Groups[3].Value, amount, unit, decimal.Round(grossKg, 3, MidpointRounding.AwayFromZero), observedAt);
    }
}

public sealed class SerialFramer
{
    /// <summary>
    /// Holds the current line; dropping stays true from a rejected byte until the next LF.
    /// </summary>
    private readonly StringBuilder pending = new();
    private bool dropping;

    public IEnumerable<string> Feed(byte[] bytes, int count)
    {
        var output = new List<string>();
        for (int index = 0; index < count; index++)
        {
            var value = bytes[index];
            if (value == 10)
            {
                // A line is emitted, with its CRLF, only when the LF follows a CR; otherwise an
                // empty string marks a rejected line.
                if (!dropping && pending.Length > 0 && pending[^1] == '\r') output.Add(pending + "\n"); else output.Add("");
                pending.Clear(); dropping = false;
            }
            else if (value is not (13 or >= 32 and <= 126) || pending.Length >= 96)
            {
                if (!dropping) output.Add("");
                dropping = true; pending.Clear();
            }
            else if (!dropping) pending.Append((char)value);
        }
        return output;
    }

    public void Reset() { pending.Clear(); dropping = false; }
}

public sealed class StableWindow
{
    private long first, last;
    private int samples;
    public ScaleReading? Latest { get; private set; }
    public long Generation { get; private set; }
    public string ReadingId { get; private set; } = Guid.NewGuid().ToString("D");

    /// <summary>
    /// A new Generation and ReadingId make any id a caller already holds fail Confirm.
    /// </summary>
    public void Reset() { Latest = null; samples = 0; Generation++; ReadingId = Guid.NewGuid().ToString("D"); }

    public void Observe(ScaleReading? reading, long now)
    {
        if (reading is null || !reading.Eligible)
        {
            // A rejected or ineligible reading is still kept as Latest so Fresh can show it, while
            // zero samples keep Ready null.
            Reset(); Latest = reading; last = now;
            return;
        }
        // A new run starts when the previous reading wasn't eligible, the weight, amount or unit
        // changed, or more than 1500 passed since the last one.
        if (Latest is not { Eligible: true } || Latest.GrossKg != reading.GrossKg || Latest.Amount != reading.Amount || Latest.Unit != reading.Unit || now - last > 1500)
        {
            first = now; samples = 0; Generation++;
            ReadingId = Guid.NewGuid().ToString("D");
        }
        Latest = reading; last = now; samples++;
    }

    public ScaleReading? Ready(long now) =>
        Latest is { Eligible: true } && samples >= 3 && now - first >= 1000 && now - last <= 1500 ? Latest : null;

    public ScaleReading? Fresh(long now) => Latest is null || now - last > 1500 ? null : Latest;

    public ScaleTelemetry? Telemetry(long now)
    {
        var reading = Fresh(now);
        return reading is null
            ? null
            : new ScaleTelemetry(ReadingId, reading.Protocol, reading.Raw, reading.ObservedAt, Ready(now) is not null);
    }

    public ScaleReading? Confirm(string? expectedId, decimal? expectedKg, long now) =>
        expectedId == ReadingId && Ready(now) is { } reading && reading.GrossKg == expectedKg ? reading : null;
}
