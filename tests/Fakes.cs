/*
 * Test doubles and sample data for the collector tests. Handler stands in for the HTTP transport:
 * it records each request and answers through a function the test supplies, which gets the request
 * and its body. SilentStream acts as a standard input that blocks until disposed. Samples builds
 * real JPEG bytes and a filled-in CaptureMetadata.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text;

namespace WarehouseCollector.Tests;

/// <summary>An HttpMessageHandler that answers each request with the test's own function.</summary>
sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // The body is read before answering so the test's function can inspect it, and a request
        // with no content passes an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        return answer(request, body);
    }
    public static HttpResponseMessage Json(HttpStatusCode status, string json) => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>A standard input that stays open and never writes.</summary>
sealed class SilentStream : MemoryStream
{
    readonly ManualResetEventSlim closed = new();
    /// <summary>
    /// The reading thread waits until Dispose sets the event and then sees end of stream, so a
    /// reader gets nothing while the stream is open.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) { closed.Wait(); return 0; }
    protected override void Dispose(bool disposing) { closed.Set(); base.Dispose(disposing); }
}

static class Samples
{
    public static byte[] Jpeg(int width = 320, int height = 240)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    /// <summary>
    /// Each call uses a new GUID in D format as the first value, so two saved samples become two
    /// separate outbox entries.
    /// </summary>
    public static CaptureMetadata Metadata(string operatorId = "u1") => new(Guid.NewGuid().ToString("D"), "p1", "b1", operatorId, "st-1", "一号磅", "batch", "", 3, 1234.5m, "x80-tf5", "ST,GS, 1234.5kg\r\n", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
}
