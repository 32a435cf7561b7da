/*
 * Tests the camera side: the snapshot client against canned HTTP answers from a Handler, and
 * CameraClient and LiveRtspSnapshotClient against a shell script written as
 * rtsp-runtime/ffmpeg.exe beside the test binaries. Each RTSP test must call FakeFfmpeg first,
 * because LiveRtspSnapshotClient.Start launches the program at that path under the base directory.
 */
using System.Net;
using System.Text;

namespace WarehouseCollector.Tests;

public class CameraTests
{
    /// <summary>
    /// The answer function is only called when no handler is given, so tests that pass their own
    /// handler pass null! for it.
    /// </summary>
    static SnapshotClient Snapshot(Func<HttpResponseMessage> answer, Handler? handler = null) => new("http://127.0.0.1:1", "admin", "pw", handler: handler ?? new Handler((_, _) => answer()));

    static HttpResponseMessage Body(HttpStatusCode status, byte[] bytes, string type) => new(status) { Content = new ByteArrayContent(bytes) { Headers = { { "Content-Type", type } } } };

    /// <summary>
    /// The same 403 status means "unsupported" only with this body; a 403 with an empty body must
    /// instead fail with the refusal message.
    /// </summary>
    const string NotSupport = "<?xml version=\"1.0\"?><ResponseStatus><statusCode>4</statusCode><subStatusCode>notSupport</subStatusCode></ResponseStatus>";

    [Fact]
    public async Task SnapshotReturnsAWholeJpeg()
    {
        var jpeg = Samples.Jpeg();
        using var client = Snapshot(() => Body(HttpStatusCode.OK, jpeg, "image/jpeg"));
        Assert.Equal(jpeg, await client.Capture());
    }

    [Fact]
    public async Task SnapshotTellsEachCameraAnswerApart()
    {
        var jpeg = Samples.Jpeg();
        // Each answer gets a fresh client. ThrowsAnyAsync accepts any exception type, so most
        // cases are told apart by their message.
        async Task<Exception> Fails(HttpResponseMessage answer) { using var client = Snapshot(() => answer); return await Assert.ThrowsAnyAsync<Exception>(() => client.Capture()); }
        Assert.Contains("认证失败", (await Fails(Body(HttpStatusCode.Unauthorized, [], "text/plain"))).Message);
        Assert.IsType<SnapshotUnsupportedException>(await Fails(Body(HttpStatusCode.Forbidden, Encoding.UTF8.GetBytes(NotSupport), "application/xml")));
        Assert.IsType<SnapshotUnsupportedException>(await Fails(Body(HttpStatusCode.NotFound, [], "text/plain")));
        Assert.Contains("拒绝抓拍", (await Fails(Body(HttpStatusCode.Forbidden, [], "text/plain"))).Message);
        Assert.Contains("未返回 JPEG", (await Fails(Body(HttpStatusCode.OK, jpeg, "text/html"))).Message);
        Assert.Contains("不完整", (await Fails(Body(HttpStatusCode.OK, jpeg.Take(jpeg.Length - 10).ToArray(), "image/jpeg"))).Message);
    }

    /// <summary>
    /// An rtsp-runtime/ffmpeg.exe beside the tests that writes noise and then JPEG frames, as ffmpeg
    /// does for a stream, or refuses the camera at port 1 with the address in its error.
    /// </summary>
    static byte[] FakeFfmpeg()
    {
        // The folder sits under AppDomain.CurrentDomain.BaseDirectory, the same root from which
        // Start builds the ffmpeg path.
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rtsp-runtime");
        Directory.CreateDirectory(folder);
        var jpeg = Samples.Jpeg();
        File.WriteAllBytes(Path.Combine(folder, "frame.jpg"), jpeg);
        File.WriteAllText(Path.Combine(folder, "ffmpeg.exe"), "#!/bin/sh\ncase \"$*\" in *127.0.0.1:1/*) echo \"rtsp://admin:pw@127.0.0.1:1/x: Connection refused\" >&2; exit 1;; esac\nprintf 'noise'\nwhile :; do cat \"$(dirname \"$0\")/frame.jpg\"; sleep 0.1; done\n");
        // Setting the execute bit with chmod means these tests need /bin/sh and chmod on the
        // machine.
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "ffmpeg.exe"))!.WaitForExit();
        return jpeg;
    }

    [Fact]
    public async Task AutoModeTurnsToRtspOnceTheCameraLacksTheSnapshotEndpoint()
    {
        var jpeg = FakeFfmpeg();
        var handler = new Handler((_, _) => Body(HttpStatusCode.Forbidden, Encoding.UTF8.GetBytes(NotSupport), "application/xml"));
        using var camera = new CameraClient("auto", Snapshot(null!, handler), new LiveRtspSnapshotClient("http://127.0.0.1:2", "admin", "pw", 8554, "/Streaming/Channels/101"));
        Assert.Equal(jpeg, await camera.Capture());
        await camera.Warm();
        Assert.Equal(jpeg, await camera.Capture());
        // The first Capture gets the notSupport answer, switches to RTSP and takes the frame from
        // ffmpeg. After that, Warm and the second Capture go straight to RTSP, so the handler sees
        // only one request.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task RtspSaysWhyFfmpegEndedWithoutTheAccount()
    {
        FakeFfmpeg();
        using var rtsp = new LiveRtspSnapshotClient("http://127.0.0.1:1", "admin", "pw", 1, "/x");
        var error = await Assert.ThrowsAsync<IOException>(() => rtsp.Capture());
        Assert.Contains("rtsp://127.0.0.1:1/x: Connection refused", error.Message);
    }

    [Fact]
    public async Task HttpModeKeepsToHttpAndDoesNotWarmRtsp()
    {
        // A 404 raises SnapshotUnsupportedException. In http mode the catch filter does not match,
        // so useRtsp stays false and Warm never starts ffmpeg. That is why this test writes no
        // script.
        var handler = new Handler((_, _) => Body(HttpStatusCode.NotFound, [], "text/plain"));
        using var camera = new CameraClient("http", Snapshot(null!, handler), new LiveRtspSnapshotClient("http://127.0.0.1:1", "admin", "pw", 8554, "/x"));
        await camera.Warm();
        await Assert.ThrowsAsync<SnapshotUnsupportedException>(() => camera.Capture());
        await Assert.ThrowsAsync<SnapshotUnsupportedException>(() => camera.Capture());
        Assert.Equal(2, handler.Requests.Count);
    }
}
