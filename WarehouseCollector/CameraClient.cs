using System.Diagnostics;

namespace WarehouseCollector;

/// <summary>
/// The station's camera: mode "http" takes photos through the snapshot endpoint, "rtsp" through
/// the video stream, and "auto" through HTTP until the camera answers that it lacks the endpoint,
/// then through RTSP from then on.
/// </summary>
public sealed class CameraClient(string mode, SnapshotClient snapshot, LiveRtspSnapshotClient rtsp) : IDisposable
{
    bool useRtsp = mode == "rtsp";

    public async Task<byte[]> Capture(CancellationToken ct = default)
    {
        if (!useRtsp)
        {
            try { return await snapshot.Capture(ct); }
            catch (SnapshotUnsupportedException) when (mode != "http") { useRtsp = true; }
        }
        return await rtsp.Capture(ct);
    }

    /// <summary>
    /// Keeps the RTSP stream open while RTSP is in use; does nothing otherwise.
    /// </summary>
    public Task Warm(CancellationToken ct = default) => useRtsp ? rtsp.Warm(ct) : Task.CompletedTask;

    public void Dispose() { snapshot.Dispose(); rtsp.Dispose(); }
}

/// <summary>
/// Reads the camera's RTSP stream through rtsp-runtime/ffmpeg.exe beside the program, which
/// decodes it to JPEG frames on its standard output. The constructor starts nothing.
/// </summary>
public sealed class LiveRtspSnapshotClient : ICameraSnapshotClient
{
    readonly string url, shownUrl;
    readonly object gate = new();
    Process? process;
    TaskCompletionSource<byte[]> next = new(TaskCreationOptions.RunContinuationsAsynchronously);
    string lastError = "";
    bool disposed;

    public LiveRtspSnapshotClient(string address, string username, string password, int rtspPort, string rtspPath)
    {
        var host = AddressPolicy.Camera(address).Host;
        if (rtspPort is < 1 or > 65535 || !rtspPath.StartsWith('/') || rtspPath.StartsWith("//") || rtspPath.Any(char.IsWhiteSpace) || rtspPath.Contains('"'))
        {
            throw new ArgumentException("RTSP 端口或视频路径无效");
        }
        shownUrl = $"rtsp://{host}:{rtspPort}{rtspPath}";
        url = shownUrl.Insert(7, $"{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password)}@");
    }

    /// <summary>
    /// Starts ffmpeg when it is not running.
    /// </summary>
    public Task Warm(CancellationToken ct = default)
    {
        lock (gate) Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first whole JPEG frame decoded after the call began, within 8 s.
    /// </summary>
    public async Task<byte[]> Capture(CancellationToken ct = default)
    {
        Task<byte[]> frame;
        lock (gate) { Start(); frame = next.Task; }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        if (await Task.WhenAny(frame, Task.Delay(Timeout.Infinite, deadline.Token)) != frame)
        {
            ct.ThrowIfCancellationRequested();
            throw new IOException("RTSP 视频 8 秒内没有画面" + (lastError.Length > 0 ? "：" + lastError : "，请核对摄像头地址、端口和视频路径"));
        }
        return await frame;
    }

    void Start()
    {
        if (disposed) throw new ObjectDisposedException(nameof(LiveRtspSnapshotClient));
        if (process is { HasExited: false }) return;
        process?.Dispose(); process = null; lastError = "";
        var ffmpeg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rtsp-runtime", "ffmpeg.exe");
        var info = new ProcessStartInfo(ffmpeg, $"-nostdin -loglevel error -rtsp_transport tcp -i \"{url}\" -an -r 5 -f image2pipe -c:v mjpeg -q:v 3 pipe:1")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        Process started;
        try { started = Process.Start(info) ?? throw new IOException("ffmpeg 未启动"); }
        catch (Exception ex) { throw new IOException("无法启动 rtsp-runtime/ffmpeg.exe，请完整保留 rtsp-runtime 文件夹：" + ex.Message, ex); }
        // ffmpeg names the address with the account in its errors; the error shown leaves it out.
        started.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data.Trim().Replace(url, shownUrl); };
        started.BeginErrorReadLine();
        process = started;
        _ = Task.Run(() => ReadFrames(started));
    }

    /// <summary>
    /// Cuts ffmpeg's output into frames from each FF D8 start marker to the next FF D9 end marker.
    /// </summary>
    void ReadFrames(Process source)
    {
        var frame = new MemoryStream(); var buffer = new byte[65536]; int previous = -1; bool inside = false;
        try
        {
            var stream = source.StandardOutput.BaseStream;
            for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
            {
                for (int i = 0; i < read; i++)
                {
                    int value = buffer[i];
                    if (!inside && previous == 0xff && value == 0xd8) { inside = true; frame.SetLength(0); frame.WriteByte(0xff); }
                    if (inside)
                    {
                        frame.WriteByte((byte)value);
                        if (previous == 0xff && value == 0xd9 && frame.Length > 4) { inside = false; Publish(source, frame.ToArray(), null); }
                        else if (frame.Length > 10_485_760) inside = false;
                    }
                    previous = value;
                }
            }
            source.WaitForExit();
        }
        catch (Exception) { }
        Publish(source, null, new IOException("RTSP 视频流已中断：" + (lastError.Length > 0 ? lastError : "ffmpeg 已退出")));
    }

    void Publish(Process source, byte[]? jpeg, Exception? error)
    {
        TaskCompletionSource<byte[]> done;
        lock (gate)
        {
            if (source != process) return;
            done = next; next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        if (jpeg is not null) done.TrySetResult(jpeg); else done.TrySetException(error!);
    }

    public void Dispose()
    {
        Process? running;
        lock (gate) { disposed = true; running = process; process = null; }
        if (running is null) return;
        try { if (!running.HasExited) running.Kill(); } catch (InvalidOperationException) { }
        running.Dispose();
    }
}
