/*
 * Checks the scale side. X80.Parse turns a raw line into a reading in kilograms or null, depending
 * on the protocol. SerialFramer cuts serial bytes into lines. StableWindow decides when a reading
 * has held long enough to be confirmed. SettingsForm shows the stored port settings.
 */
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace WarehouseCollector.Tests;

public class ScaleTests
{
    static readonly DateTimeOffset At = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData("@02ST,GS, 1234.5kg\r\n", "x80-tf0", 1234.5)]
    [InlineData("ST,GS,+   12.5lb\r\n", "x80-tf5", 5.67)]
    [InlineData("ST,GS,2.5t\r\n", "x80-tf0", 2500)]
    [InlineData("ST,GS,250g\r\n", "x80-tf5", 0.25)]
    public void ParsesEachProtocolAndUnitToKilograms(string raw, string protocol, double kg)
    {
        var reading = X80.Parse(raw, protocol, At)!;
        Assert.Equal((decimal)kg, reading.GrossKg);
        Assert.True(reading.Eligible);
    }

    [Theory]
    [InlineData("OL,GS,12kg", "x80-tf0")]
    [InlineData("@02ST,GS,12kg", "x80-tf5")]
    [InlineData("OV,GS,12kg", "x80-tf5")]
    [InlineData("ST,GS,12kg", "diagnostic")]
    [InlineData("ST,GS,1.2.3kg", "x80-tf0")]
    public void RefusesWhatTheProtocolDoesNotAllow(string raw, string protocol) => Assert.Null(X80.Parse(raw, protocol, At));

    [Fact]
    public void NetUnstableAndZeroReadingsAreNotEligible()
    {
        Assert.False(X80.Parse("ST,NT,12kg", "x80-tf0", At)!.Eligible);
        Assert.False(X80.Parse("US,GS,12kg", "x80-tf0", At)!.Eligible);
        Assert.False(X80.Parse("ST,GS,0kg", "x80-tf0", At)!.Eligible);
    }

    [Fact]
    public void FramerEmitsCrlfLinesAcrossReadsAndBreaksOnBadBytes()
    {
        var framer = new SerialFramer();
        var first = Encoding.ASCII.GetBytes("ST,GS,1");
        var second = Encoding.ASCII.GetBytes("2kg\r\nbad\nST\u0001,GS\r\n");
        // The first Feed has no line end yet, so it holds "ST,GS,1" and returns nothing.
        Assert.Empty(framer.Feed(first, first.Length));
        // The second Feed completes the held line, and the bad bytes after it produce the three
        // expected empty strings instead of lines.
        Assert.Equal(["ST,GS,12kg\r\n", "", "", ""], framer.Feed(second, second.Length));
        // 97 digits plus CRLF is expected to produce two empty results rather than a line.
        var overlong = Encoding.ASCII.GetBytes(new string('1', 97) + "\r\n");
        Assert.Equal(["", ""], framer.Feed(overlong, overlong.Length));
    }

    [Fact]
    public void StableWindowNeedsThreeSamplesOverOneSecondAndConfirmsOnlyTheSameReading()
    {
        var window = new StableWindow();
        var reading = X80.Parse("ST,GS,100kg", "x80-tf5", At);
        // With samples at 0 and 500 ms, the span at 900 ms is under one second, so there is no
        // ready reading yet.
        window.Observe(reading, 0); window.Observe(reading, 500);
        Assert.Null(window.Ready(900));
        // The third sample at 1000 ms gives three samples spanning 1000 ms.
        window.Observe(reading, 1000);
        Assert.Same(reading, window.Ready(1000));
        // At 2600 ms, with no newer sample, the reading is expected to be ready no longer.
        Assert.Null(window.Ready(2600));
        var id = window.ReadingId;
        Assert.NotNull(window.Confirm(id, 100m, 1200));
        // Confirm needs the ready reading's weight: 100 succeeds and 101 is refused for the same
        // id.
        Assert.Null(window.Confirm(id, 101m, 1200));

        // A different weight starts a new reading id and clears readiness.
        window.Observe(X80.Parse("ST,GS,101kg", "x80-tf5", At), 1200);
        Assert.NotEqual(id, window.ReadingId);
        Assert.Null(window.Ready(1200));
        window.Observe(X80.Parse("ST,NT,101kg", "x80-tf5", At), 1300);
        Assert.False(window.Telemetry(1300)!.Ready);
        // Telemetry is null at 3000 ms, 1700 ms after the last sample.
        Assert.Null(window.Telemetry(3000));
    }

    [Fact]
    public void SettingsDialogShowsTheStoredParityAndStopBits()
    {
        using var form = new SettingsForm(new Settings { Parity = Parity.Even, StopBits = StopBits.Two });
        // Walks the control tree recursively so that combo boxes nested inside panels are found
        // too.
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
        var combos = All(form).OfType<ComboBox>().ToList();
        Assert.Contains(combos, c => Equals(c.SelectedItem, Parity.Even));
        Assert.Contains(combos, c => Equals(c.SelectedItem, StopBits.Two));
    }
}
