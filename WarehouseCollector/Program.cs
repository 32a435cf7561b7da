using System.IO.Ports;
using System.Text.Json;

namespace WarehouseCollector;

public static class Photo
{
    /// <summary>
    /// Decodes the camera image, scales it so its longer side is at most 1920 pixels, and adds a
    /// dark 146-pixel band below it with four white text lines. It then encodes the result as JPEG
    /// at quality 86. Example: a 4000×3000 source gives ratio 0.48, a 1920×1440 picture and a
    /// 1920×1586 output.
    /// </summary>
    public static byte[] Stamp(byte[] source, CaptureEnvelope envelope)
    {
        using var input=new MemoryStream(source);
        using var original=Image.FromStream(input,useEmbeddedColorManagement:false,validateImageData:true);
        // The pixel product is taken as long so that large dimensions cannot overflow int. Sources
        // over 24 million pixels, or under 16 pixels on either side, are rejected before any
        // drawing.
        if((long)original.Width*original.Height>24_000_000||original.Width<16||original.Height<16)throw new InvalidDataException("摄像头图片尺寸异常");
        double ratio=Math.Min(1,1920.0/Math.Max(original.Width,original.Height));
        // The canvas is never narrower than 800. For a 600×400 source the ratio stays 1, the
        // picture is drawn 600 wide, and the right 200 pixels keep the background colour.
        int width=(int)(original.Width*ratio),imageWidth=Math.Max(800,width),imageHeight=(int)(original.Height*ratio);
        using var output=new Bitmap(imageWidth,imageHeight+146,System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using(var g=Graphics.FromImage(output)){
            g.Clear(Color.FromArgb(20,34,43));
            g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(original,new Rectangle(0,0,width,imageHeight));
            using var font=new Font("Microsoft YaHei UI",17,GraphicsUnit.Pixel);
            var m=envelope.Metadata;
            // A scope of "batch" prints the whole-order label instead of a box number. Gross
            // weight shows up to three decimals, and the capture time is converted to local time
            // with its UTC offset.
            string[] lines={"商家："+envelope.ProjectName+"    进仓："+envelope.BatchLabel,
                $"{(m.Scope=="batch"?"整单":"箱号："+m.BoxNo)}    稳定毛重：{m.GrossKg:0.###} kg    采集站："+m.StationName,
                $"采集时间（电脑时钟）：{m.CapturedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}","采集编号："+m.CaptureId};
            // Line i starts at imageHeight+10+i*32 and is 30 high, so the fourth line ends at
            // imageHeight+136, inside the 146-pixel band. Each line is clipped to the canvas width
            // minus 16 pixels on each side.
            for(int i=0;i<lines.Length;i++)g.DrawString(lines[i],font,Brushes.White,new RectangleF(16,imageHeight+10+i*32,imageWidth-32,30));
        }
        using var outputMs=new MemoryStream();
        using(var parameters=new System.Drawing.Imaging.EncoderParameters(1))
        {
            parameters.Param[0]=new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality,86L);
            // Single throws if the system reports no JPEG encoder or more than one.
            output.Save(outputMs,System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().Single(c=>c.MimeType=="image/jpeg"),parameters);
        }
        // The limit is checked on the encoded bytes, so a stamped photo over 10 MB fails even if
        // the source was smaller.
        if(outputMs.Length>10*1024*1024)throw new InvalidDataException("水印照片超过10MB");
        return outputMs.ToArray();
    }
}
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The named mutex lives in the per-session Local namespace and is held until Main returns.
        // A second launch in the same session only shows a message and exits.
        using var instance=new Mutex(true,@"Local\WarehouseCollector-v1",out bool created);
        if(!created){MessageBox.Show("采集程序已经在运行，请切换到已有窗口。");return;}
        ApplicationConfiguration.Initialize();
        try
        {
            StartupLogin? login=null;
            if(args.Length!=0){
                // The only accepted argument list is exactly "--login-stdin". Anything else throws
                // into the catch below, so no window opens.
                if(args.Length!=1||args[0]!="--login-stdin")throw new InvalidOperationException("启动参数无效");
                using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var stdin=Console.OpenStandardInput();
                // The login is read synchronously from standard input. It gets the saved server
                // origin and a token that cancels after 10 seconds.
                login=StartupLogin.Read(stdin,LocalSettings.Load().ServerOrigin,timeout.Token).GetAwaiter().GetResult();
            }
            // A null login is allowed by using. A non-null one is disposed only after the main
            // form's message loop ends.
            using(login){
                Application.Run(new MainForm(login));
            }
        }
        catch(Exception ex)
        {
            // Any exception thrown during startup, including settings decryption or a login read
            // failure, ends here as a single error dialog.
            MessageBox.Show("采集程序无法启动。已有待上传数据仍保留在本机。\n"+ex.Message,"物流采集",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
    }
}
/// <summary>
/// Holds every station setting. It is stored as JSON and its initializers supply the defaults when
/// no file exists yet.
/// </summary>
public sealed class Settings
{
    public string ServerOrigin { get; set; }="https://warehouse-logistics.example";
    /// <summary>
    /// A new GUID is generated each time a Settings object is built without stored data.
    /// SettingsForm.Save copies the existing id forward so it stays stable once saved.
    /// </summary>
    public string StationId { get; set; }=Guid.NewGuid().ToString("D");
    public string StationName { get; set; }=Environment.MachineName;
    public string Port { get; set; }="";
    public int Baud { get; set; }=9600;
    public int DataBits { get; set; }=8;
    public StopBits StopBits { get; set; }=StopBits.One;
    public Parity Parity { get; set; }=Parity.None;
    public string Protocol { get; set; }="x80-tf0";
    public bool PollGross { get; set; }
    public string Address { get; set; }="";
    public string CameraAddress { get; set; }="";
    public string CameraUser { get; set; }="admin";
    public string CameraPassword { get; set; }="";
    public string SnapshotPath { get; set; }="/ISAPI/Streaming/channels/1/picture";
    public string CameraMode { get; set; }="auto";
    public int RtspPort { get; set; }=554;
    public string RtspPath { get; set; }="/Streaming/Channels/101";
    /// <summary>
    /// Builds a fresh client pair from the current camera fields each call. The caller owns and
    /// disposes the returned client.
    /// </summary>
    public CameraClient Camera()=>new(CameraMode,new SnapshotClient(CameraAddress,CameraUser,CameraPassword,SnapshotPath),new LiveRtspSnapshotClient(CameraAddress,CameraUser,CameraPassword,RtspPort,RtspPath));
}
public static class LocalSettings
{
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WarehouseCollector");
    public static Settings Load()
    {
        // When no file exists, defaults are returned without writing anything, so the station id
        // changes on each load until the first save.
        Directory.CreateDirectory(Root);string file=Path.Combine(Root,"settings.protected");if(!File.Exists(file))return new();
        // CurrentUser scope means only the same Windows user can decrypt the file; for anyone else
        // Unprotect throws.
        var plain=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The decrypted JSON bytes are zeroed in finally, even when deserialization throws. A JSON
        // null becomes InvalidDataException.
        try{return JsonSerializer.Deserialize<Settings>(plain,Wire.Json)??throw new InvalidDataException("配置文件为空");}
        finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
    }
    public static void Save(Settings settings)
    {
        Directory.CreateDirectory(Root);var plain=JsonSerializer.SerializeToUtf8Bytes(settings,Wire.Json);
        try{
            var protectedBytes=System.Security.Cryptography.ProtectedData.Protect(plain,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string path=Path.Combine(Root,"settings.protected"),temp=path+".tmp";
            // The encrypted bytes are written to a temporary file and flushed through to disk.
            // Only then is that file renamed over the real one, so the existing file is replaced
            // in one step and never rewritten in place.
            using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(protectedBytes);stream.Flush(true);}
            File.Move(temp,path,true);
        }
        finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
    }
}
public sealed class ScaleConnection : IDisposable
{
    readonly SerialPort port;readonly Task reader;readonly CancellationTokenSource stop=new();
    public ScaleConnection(Settings settings,Action<string,DateTimeOffset,long> onFrame,Action<string> onError)
    {
        // The 200 ms read timeout makes Read return regularly, so the loop can see cancellation
        // and send polls while the scale is silent.
        port=new SerialPort(settings.Port,settings.Baud,settings.Parity,settings.DataBits,settings.StopBits){Handshake=Handshake.None,DtrEnable=false,RtsEnable=false,ReadTimeout=200,WriteTimeout=500};
        // If Open fails, the constructor disposes what it created before rethrowing, because the
        // caller never receives an object to dispose.
        try{port.Open();}catch{port.Dispose();stop.Dispose();throw;}
        reader=Task.Run(()=>{
            var framer=new SerialFramer();var buffer=new byte[4096];long nextPoll=0;
            try{while(!stop.IsCancellationRequested){
                // Polling happens at most every 500 ms. For address "02" the command is
                // "@02RG\r\n"; with no address it is just "RG\r\n".
                if(settings.PollGross&&Environment.TickCount64>=nextPoll){port.Write((settings.Address.Length==0?"":"@"+settings.Address)+"RG\r\n");nextPoll=Environment.TickCount64+500;}
                // Read timeouts are normal when no data arrives and are ignored. Any other
                // exception ends the loop.
                try{int count=port.Read(buffer,0,buffer.Length);
                    // The diagnostic protocol passes each raw chunk as hex without framing. The
                    // callbacks run on the background task's thread, not the UI thread.
                    if(settings.Protocol=="diagnostic")onFrame("HEX: "+Convert.ToHexString(buffer.AsSpan(0,count)),DateTimeOffset.UtcNow,Environment.TickCount64);
                    else foreach(var frame in framer.Feed(buffer,count))onFrame(frame,DateTimeOffset.UtcNow,Environment.TickCount64);
                }catch(TimeoutException){}
            }}catch(Exception ex){if(!stop.IsCancellationRequested)onError("串口连接中断："+ex.Message);}
        });
    }
    /// <summary>
    /// Cancelling first and then disposing the port makes the blocked Read fail, and the error is
    /// suppressed because stop is already set. The token source is disposed only after the reader
    /// task finishes.
    /// </summary>
    public void Dispose(){stop.Cancel();port.Dispose();reader.ContinueWith(_=>stop.Dispose(),TaskScheduler.Default);}
}
public sealed class SettingsForm:Form
{
    /// <summary>
    /// Value starts as the settings passed in and is replaced only by a successful Save.
    /// </summary>
    readonly Settings original;public Settings Value{get;private set;}
    readonly TextBox server=new(),station=new(),camera=new(),user=new(),password=new(){UseSystemPasswordChar=true},snapshot=new(),address=new(),rtspPath=new();
    readonly ComboBox cameraMode=Combo();readonly NumericUpDown rtspPort=new(){Minimum=1,Maximum=65535};
    readonly ComboBox ports=new(){DropDownStyle=ComboBoxStyle.DropDown},baud=Combo(),parity=Combo(),bits=Combo(),stops=Combo(),protocol=Combo();
    readonly CheckBox poll=new(){Text="启用 tF=0 的 RG 毛重查询（连续发送模式无需勾选）",AutoSize=true};
    readonly Label message=new(){AutoSize=true,ForeColor=Color.DarkRed,MaximumSize=new Size(650,0)};
    static ComboBox Combo()=>new(){DropDownStyle=ComboBoxStyle.DropDownList};
    public SettingsForm(Settings settings)
    {
        original=settings;Value=settings;Text="设备与采集站设置";Width=780;Height=760;MinimumSize=new Size(620,560);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Microsoft YaHei UI",10);AutoScaleMode=AutoScaleMode.Font;
        var rows=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(18),ColumnCount=2};rows.ColumnStyles.Add(new(SizeType.Absolute,165));rows.ColumnStyles.Add(new(SizeType.Percent,100));Controls.Add(rows);
        server.Text=settings.ServerOrigin;station.Text=settings.StationName;camera.Text=settings.CameraAddress;user.Text=settings.CameraUser;password.Text=settings.CameraPassword;snapshot.Text=settings.SnapshotPath;address.Text=settings.Address;
        // The port box accepts typed text. A stored baud or bit count missing from the lists
        // leaves SelectedItem null, and Save then rejects it.
        ports.Items.AddRange(SerialPort.GetPortNames().Order().Cast<object>().ToArray());ports.Text=settings.Port;baud.Items.AddRange(new object[]{1200,2400,4800,9600,19200,38400,57600,115200});baud.SelectedItem=settings.Baud;bits.Items.AddRange(new object[]{7,8});bits.SelectedItem=settings.DataBits;
        parity.Items.AddRange(new object[]{Parity.None,Parity.Even,Parity.Odd});parity.SelectedItem=settings.Parity;stops.Items.AddRange(new object[]{StopBits.One,StopBits.Two});stops.SelectedItem=settings.StopBits;
        protocol.Items.AddRange(new object[]{"x80-tf0","x80-tf5","diagnostic"});protocol.SelectedItem=settings.Protocol;poll.Checked=settings.PollGross;
        // Index 1 maps to "rtsp" and index 2 to "http". Any other stored mode shows as automatic
        // (index 0).
        cameraMode.Items.AddRange(new object[]{"自动（HTTP 不支持时转 RTSP）","RTSP（海康 HK-H3S4M-P）","HTTP 图片接口"});cameraMode.SelectedIndex=settings.CameraMode is "rtsp"?1:settings.CameraMode is "http"?2:0;
        // Clamping keeps a stored port outside 1–65535 from throwing when assigned to the
        // NumericUpDown.
        rtspPort.Value=Math.Clamp(settings.RtspPort,1,65535);rtspPath.Text=settings.RtspPath;cameraMode.SelectedIndexChanged+=(_,_)=>UpdateCamera();UpdateCamera();
        Add("ERP 网站",server);Add("采集站名称",station);Add("地磅 COM 端口",ports);Add("波特率",baud);Add("数据位",bits);Add("校验位",parity);Add("停止位",stops);Add("仪表协议",protocol);Add("读取方式",poll);Add("仪表地址（可选）",address);Add("串口说明",new Label{AutoSize=true,MaximumSize=new Size(510,0),Text="请按仪表现有设置填写。9600 / 8N1 仅为待核对的初始值；diagnostic 只显示原始数据。tF=0/5 需输出 ST、GS 稳定毛重。不发送置零、去皮或单位切换命令。"});
        Add("摄像头局域网地址",camera);Add("摄像头账号",user);Add("摄像头密码",password);Add("抓拍方式",cameraMode);Add("RTSP 端口",rtspPort);Add("RTSP 视频路径",rtspPath);Add("HTTP 图片路径",snapshot);Add("摄像头说明",new Label{AutoSize=true,MaximumSize=new Size(510,0),Text="地址示例：http://192.168.1.64。此海康请选择 RTSP，默认端口 554、主码流 /Streaming/Channels/101，支持 H.264/H.265。请完整保留 rtsp-runtime 文件夹。密码仅加密保存在当前 Windows 用户下。"});
        Add("",message);var buttons=new FlowLayoutPanel{AutoSize=true};var save=new Button{Text="保存设置",AutoSize=true};var cancel=new Button{Text="取消",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.AddRange(new Control[]{save,cancel});Add("",buttons);CancelButton=cancel;save.Click+=(_,_)=>Save();
        // When shown, the form is shrunk to fit the screen's working area with 20 pixels to spare
        // and centred vertically.
        Shown+=(_,_)=>{var bounds=Screen.FromControl(this).WorkingArea;Height=Math.Min(Height,bounds.Height-20);Top=bounds.Top+(bounds.Height-Height)/2;};
        void Add(string label,Control control){int r=rows.RowCount++;rows.RowStyles.Add(new(SizeType.AutoSize));rows.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new(0,6,0,0)},0,r);control.Dock=DockStyle.Top;control.Margin=new Padding(4,4,4,7);rows.Controls.Add(control,1,r);}
        // RTSP mode disables the HTTP path, and HTTP mode disables the RTSP port and path.
        // Automatic mode enables all three.
        void UpdateCamera(){snapshot.Enabled=cameraMode.SelectedIndex!=1;rtspPort.Enabled=rtspPath.Enabled=cameraMode.SelectedIndex!=2;}
    }
    void Save()
    {
        try
        {
            string canonical=AddressPolicy.Erp(server.Text).GetLeftPart(UriPartial.Authority);
            if(station.Text.Trim().Length is < 1 or > 80)throw new ArgumentException("采集站名称须为1–80个字符");
            // An empty port is allowed. Otherwise COM1 to COM9999 is accepted in any case and
            // later stored in upper case.
            if(ports.Text.Trim().Length>0&&!System.Text.RegularExpressions.Regex.IsMatch(ports.Text.Trim(),@"^COM[1-9][0-9]{0,3}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))throw new ArgumentException("请选择设备管理器中的 COM 端口");
            if(baud.SelectedItem is not int baudRate||bits.SelectedItem is not int dataBits||protocol.SelectedItem is not string selectedProtocol)throw new ArgumentException("请选择完整串口参数");
            if(poll.Checked&&selectedProtocol!="x80-tf0")throw new ArgumentException("RG 查询仅适用于本版支持的 tF=0 协议");
            // The meter address must be empty or exactly two digits, such as "02".
            if(address.Text.Length>0&&!System.Text.RegularExpressions.Regex.IsMatch(address.Text,@"^[0-9]{2}$"))throw new ArgumentException("仪表地址为空或两位数字，例如02");
            // The station id is carried over from the original settings. The camera password is
            // stored without trimming, unlike the other text fields.
            Value=new Settings{ServerOrigin=canonical,StationId=original.StationId,StationName=station.Text.Trim(),Port=ports.Text.Trim().ToUpperInvariant(),Baud=baudRate,DataBits=dataBits,Parity=(Parity)parity.SelectedItem!,StopBits=(StopBits)stops.SelectedItem!,Protocol=selectedProtocol,PollGross=poll.Checked,Address=address.Text,CameraAddress=camera.Text.Trim(),CameraUser=user.Text.Trim(),CameraPassword=password.Text,SnapshotPath=snapshot.Text.Trim(),CameraMode=cameraMode.SelectedIndex==1?"rtsp":cameraMode.SelectedIndex==2?"http":"auto",RtspPort=(int)rtspPort.Value,RtspPath=rtspPath.Text.Trim()};
            // When a camera address is set, a client is built and disposed at once, so its
            // construction errors appear in the message label and nothing is saved.
            if(Value.CameraAddress.Length>0)using(Value.Camera()){}
            // The settings are written before the dialog closes with OK, so a failed write leaves
            // the form open with the error shown.
            LocalSettings.Save(Value);DialogResult=DialogResult.OK;Close();
        }
        catch(Exception ex){message.Text=ex.Message;}
    }
}
