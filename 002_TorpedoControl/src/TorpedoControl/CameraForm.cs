/*
 * Shows a live game camera feed by exchanging records with the game through Files. A 400 ms timer
 * polls "camera-status", refreshes the camera lists, lets autoFollow pick a camera and renews the
 * "camera-request" record while a feed is on. A 15 ms timer reads raw BGRA frames into the
 * PictureBox and closes the view once frames stop matching or arriving. The streamingEnabled flag
 * gates both timers, and the populating flag keeps selection handlers quiet while the code refills
 * the lists. Window size and options persist to "camera-window", and in preview mode all file
 * access is skipped and a fake status is used.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace TorpedoControl;
public sealed class CameraForm:Form
{
 private readonly ComboBox grid=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=220},camera=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=250};
 /// <summary>
 /// fps is ignored while unlimited is checked, because SelectedFps then sends 0.
 /// </summary>
 private readonly NumericUpDown fps=new(){Minimum=1,Maximum=int.MaxValue,Value=60,Width=80},
  windowWidth=new(){Minimum=200,Maximum=7680,Value=800,Width=75},
  windowHeight=new(){Minimum=120,Maximum=4320,Value=520,Width=75};
 private readonly CheckBox unlimited=new(){Text="Без ограничения",AutoSize=true,Checked=true},
  hideOwnGrid=new(){Text="Скрывать грид камеры",AutoSize=true,Checked=true}, pin=new(){Text="Поверх игры",AutoSize=true,Checked=true};
 private readonly Button start=new(){Text="Смотреть",AutoSize=true},stop=new(){Text="Стоп",AutoSize=true};
 private readonly Label status=new(){Text="Ожидание игры",AutoSize=true,Dock=DockStyle.Fill,Padding=new(6)};
 private readonly PictureBox image=new(){Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Black};
 /// <summary>
 /// timer drives Poll and frameTimer drives ReadFrame.
 /// </summary>
 private readonly System.Windows.Forms.Timer timer=new(){Interval=400},frameTimer=new(){Interval=15};
 /// <summary>
 /// fileStamp is the write time of the frame file last shown, shownFrame is that frame's Utc, and
 /// startedAt is when the current feed began, which the frame-timeout check uses.
 /// </summary>
 private CameraRequest request=new();private readonly CameraAutoFollow autoFollow=new();private bool syncingSize,shuttingDown;private DateTime fileStamp;private CameraStatus? state;private DateTime shownFrame,startedAt;private bool populating,streamingEnabled=true;
 /// <summary>
 /// A preview form never reads or writes files and never starts its timers from the constructor.
 /// </summary>
 private readonly bool preview;
 private int SelectedFps=>unlimited.Checked?0:(int)fps.Value;
 public Control SettingsPanel{get;}
 public bool StreamingEnabled=>streamingEnabled;
 public event Action<bool>? StreamingChanged;
 /// <summary>
 /// Self-check. Turning streaming off must clear request.Enabled, stop both timers, drop the image
 /// and raise StreamingChanged once, and turning it on must raise it again. It also checks that
 /// JSON without StreamingEnabled deserializes as true.
 /// </summary>
 internal static void VerifyStreamingToggle()
 {
  using var form=new CameraForm(preview:true);
  int changes=0;
  form.StreamingChanged+=_=>changes++;
  form.request=new CameraRequest{Enabled=true,Session=new('a',32),FlightId=new('b',32),Id=new('c',32),CameraId=1};
  form.timer.Start();form.frameTimer.Start();form.image.Image=new Bitmap(8,8);
  form.SetStreamingEnabled(false);
  if(form.StreamingEnabled || form.request.Enabled || form.timer.Enabled || form.frameTimer.Enabled || form.image.Image is not null || changes!=1)throw new InvalidOperationException("Camera off must stop request, timers and image");
  form.SetStreamingEnabled(true);
  if(!form.StreamingEnabled || changes!=2)throw new InvalidOperationException("Camera toggle state did not resume");
  var old=System.Text.Json.JsonSerializer.Deserialize<CameraWindowSettings>("{\"StreamingEnabled\":false}")!;
  var missing=System.Text.Json.JsonSerializer.Deserialize<CameraWindowSettings>("{}")!;
  if(old.StreamingEnabled || !missing.StreamingEnabled)throw new InvalidOperationException("Camera preference compatibility failed");
 }
 public void SetStreamingEnabled(bool enabled)
 {
  // Computed before the assignment so StreamingChanged fires only on a real change, while
  // SaveSettings runs either way.
  bool changed=streamingEnabled!=enabled;
  streamingEnabled=enabled;
  if(!enabled)
  {
   // StopFeed(false) leaves the flight undismissed, so auto-follow can return to it later. The
   // extra write below records the disabled request even when no feed was active and StopFeed
   // skipped writing. Write errors are ignored.
   timer.Stop();frameTimer.Stop();StopFeed(false);status.Text="Видеопоток выключен";
   if(!preview)
   {try{request.Enabled=false;request.Utc=DateTime.UtcNow;Files.Write("camera-request",request);}catch{}}
  }
  else if(!preview)
  {
   autoFollow.Resume(request.FlightId);
   // Poll runs at once rather than waiting up to 400 ms for the first tick.
   timer.Start();frameTimer.Start();Poll();
  }
  SaveSettings();
  if(changed)StreamingChanged?.Invoke(enabled);
 }
 public CameraForm(bool preview=false)
 {
  this.preview=preview;
  Text="VELLANIA · Камера грида · независимый вид (прототип)";ClientSize=new(800,520);MinimumSize=new(200,120);TopMost=true;FormBorderStyle=FormBorderStyle.None;Padding=new(6);
  var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,RowCount=2,ColumnCount=1};
  panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));SettingsPanel=panel;
  panel.RowStyles.Add(new RowStyle());panel.RowStyles.Add(new RowStyle());
  var row1=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,Padding=new(5),WrapContents=true};
  row1.Controls.AddRange([new Label{Text="Грид",AutoSize=true,Margin=new(3,7,3,3)},grid,new Label{Text="Камера",AutoSize=true,Margin=new(3,7,3,3)},camera,start,stop,new Label{Text="Кадр/с",AutoSize=true,Margin=new(3,7,3,3)},fps,unlimited,pin,hideOwnGrid,new Label{Text="Ширина",AutoSize=true,Margin=new(3,7,3,3)},windowWidth,new Label{Text="Высота",AutoSize=true,Margin=new(3,7,3,3)},windowHeight]);
  panel.Controls.Add(row1,0,0);panel.Controls.Add(status,0,1);
  Controls.Add(image);
  var close=new Label{Text="×",AutoSize=false,Size=new(32,32),TextAlign=ContentAlignment.MiddleCenter,Font=new("Segoe UI",18),ForeColor=Color.White,BackColor=Color.Transparent,Cursor=Cursors.Hand,Anchor=AnchorStyles.Top|AnchorStyles.Right};
  // Keeps the close label at the image's top-right corner on every resize, and places it once now.
  image.Controls.Add(close);image.Resize+=(_,_)=>close.Location=new(image.ClientSize.Width-close.Width,0);close.Location=new(image.ClientSize.Width-close.Width,0);
  close.Click+=(_,_)=>Close();close.MouseEnter+=(_,_)=>close.ForeColor=Color.Tomato;close.MouseLeave+=(_,_)=>close.ForeColor=Color.White;
  // A left press on the image releases mouse capture and sends a message to the form's own handle.
  image.MouseDown+=(_,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,2,0);}};
  if(!preview)
  {
   try
   {var saved=Files.Read<CameraWindowSettings>("camera-window");ClientSize=new(Math.Clamp(saved.Width,200,7680),Math.Clamp(saved.Height,120,4320));fps.Value=Math.Max(1,saved.Fps);unlimited.Checked=saved.Unlimited;hideOwnGrid.Checked=saved.HideOwnGrid;pin.Checked=saved.Pinned;TopMost=pin.Checked;streamingEnabled=saved.StreamingEnabled;}catch{}
  }
  SyncSizeFields();
  windowWidth.ValueChanged+=(_,_)=>ApplyWindowSize();windowHeight.ValueChanged+=(_,_)=>ApplyWindowSize();
  ClientSizeChanged+=(_,_)=>{SyncSizeFields();SaveSettings();};
  fps.Enabled=!unlimited.Checked;unlimited.CheckedChanged+=(_,_)=>fps.Enabled=!unlimited.Checked;pin.CheckedChanged+=(_,_)=>TopMost=pin.Checked;
  // A user change of grid stops the feed with dismissal and refills the cameras; populating skips
  // this when the code changes the selection.
  grid.SelectedIndexChanged+=(_,_)=>{if(!populating){StopFeed(true);PopulateCameras();}};
  camera.SelectedIndexChanged+=(_,_)=>{if(!populating)StopFeed(true);};
  start.Click+=(_,_)=>StartFeed();stop.Click+=(_,_)=>StopFeed(true);
  timer.Tick+=(_,_)=>Poll();frameTimer.Tick+=(_,_)=>ReadFrame();
  if(!preview)
  {
   if(streamingEnabled)
   {timer.Start();frameTimer.Start();}
   else SetStreamingEnabled(false);
  }
  start.Click+=(_,_)=>{if(request.Enabled)
  {
   Show();Activate();
  }};
  // Closing only stops and hides the form unless Dispose has set shuttingDown.
  FormClosing+=(_,e)=>{StopFeed(true);SaveSettings();if(!shuttingDown){e.Cancel=true;Hide();}};
  if(preview){state=new(){Session=new('a',32),Utc=DateTime.UtcNow,Supported=true,Cameras=[new(){Id=1,Name="Носовая камера",Grid="Торпеда",Available=true}]};Populate();status.Text="Независимый вид · прототип · основной вид игры не переключается";}
 }
 private void SyncSizeFields()
 {syncingSize=true;try{windowWidth.Value=Math.Clamp(ClientSize.Width,200,7680);windowHeight.Value=Math.Clamp(ClientSize.Height,120,4320);}finally{syncingSize=false;}}
 private void ApplyWindowSize()
 {if(syncingSize)return;ClientSize=new((int)windowWidth.Value,(int)windowHeight.Value);SaveSettings();}
 private void SaveSettings()
 {if(!preview)try{Files.Write("camera-window",new CameraWindowSettings{Width=ClientSize.Width,Height=ClientSize.Height,Fps=(int)fps.Value,
   Unlimited=unlimited.Checked,HideOwnGrid=hideOwnGrid.Checked,Pinned=pin.Checked,StreamingEnabled=streamingEnabled});}catch{}}
 /// <summary>
 /// shuttingDown is set first so the FormClosing handler lets the close go through and this cleanup
 /// runs once. SettingsPanel is disposed here because it is never added to this form's Controls.
 /// </summary>
 protected override void Dispose(bool disposing)
 {if(disposing&&!shuttingDown){shuttingDown=true;timer.Stop();frameTimer.Stop();StopFeed(true);SaveSettings();timer.Dispose();frameTimer.Dispose();SettingsPanel.Dispose();}base.Dispose(disposing);}
 [DllImport("user32.dll")]
 private static extern bool ReleaseCapture();

 [DllImport("user32.dll")]
 private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

 protected override void WndProc(ref Message m)
 {
  base.WndProc(ref m);
  // Only messages 0x84 whose base result is 1 are changed; all others keep the base result.
  if(m.Msg != 0x84 || (int)m.Result != 1)
   return;
  // lParam packs screen X in the low 16 bits and Y in the next 16, read as signed shorts.
  long coordinates = m.LParam.ToInt64();
  Point point = PointToClient(new((short)coordinates, (short)(coordinates >> 16)));
  bool left = point.X < 6,
   right = point.X >= ClientSize.Width - 6,
   top = point.Y < 6,
   bottom = point.Y >= ClientSize.Height - 6;
  // Each 6-pixel border strip and corner gets its own code. For example, the point (3,3) is both
  // top and left and returns 13, and the interior stays 1.
  int result = top
   ? left ? 13 : right ? 14 : 12
   : bottom ? left ? 16 : right ? 17 : 15
   : left ? 10 : right ? 11 : 1;
  m.Result = (IntPtr)result;
 }

 protected override bool ShowWithoutActivation=>true;
 public void OpenLaunched()
 {if(!streamingEnabled)SetStreamingEnabled(true);Poll();if(request.Enabled)Show();else status.Text="Окно откроется автоматически после запуска ракеты с доступной камерой";}
 private void StartFeed()
 {if(!streamingEnabled)SetStreamingEnabled(true);if(state is null || !state.Supported || Math.Abs((DateTime.UtcNow-state.Utc).TotalSeconds)>=3){status.Text="Нет свежей связи с плагином камеры";return;}
  if(camera.SelectedItem is not CameraInfo selected||!selected.Available||selected.FlightId.Length!=32){status.Text="Экран доступен только для уже запущенной ракеты с работающей камерой";return;}
  BeginFeed(selected);
 }
 private void BeginFeed(CameraInfo selected)
 {
  if(!streamingEnabled)return;
  autoFollow.Resume(selected.FlightId);
  ClearImage();startedAt=DateTime.UtcNow;
  // Each feed gets a fresh 32-hex-digit Id from Guid "N" formatting.
  request=new(){Session=state!.Session,Id=Guid.NewGuid().ToString("N"),CameraId=selected.Id,FlightId=selected.FlightId,
   Enabled=true,Fps=SelectedFps,HideOwnGrid=hideOwnGrid.Checked,Utc=startedAt};
  Renew();status.Text="Ожидание первого кадра…";
  // populating stops the selection handlers from calling StopFeed on the feed that was just
  // started.
  populating=true;try{grid.SelectedItem=selected.Grid;PopulateCameras();camera.SelectedItem=camera.Items.Cast<CameraInfo>().FirstOrDefault(c=>c.Id==selected.Id);}finally{populating=false;}
  Show();
 }
 /// <summary>
 /// Only an active request is passed to autoFollow.Dismiss, and only when dismiss is true. Clearing
 /// the image and hiding happen even with no feed.
 /// </summary>
 private void StopFeed(bool dismiss=true){if(request.Enabled){if(dismiss)autoFollow.Dismiss(request.FlightId);request.Enabled=false;if(!preview)try{Files.Write("camera-request",request);}catch{}}ClearImage();Hide();status.Text="Ожидание запуска ракеты с камерой";}
 /// <summary>
 /// Runs on every poll, so Utc stays fresh and fps or hide-grid changes reach the game within one
 /// tick.
 /// </summary>
 private void Renew(){request.Utc=DateTime.UtcNow;request.Fps=SelectedFps;request.HideOwnGrid=hideOwnGrid.Checked;Files.Write("camera-request",request);}
 private void Poll()
 {
  if(!streamingEnabled)return;
  try
  {
   var next=Files.Read<CameraStatus>("camera-status");
   // Status more than 3 seconds off the current time closes the feed with dismissal.
   if(Math.Abs((DateTime.UtcNow-next.Utc).TotalSeconds)>=3){StopFeed();status.Text="Связь с игрой потеряна — экран закрыт";return;}
   // A new game session drops the feed without dismissing it; the lists are then rebuilt from the
   // new status.
   if(request.Enabled&&next.Session!=request.Session)StopFeed(false);state=next;Populate();
   if(request.Enabled&&(!next.Supported||!next.Cameras.Any(c=>c.Id==request.CameraId&&c.FlightId==request.FlightId&&c.Available)))StopFeed();
   // Choose receives the current camera Id, or 0 when no feed is active. A different pick restarts
   // the feed on that camera.
   var automatic=autoFollow.Choose(next,DateTime.UtcNow,request.Enabled?request.CameraId:0);
   if(automatic is not null&&(!request.Enabled||request.CameraId!=automatic.Id||request.FlightId!=automatic.FlightId))
   {StopFeed(false);BeginFeed(automatic);}
   if(!request.Enabled){status.Text="Ожидание запуска ракеты с камерой";return;}
   Renew();status.Text=next.Message;
  }
  catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
  {StopFeed();status.Text="Связь потеряна — экран закрыт: "+ex.Message;}
 }
 private void CheckFrameLoss()
 {if(CameraAutoFollow.FrameTimedOut(startedAt,shownFrame,DateTime.UtcNow)){StopFeed();status.Text="Нет свежего изображения — экран закрыт";}}
 private void ReadFrame()
 {
  if(!streamingEnabled||!request.Enabled)return;
  try
  {
   var time=File.GetLastWriteTimeUtc(CameraFrame.PathAt(Files.Folder));
   // Comparing the file's write time first avoids reading an unchanged frame every 15 ms.
   if(time==fileStamp){CheckFrameLoss();return;}
   // An IOException while reading counts as no new frame rather than a failure.
   CameraFrame frame;try{frame=CameraFrame.Read(Files.Folder);}catch(IOException){CheckFrameLoss();return;}
   if(!frame.Matches(request,DateTime.UtcNow)){CheckFrameLoss();return;}
   // fileStamp stays unchanged here, so the same file is compared again next tick.
   if(frame.Utc==shownFrame)return;
   var bitmap=new Bitmap(frame.Width,frame.Height,PixelFormat.Format32bppArgb);
   try{var data=bitmap.LockBits(new(0,0,frame.Width,frame.Height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
    // Rows are copied one at a time because the bitmap's Stride can exceed Width*4 while the
    // source rows are packed; a width of 3 copies 12 bytes per row.
    try{for(int y=0;y<frame.Height;y++)Marshal.Copy(frame.Bgra,y*frame.Width*4,IntPtr.Add(data.Scan0,y*data.Stride),frame.Width*4);}
    finally{bitmap.UnlockBits(data);}
    var old=image.Image;image.Image=bitmap;old?.Dispose();shownFrame=frame.Utc;
   }catch{bitmap.Dispose();throw;}
   // Updated only after the bitmap is shown, so a failed frame is retried.
   fileStamp=time;
  }
  catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
  {StopFeed();status.Text="Нет видеопотока — экран закрыт: "+ex.Message;}
 }
 private void Populate()
 {
  // Lists are left alone while either dropdown is open.
  if(grid.DroppedDown || camera.DroppedDown)return;
  var before=grid.SelectedItem as string;
  var gridNames=state!.Cameras.Select(c=>c.Grid).Distinct().OrderBy(n=>n).ToArray();
  // The grid list is rebuilt only when the sorted distinct names differ; the previous grid is kept
  // if still present, otherwise the first one is selected.
  if(!grid.Items.Cast<string>().SequenceEqual(gridNames))
  {
   populating=true;
   try{
    grid.Items.Clear();grid.Items.AddRange(gridNames);grid.SelectedItem=before;
    if(grid.SelectedIndex<0&&grid.Items.Count>0)grid.SelectedIndex=0;
   }finally{populating=false;}
  }
  PopulateCameras();
 }
 private void PopulateCameras()
 {
  if(state is null || camera.DroppedDown)return;
  var cameras=state.Cameras.Where(c=>c.Grid==grid.SelectedItem as string).OrderBy(c=>c.Name).ToArray();
  // An identical camera list (same Id, Name, Available and FlightId in order) is left untouched,
  // so the selection does not change.
  if(camera.Items.Count==cameras.Length && camera.Items.Cast<CameraInfo>().Zip(cameras).All(pair=>
   pair.First.Id==pair.Second.Id && pair.First.Name==pair.Second.Name && pair.First.Available==pair.Second.Available && pair.First.FlightId==pair.Second.FlightId))
  {
   return;
  }
  // The previous populating value is restored rather than cleared, because BeginFeed calls this
  // with populating already set. Selection falls back from the same Id to the first available
  // camera, then to the first camera.
  long selected=(camera.SelectedItem as CameraInfo)?.Id??0;bool oldPopulating=populating;populating=true;
  try{camera.Items.Clear();camera.Items.AddRange(cameras);camera.SelectedItem=cameras.FirstOrDefault(c=>c.Id==selected)??cameras.FirstOrDefault(c=>c.Available)??cameras.FirstOrDefault();}finally{populating=oldPopulating;}
 }
 /// <summary>
 /// Resetting fileStamp and shownFrame makes the next frame file be read even if its write time
 /// matches the last one.
 /// </summary>
 private void ClearImage(){var old=image.Image;image.Image=null;old?.Dispose();shownFrame=fileStamp=default;}
}
