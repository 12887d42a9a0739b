/*
 * Runs a one-window uninstall wizard that draws each page by hand onto a single Canvas and, at the
 * end, starts the real uninstaller with elevation and animates its progress. Once the window has
 * rendered, it looks up the stored account. That state sets the audience value, picks which offer
 * page appears and decides whether claim buttons are enabled. Show is the single way to change
 * pages: it clears the canvas, increments navigationRevision, rebuilds the requested page and
 * reapplies claim availability. Async handlers compare the revision they captured to tell whether
 * the user has moved on. Network and uninstall work runs on the thread pool while retentionBusy or
 * reportBusy is set, and these flags also cancel window closing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace LormeTia {
 /// <summary>
 /// All wizard state lives in instance fields that survive page rebuilds: survey reasons, free
 /// text, feedback tags, account state and uninstall progress. Each page method only reads these
 /// fields and adds new elements to the canvas. The class depends on named elements and styles in
 /// its window: Body, Logo, TitleBar, Close, Minimize, Link, PromptCheckbox and FeedbackTag.
 /// </summary>
 internal sealed class UninstallerController {
  /// <summary>
  /// Reads one key from an INI-format file into the buffer and falls back to the given default. The
  /// progress poll uses it to read the step the uninstaller writes into its progress file.
  /// </summary>
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
  private static extern uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, uint size, string file);
  /// <summary>
  /// page names the page currently built and starts as home. navigationRevision goes up on each
  /// Show, so async work can detect navigation. audience is 1 until the account loads and becomes
  /// -1 when the lookup returns no state. progress is the whole-number percent shown in the
  /// progress view.
  /// </summary>
  private readonly Window window; private readonly Canvas body; private string suggestion="", page="home"; private int navigationRevision; private bool retentionBusy; private readonly RetentionApi retentionApi=new RetentionApi(); private string accountPhone; private RetentionState accountState; private readonly DispatcherTimer timer=new DispatcherTimer(); private string resultTitle="", resultDescription=""; private int audience=1, progress; private bool suppressPrompt; private bool reportBusy;
  /// <summary>
  /// Both hold SubmissionKey strings. submittedFeedback is set only after a successful submit.
  /// attemptedUninstallReport is set before the background report is sent and is cleared again if
  /// that report fails.
  /// </summary>
  private string submittedFeedback; private string attemptedUninstallReport;
  /// <summary>
  /// uninstallStage is read from the progress file and capped at 3; it is set to 4 only at the end.
  /// displayedProgress is the eased value drawn on screen. progressMinimum is a floor the display
  /// catches up to quickly, and progressTarget is a ceiling it creeps toward. remainingMilestones
  /// lists install files whose deletion counts as progress.
  /// </summary>
  private string uninstallerPath; private string uninstallProgressFile; private int uninstallStage; private double displayedProgress, progressTarget, progressMinimum; private bool uninstallFinished; private DateTime lastProgressTick, nextProgressPoll; private List<string> remainingMilestones=new List<string>(); private int initialMilestones;
  /// <summary>
  /// clientDataRoot defaults to a folder under the local application data directory; the fifth
  /// positional launch argument can replace it. reasons holds the survey choices, and Survey reads
  /// it to redraw checked cards after navigation.
  /// </summary>
  private string clientVersion=string.Empty; private string clientDataRoot=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DClaude"); private readonly HashSet<string> reasons=new HashSet<string>();
  /// <summary>
  /// Queries the account once the window is shown, and again from the retry or claim-failure
  /// buttons. retentionBusy keeps two lookups from overlapping.
  /// </summary>
  private async void LoadAccount(){
   if(retentionBusy) return; retentionBusy=true; ShowAccountMessage("正在查询账户状态…",false);
   // Reading the phone and calling the service both run off the UI thread. Fields are assigned
   // only after both succeed, so a failure leaves the earlier account state in place. A null state
   // gives audience -1, and Show later sends reward navigation to confirm.
   try { string storedPhone=await Task.Run(ReadPhone); RetentionState fetchedAccount=await Task.Run(()=>retentionApi.Query(storedPhone)); accountPhone=storedPhone; accountState=fetchedAccount; audience=accountState==null?-1:accountState.Audience; Show("home"); }
   catch(Exception exception){ ShowAccountMessage(exception.Message,true); }
   finally { retentionBusy=false; }
  }
  /// <summary>
  /// Replaces the whole canvas with a status or error page. When retry is true it adds a re-query
  /// button and a link that skips straight to the survey. The button is passed x 44 and y 512, and
  /// Button keeps it on the left edge.
  /// </summary>
  private void ShowAccountMessage(string message,bool retry){ body.Children.Clear(); Title("卸载 TaldaNo","","",48,70,850,32,"#0B1E3C"); Copy(message,48,145,850,16,"#7384A0"); if(retry){ Button("重新查询",44,512,180,55,LoadAccount,"blue"); ArrowLink("跳过挽留",820,535,()=>Show("survey"),false); } }
  /// <summary>
  /// ConfigureUninstallPath runs first, so uninstallerPath, clientVersion and clientDataRoot hold
  /// the argument values before any page or account lookup reads them.
  /// </summary>
  internal UninstallerController(Window window,string[] args){
   this.window=window; ConfigureUninstallPath(args); window.Title="TaldaNo 卸载向导"; body=Find<Canvas>("Body");
   using(System.IO.Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico")){
    // An icon resource can hold several frame sizes. The loop keeps the widest frame so the logo
    // and window icon scale down from the sharpest image.
    BitmapDecoder frames=BitmapDecoder.Create(icon,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad); BitmapFrame source=frames.Frames[0];
    foreach(BitmapFrame frame in frames.Frames) if(frame.PixelWidth>source.PixelWidth) source=frame;
    Image logo=Find<Image>("Logo"); logo.Source=source; logo.UseLayoutRounding=true; logo.SnapsToDevicePixels=true;
    RenderOptions.SetBitmapScalingMode(logo,BitmapScalingMode.HighQuality); window.Icon=source;
   }
   // Walks up the visual tree from the clicked element and skips DragMove when the click started
   // inside any Button. Without this, the close and minimize buttons would start a drag instead of
   // clicking.
   Find<Border>("TitleBar").MouseLeftButtonDown+=(sender,e)=>{ for(DependencyObject origin=e.OriginalSource as DependencyObject;origin!=null;origin=VisualTreeHelper.GetParent(origin)) if(origin is Button) return; window.DragMove(); }; Find<Button>("Close").Click+=(sender,e)=>window.Close();
   Find<Button>("Minimize").Click+=(sender,e)=>window.WindowState=WindowState.Minimized;
   // The account lookup waits for ContentRendered so its loading message draws inside a visible
   // window. Closing the window stops the timer so progress ticks do not run against a closed
   // window.
   window.Closed+=(sender,e)=>timer.Stop(); window.ContentRendered+=(sender,e)=>LoadAccount();
  }
  /// <summary>
  /// Looks up an element named in the window's markup and casts it to the requested type.
  /// </summary>
  private T Find<T>(string name) where T:FrameworkElement { return (T)window.FindName(name); }
  /// <summary>
  /// Parses a color string such as "#0B1E3C" into a new brush on each call. Colors with eight hex
  /// digits carry alpha first.
  /// </summary>
  private static Brush Brush(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }
  /// <summary>
  /// A 90-degree LinearGradientBrush runs from top to bottom, so top is the upper color.
  /// </summary>
  private static LinearGradientBrush Gradient(string top,string bottom) { return new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),(Color)ColorConverter.ConvertFromString(bottom),90); }
  /// <summary>
  /// A width or height of zero or less leaves that dimension unset, so the element sizes to its
  /// content. Copy and Title rely on this, passing height 0.
  /// </summary>
  private void Put(FrameworkElement element,double x,double y,double width,double height){Canvas.SetLeft(element,x);Canvas.SetTop(element,y);if(width>0)element.Width=width;if(height>0)element.Height=height;body.Children.Add(element);}
  /// <summary>
  /// The line height is 1.45 times the font size. For example, size 16 gives a 23.2 pixel line, and
  /// wrapped text keeps that spacing.
  /// </summary>
  private static TextBlock Label(string text,double size,string color){return new TextBlock{Text=text,FontSize=size,Foreground=Brush(color),TextWrapping=TextWrapping.Wrap,LineHeight=size*1.45};}
  private TextBlock Copy(string text,double x,double y,double width,double size,string color){TextBlock item=Label(text,size,color);Put(item,x,y,width,0);return item;}
  /// <summary>
  /// Builds three runs so only the middle part takes the accent color. The first and last runs keep
  /// the dark title color, and the line height is tightened to 1.28 times the size.
  /// </summary>
  private TextBlock Title(string first,string highlight,string last,double x,double y,double width,double size,string color){
   TextBlock title=Label("",size,"#0B1E3C");title.FontWeight=FontWeights.ExtraBold;title.LineHeight=size*1.28;title.Inlines.Add(new Run(first));title.Inlines.Add(new Run(highlight){Foreground=Brush(color)});title.Inlines.Add(new Run(last));Put(title,x,y,width,0);return title;
  }
  /// <summary>
  /// Draws a quadratic curve from (0,6) through a control point at (width/2,-4) to (width,6).
  /// Numbers are formatted with InvariantCulture so cultures with a decimal comma still produce
  /// valid geometry text. Width 180 gives "M 0,6 Q 90,-4 180,6".
  /// </summary>
  private void Underline(double x,double y,double width){var path=new Path{Data=Geometry.Parse("M 0,6 Q "+(width/2).ToString(CultureInfo.InvariantCulture)+",-4 "+width.ToString(CultureInfo.InvariantCulture)+",6"),Stroke=Brush("#FFCB08"),StrokeThickness=5,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};Put(path,x,y,width,12);}
  private Border Panel(double x,double y,double width,double height,string background,string border){var item=new Border{Background=Brush(background),BorderBrush=Brush(border),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8)};Put(item,x,y,width,height);return item;}
  private readonly Dictionary<string,BitmapSource> images=new Dictionary<string,BitmapSource>();
  /// <summary>
  /// Decodes each named PNG resource once and caches it by name. OnLoad caching and Freeze let the
  /// stream be disposed and the bitmap be shared across pages. A missing resource throws instead of
  /// drawing nothing. The image is placed on the body and ignores hit tests, so clicks pass through
  /// to controls beneath.
  /// </summary>
  private Image Illustration(string name,double x,double y,double width,double height){BitmapSource source;if(!images.TryGetValue(name,out source)){using(System.IO.Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name+".png")){if(stream==null)throw new InvalidOperationException("Missing illustration: "+name);BitmapImage image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();source=image;images.Add(name,source);}}Image item=new Image{Source=source,Stretch=Stretch.Uniform,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(item,BitmapScalingMode.HighQuality);Put(item,x,y,width,height);return item;}
  /// <summary>
  /// Themes other than the listed names fall back to the blue gradient. The link theme takes the
  /// window's Link style and a smaller font.
  /// </summary>
  private Button Button(string text,double x,double y,double width,double height,Action action,string theme){
   var button=new Button{Content=text,FontSize=18,FontWeight=FontWeights.SemiBold,HorizontalContentAlignment=HorizontalAlignment.Center};
   if(theme=="link"){button.Style=(Style)window.FindResource("Link");button.FontSize=14;}
   else if(theme=="gold"){button.Background=Gradient("#FFE396","#FFD06A");button.BorderThickness=new Thickness(0);button.Foreground=Brush("#782D08");}
   else if(theme=="green"){button.Background=Gradient("#48B78E","#2EAA7A");button.BorderThickness=new Thickness(0);button.Foreground=Brushes.White;}
   else if(theme=="mint"){button.Background=Brush("#DFF4EC");button.BorderThickness=new Thickness(0);button.Foreground=Brush("#0B634A");}
   else if(theme=="soft"){button.Background=Brush("#E4EFFE");button.BorderThickness=new Thickness(0);button.Foreground=Brush("#187BD8");}
   else if(theme=="purple"){button.Background=Gradient("#DAD0FF","#AD93FF");button.BorderThickness=new Thickness(0);button.Foreground=Brush("#6440CF");}
   else{button.Background=Gradient("#1896FF","#087BFA");button.BorderThickness=new Thickness(0);button.Foreground=Brushes.White;}
   // Any button whose text contains the continue-using phrase loses the caller's text, decoration
   // and arrows. Its content becomes a fixed label plus an arrow path whose fill is bound to the
   // button's Foreground, so later Foreground changes recolor the arrow too.
   if(text.Contains("继续使用 TaldaNo")){
    StackPanel content=new StackPanel{Orientation=Orientation.Horizontal};content.Children.Add(new TextBlock{Text="✦  继续使用 TaldaNo",VerticalAlignment=VerticalAlignment.Center});
    Path arrow=new Path{Data=Geometry.Parse("M1,2 L23,10 L1,19 L6,11 L16,10 L6,9 Z"),Width=21,Height=19,Stretch=Stretch.Uniform,Margin=new Thickness(13,0,0,0),VerticalAlignment=VerticalAlignment.Center};
    arrow.SetBinding(Shape.FillProperty,new System.Windows.Data.Binding("Foreground"){Source=button});content.Children.Add(arrow);button.Content=content;
   }
   // Buttons at y 500 or lower on the page, other than links, are pinned to a side: x below 400
   // becomes 44, and anything else becomes 954 minus the width. Width 307 passed at 647 lands at
   // 647. Width 280 passed at 30 becomes 44.
   if(y>=500&&theme!="link")x=x<400?44:954-width;
   // The continue button's side comes from the page, not from the caller. It goes left (44) on
   // reward pages and on detail topics 0, 1, 5 and 6, and to the right edge elsewhere. This rule
   // applies at any y, and the bottom back link in Detail is placed on the opposite side using the
   // same topic list.
   if(text.Contains("继续使用 TaldaNo"))x=page=="reward"||(page=="detail"&&(detailIndex==0||detailIndex==1||detailIndex==5||detailIndex==6))?44:954-width;
   // Put adds the button to the body. The click handler calls the delegate captured at build time.
   button.Click+=(s,e)=>action();Put(button,x,y,width,height);return button;
  }
  /// <summary>
  /// primary, secondary and claimButton point at the current page's buttons. Show resets them to
  /// null before each rebuild. ApplyClaimAvailability checks claimButton, so a stale reference from
  /// an older page is never changed.
  /// </summary>
  private Button primary;private Button secondary;private Button claimButton;private TextBlock progressValue,progressLabel;private Border progressFill;private readonly List<TextBlock> progressSteps=new List<TextBlock>();private readonly List<Button> surveyButtons=new List<Button>();private void MainButton(string text,double x,double y,double width,Action action,string theme){primary=Button(text,x,y,width,60,action,theme);}
  /// <summary>
  /// The link is measured with unlimited space to get its natural size, and that size is used for
  /// placement. A left link is shifted 18 pixels to make room for the chevron and is tagged
  /// "back-navigation", which LockReportPage keeps enabled. The chevron is centered vertically on
  /// the text: a 20 pixel link at y 14 puts the 14 pixel chevron at y 17.
  /// </summary>
  private Button ArrowLink(string caption,double x,double y,Action action,bool left){var link=new Button{Content=caption,Style=(Style)window.FindResource("Link"),FontSize=12,Padding=new Thickness(0),MinWidth=0,MinHeight=0};if(left)link.Tag="back-navigation";link.Measure(new System.Windows.Size(double.PositiveInfinity,double.PositiveInfinity));double width=link.DesiredSize.Width;Put(link,x+(left?18:0),y,width,link.DesiredSize.Height);link.Click+=(sender,e)=>action();Path chevron=new Path{Data=Geometry.Parse(left?"M8,1 L2,7 L8,13":"M2,1 L8,7 L2,13"),Stroke=Brush("#6B7D96"),StrokeThickness=1.5,Stretch=Stretch.None,IsHitTestVisible=false,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};Put(chevron,left?x:x+width+8,y+(link.DesiredSize.Height-14)/2,10,14);return link;}
  /// <summary>
  /// Every page-top back link sits at the same top-left spot and only differs in its target page.
  /// </summary>
  private void Back(string target){ArrowLink("返回上一页",44,14,()=>Show(target),true);}
  /// <summary>
  /// selectedModel is -1, meaning none selected. feedback and feedbackTags hold the feedback page's
  /// input across rebuilds. The button lists are cleared by the page that refills them.
  /// </summary>
  private int selectedModel=-1; private string feedback=""; private readonly HashSet<string> feedbackTags=new HashSet<string>();private readonly List<Button> modelButtons=new List<Button>();private readonly List<Button> detailCards=new List<Button>();private readonly List<Button> tagButtons=new List<Button>();
  private TextBox feedbackInput;private TextBlock feedbackStatus;private Grid detailOverlay;
  private readonly string[] modelNames={"Qwen3.8 Flash 0901","Qwen3.7 Plus","Qwen3.8 Max","Kimi 2.5","Kimi K2.7 code","Deepseek v4 flash","Deepseek v4 flash 0731","MiniMax M2.5"};
  private readonly string[] featureNames={"写作助手","图片创作","PPT 制作","编程开发","电脑优化","金融分析","视频生成","定时任务"};
  private readonly string[] featureSymbols={"▤","▧","P","</>","▣","↗","▷","◷"};
  private readonly string[] featureExamples={"写一份工作总结\n生成一篇小红书笔记\n帮我润色一段文字","画一张产品宣传图\n生成一张朋友圈配图\n帮我设计一个海报","帮我做一份项目汇报 PPT\n生成一份工作述职 PPT\n把这段内容做成 PPT","帮我写一个 Python 脚本\n解释这段代码的意思\n帮我修复这个报错","电脑运行很慢怎么办\n帮我清理系统垃圾\n教我如何设置高性能模式","解释一份财务报表\n解读最新的财经新闻\n帮我做一份行业分析报告","生成一个 5 秒的产品视频\n做一个短视频脚本\n把这张图做成动态视频","每天早上帮我总结新闻\n定时整理我的文件\n定时提醒我做重要的事"};
  /// <summary>
  /// Draws a one-pixel divider across the canvas at y 484 when asked.
  /// </summary>
  private void Footer(bool line) { if(line) Put(new Border{Background=Brush("#EDF2F7")},0,484,998,1); }
  /// <summary>
  /// Choosing to keep the application just closes the wizard; nothing is uninstalled.
  /// </summary>
  private void Keep() { window.Close(); }
  private void Claim() { ClaimLive(); }
  /// <summary>
  /// Claims the offered reward while the page is covered by a status overlay. Every existing
  /// element is disabled first, and window closing is cancelled until retentionBusy clears. On
  /// failure the overlay shows the message, accountState is cleared so stale claim flags cannot be
  /// reused, and a close button is added. When that button is clicked after this method ends, it
  /// reloads the account while the state is still null, or else re-enables the page and reapplies
  /// claim availability.
  /// </summary>
  private async void ClaimLive() {
   // The guard needs an account that reports CanClaim, so a missing or used-up account does
   // nothing. retentionBusy blocks a second claim while one is running.
   if(retentionBusy||accountState==null||!accountState.CanClaim) return; retentionBusy=true;
   // audience 0 claims the token reward; any other audience claims the cash reward. This matches
   // the token and cash variants chosen in BenefitReward and TokenDetail.
   string rewardType=audience==0?"token_5":"cash_3";
   Border overlay=new Border{Background=Brush("#F4FAFF"),BorderBrush=Brush("#C6DDF2"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(22)};
   StackPanel content=new StackPanel();TextBlock status=Label("正在领取，请稍候…",16,"#275B85");content.Children.Add(status);overlay.Child=content;
   // The overlay is added after the loop, so it stays enabled while everything beneath it is
   // disabled.
   foreach(UIElement child in body.Children) child.IsEnabled=false;Put(overlay,195,205,608,150);window.Closing+=PreventClaimClose;
   try{
    try{
     // After the server accepts, the matching local flag is cleared right away, so
     // ApplyClaimAvailability on later pages shows that reward as already used.
     Dictionary<string,object> result=await Task.Run(()=>retentionApi.Claim(accountPhone,rewardType)); if(rewardType=="token_5") accountState.CanClaimToken=false; else accountState.CanClaimCash=false;
     string reminderWarning=null;
     // Failure to save the local receipt does not undo the claim. It only replaces the result
     // description with a warning.
     try{await Task.Run(()=>TokenRewardReceipt.Save(clientDataRoot,accountPhone,rewardType));}catch(Exception){reminderWarning="奖励已领取，但本机提醒记录保存失败，请返回 TaldaNo 查看账户。";}
     object message;
     // The result title uses the server's "message" value when it has non-blank text, and
     // otherwise a default success title. Result later picks its illustration from words in this
     // title.
     resultTitle=result.TryGetValue("message",out message)&&!string.IsNullOrWhiteSpace(Convert.ToString(message))?Convert.ToString(message):"领取成功"; resultDescription=reminderWarning??"请返回 TaldaNo 查看奖励记录和到账状态。";
     Show("result");
    }
    catch(Exception exception){accountState=null;status.Text=exception.Message;Button close=new Button{Content="知道了",FontSize=14,Height=38,Width=110,Margin=new Thickness(0,12,0,0)};close.Click+=(sender,e)=>{if(accountState==null)LoadAccount();else{body.Children.Remove(overlay);foreach(UIElement child in body.Children)child.IsEnabled=true;ApplyClaimAvailability();}};content.Children.Add(close);}
   }
   finally{retentionBusy=false;window.Closing-=PreventClaimClose;}
  }
  /// <summary>
  /// Cancels any close request while a claim is running. The handler is attached and removed around
  /// each claim.
  /// </summary>
  private void PreventClaimClose(object sender,CancelEventArgs args){args.Cancel=retentionBusy;}
  /// <summary>
  /// Runs on every 16 ms timer tick during the uninstall. It eases displayedProgress toward
  /// progressTarget, staying between the floor set by real signals and the ceiling, and does
  /// nothing once the page has changed.
  /// </summary>
  private void AdvanceRealProgress(object sender,EventArgs args){
   if(page!="progress") return;
   // The time since the last tick is clamped to between 1 ms and 100 ms. After a UI stall of
   // several seconds, the bar advances as if only 0.1 s had passed instead of jumping.
   DateTime now=DateTime.UtcNow;double elapsed=Math.Max(0.001,Math.Min(0.1,(now-lastProgressTick).TotalSeconds));lastProgressTick=now;
   // The progress file and install folder are checked at most every 100 ms, and not at all after
   // the uninstaller has finished. This keeps file access off most 16 ms ticks.
   if(!uninstallFinished&&now>=nextProgressPoll){
    nextProgressPoll=now.AddMilliseconds(100);
    try{
     // The uninstaller reports its step under the [progress] section. An absent file or key reads
     // as "0".
     StringBuilder value=new StringBuilder(32);GetPrivateProfileString("progress","step","0",value,32,uninstallProgressFile);
     // The stage can only go up and is capped at 3, so an older or garbled value cannot move the
     // bar back. A non-numeric value is ignored.
     int step;if(int.TryParse(value.ToString(),out step))uninstallStage=Math.Max(uninstallStage,Math.Min(3,step));
     // Stage 1 (started) raises the floor to 3 and the ceiling to 80. Stage 2 raises the floor to
     // 12. Stage 3 sets both to 95, so the display settles at 95 until the run is confirmed
     // finished.
     if(uninstallStage>=1){progressMinimum=Math.Max(progressMinimum,3);progressTarget=Math.Max(progressTarget,80);}
     if(uninstallStage>=2)progressMinimum=Math.Max(progressMinimum,12);
     if(uninstallStage>=3){progressMinimum=Math.Max(progressMinimum,95);progressTarget=95;}
     // Each install file that has disappeared since the run began counts as progress. With 10
     // files at the start and 4 removed, reached is 5 + floor(90 × 4 / 10) = 41. The floor rises
     // to 41 and the ceiling to at least min(95, 55).
     if(initialMilestones>0){
      remainingMilestones.RemoveAll(candidate=>!System.IO.File.Exists(candidate));
      int removed=initialMilestones-remainingMilestones.Count;
      if(removed>0){int reached=5+(int)Math.Floor(90D*removed/initialMilestones);progressMinimum=Math.Max(progressMinimum,reached);progressTarget=Math.Max(progressTarget,Math.Min(95,reached+14));}
     }
    }catch{}
   }
   // Nothing moves once the display has reached the ceiling.
   if(displayedProgress<progressTarget){
    double goal=uninstallFinished?progressTarget:progressMinimum;
    // Below the floor, or after finishing, the display closes a share of the gap that grows with
    // elapsed time, with a minimum speed of 8.34 or 13.34 points per second. At 10 with a floor of
    // 41 and a 16 ms tick: 31 × (1 − 0.85^0.267) ≈ 1.31, which beats 0.13. Between floor and
    // ceiling it creeps at a steady 8.64 points per second.
    double advance=uninstallFinished||displayedProgress<progressMinimum?Math.Max((uninstallFinished?13.34:8.34)*elapsed,(goal-displayedProgress)*(1-Math.Pow(uninstallFinished?0.9:0.85,elapsed/0.06))):8.64*elapsed;
    // The clamp stops the step at the floor while catching up, or at the ceiling otherwise.
    // Finishing sets both to 100, so the bar lands exactly on 100, which BeginRealUninstall waits
    // for.
    displayedProgress=Math.Min(uninstallFinished?progressTarget:displayedProgress<progressMinimum?progressMinimum:progressTarget,displayedProgress+advance);
   }
   // The shown percent is rounded down, so 99.9 displays as 99 until the value reaches 100.
   progress=(int)Math.Floor(displayedProgress);UpdateProgress();
  }
  /// <summary>
  /// Applies only to pages whose claimButton claims a reward. The balance page for audience 2
  /// reuses claimButton as a keep button and is skipped. Without a claimable account the button is
  /// disabled, and its content is replaced by a notice that nothing can be claimed. While a claim
  /// is running, it is also disabled.
  /// </summary>
  private void ApplyClaimAvailability(){if(claimButton!=null&&audience!=2){bool available=accountState!=null&&accountState.CanClaim;claimButton.IsEnabled=available&&!retentionBusy;if(!available)claimButton.Content="当前暂无可领取奖励";}}
  /// <summary>
  /// The single navigation entry point. It redirects some targets, then clears and rebuilds the
  /// canvas for the named page.
  /// </summary>
  private void Show(string target) {
   // && binds tighter than ||, so reward becomes confirm when there is no account, or when the
   // account is recharged and its balance is zero or less. A recharged account with balance 12
   // still sees the reward page.
   if((target=="reward") && (accountState==null || accountState.IsRecharged && accountState.Balance<=0)) target="confirm";
   // The progress page is not built here. BeginRealUninstall checks the uninstaller first, can
   // show an error overlay over the current page, and switches pages itself without changing
   // navigationRevision.
   if(target=="progress") { BeginRealUninstall(); return; }
   // Incrementing the revision tells pending feedback or uninstall handlers that their page is
   // gone. Stopping the timer halts progress ticks when leaving the progress view.
   navigationRevision++;timer.Stop();
   // The button references are cleared before the rebuild so ApplyClaimAvailability sees only the
   // new page's claim button.
   page=target;body.Children.Clear();primary=null;secondary=null;claimButton=null;
   if(page=="home") Home();
   else if(page=="survey") Survey();
   else if(page=="reward") Reward();
   else if(page=="confirm") Confirm();
   else if(page=="progress") Progress();
   else if(page=="complete") Complete();
   else if(page=="result") Result();
   else if(page=="detail") Detail();
   // Runs after every page build, so a claim button is disabled as soon as it appears when no
   // reward is available.
   ApplyClaimAvailability();
  }
  /// <summary>
  /// Index wraps modulo the nine shapes, so any non-negative index picks a glyph. The 29-unit path
  /// is scaled into a square Viewbox of the requested size.
  /// </summary>
  private static FrameworkElement Icon(int index,string color,double size) {
   string[] data={"M3,3 L25,3 25,20 14,20 8,26 8,20 3,20 Z M8,10 L9,10 M14,10 L15,10 M20,10 L21,10","M4,7 C4,1 24,1 24,7 C24,13 4,13 4,7 M4,7 L4,20 C4,26 24,26 24,20 L24,7 M4,13 C4,19 24,19 24,13","M14,1 A13,13 0 1 1 13.9,1 M18,8 L16,16 8,20 11,11 Z","M2,3 L26,3 26,20 2,20 Z M14,20 L14,26 M8,26 L20,26","M2,2 L11,2 11,11 2,11 Z M17,2 L26,2 26,11 17,11 Z M2,17 L11,17 11,26 2,26 Z M17,17 L26,17 26,26 17,26 Z","M14,1 A13,13 0 1 1 13.9,1 M14,6 L14,15 20,15","M10,2 A5,5 0 1 1 9.9,2 M2,26 L2,22 C2,12 19,12 19,22 L19,26 Z M21,4 C29,5 29,14 22,15 M22,18 C28,19 29,24 28,26","M14,1 A13,13 0 1 1 13.9,1 M7,14 L21,14","M14,1 A13,13 0 1 1 13.9,1 M6,14 L8,14 M13,14 L15,14 M20,14 L22,14"};
   return new Viewbox{Width=size,Height=size,Child=new Path{Width=29,Height=29,Data=Geometry.Parse(data[index%data.Length]),Stroke=Brush(color),StrokeThickness=1.4,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round}};
  }
  /// <summary>
  /// The landing page offers nine problems as cards in three columns. Each card opens a help topic
  /// with the same index, except the eighth, which goes to the uninstall survey.
  /// </summary>
  private void Home() {
   Title("你遇到了哪些问题？我们马上帮您解决","","",46,43,900,28,"#0B1E3C");
   Copy("请选择一个原因，我们会根据您的选择提供对应的解决方案",46,91,840,15,"#7B8798");
   string[] titles={"回答不够满意","Token 不够用","不知道能做什么","软件有点卡","有些功能不会用","暂时用不上","已经有其他 AI","仍然想卸载","其他原因"};
   string[] details={"答案不准确、不完整","想继续使用，但额度不足","还没找到适合我的使用场景","运行慢、偶尔出现问题","想用但不太会操作","现在不需要，先不使用了","我在使用其他同类产品","以上都不是，我还是决定卸载","其他未列出的问题"};
   for(int index=0;index<titles.Length;index++){
    // The loop index is copied into item so each click lambda captures its own card's number
    // instead of the loop variable.
    int item=index;
    Grid grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(47)});grid.ColumnDefinitions.Add(new ColumnDefinition());
    FrameworkElement icon=Icon(index,"#54616E",28);icon.HorizontalAlignment=HorizontalAlignment.Left;grid.Children.Add(icon);
    StackPanel text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
    TextBlock heading=Label(titles[index],16,"#27374C");heading.FontWeight=FontWeights.SemiBold;text.Children.Add(heading);
    TextBlock detail=Label(details[index],12,"#8B939F");detail.Margin=new Thickness(0,6,0,0);text.Children.Add(detail);
    Grid.SetColumn(text,1);grid.Children.Add(text);
    Button card=new Button{Content=grid,Padding=new Thickness(18,14,12,14),HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=Brush("#FDFEFF")};
    // Card 7 is the still-want-to-uninstall choice, so it skips help and opens the survey. Every
    // other card passes its index to Help, which is why Detail handles topics 0 to 6 and 8.
    card.Click+=(sender,e)=>{if(item==7)Show("survey");else Help(titles[item],item);};
    // Cards fill rows of three, 305 pixels apart across and 109 pixels apart down. Index 5 lands
    // in column 2, row 1, at x 656, y 249.
    Put(card,46+(index%3)*305,140+(index/3)*109,295,97);
   }
   // The checkbox reads and writes suppressPrompt, so its state survives returning to this page.
   // It is measured first so it gets its natural size.
   CheckBox promptCheckBox=new CheckBox{Content="不再弹出此页面（重新启动后生效）",FontSize=12,IsChecked=suppressPrompt,Cursor=Cursors.Hand};promptCheckBox.Checked+=(sender,e)=>suppressPrompt=true;promptCheckBox.Unchecked+=(sender,e)=>suppressPrompt=false;promptCheckBox.Style=(Style)window.FindResource("PromptCheckbox");promptCheckBox.Measure(new System.Windows.Size(double.PositiveInfinity,double.PositiveInfinity));Put(promptCheckBox,46,523,promptCheckBox.DesiredSize.Width,promptCheckBox.DesiredSize.Height);
  }
  /// <summary>
  /// Lists six uninstall reasons as toggle cards, with optional free text. Both feed
  /// QueueUninstallReport when the uninstall starts.
  /// </summary>
  private void Survey() {
   Put(new Border{Background=Brush("#F3F8FF")},0,0,998,590);Back("home");
   Title("仍然想卸载？","","",48,51,680,34,"#0B1E3C");Copy("如果以上选项都不符合，我们也希望能了解一下原因，帮助我们做得更好。\n您可以选择下面的原因（可多选），或简单说几句。",48,99,692,14,"#7A879D");
   string[] options={"不符合我的使用需求","已经不再需要","收费太贵","换用其他同类产品","个人电脑空间不足","其他原因"};
   string[] details={"功能不符合我的期望","暂时或长期不再使用","价格超出我的预期","准备更换设备或使用其他产品","需要释放磁盘空间","以上都不属于，我有其他想法"};
   // The list is emptied before refilling so it holds only the cards of the current page.
   surveyButtons.Clear();
   for(int index=0;index<options.Length;index++){
    string reason=options[index];
    Grid grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(31)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(36)});grid.ColumnDefinitions.Add(new ColumnDefinition());
    // The tick, box colors and card background are all derived from reasons, so cards come back
    // checked after leaving and returning to the survey.
    Path tick=new Path{Data=Geometry.Parse("M2,6 L5,9 L11,2"),Stroke=Brushes.White,StrokeThickness=1.7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Visibility=reasons.Contains(reason)? Visibility.Visible:Visibility.Hidden,Width=13,Height=12};
    Border box=new Border{Width=18,Height=18,CornerRadius=new CornerRadius(3),BorderThickness=new Thickness(1),BorderBrush=Brush(reasons.Contains(reason)?"#258DFA":"#9BADCA"),Background=Brush(reasons.Contains(reason)?"#258DFA":"#F8FBFF"),Child=tick,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};grid.Children.Add(box);
    // Icons follow the card index, except index 3 uses glyph 3 and index 5 uses glyph 8.
    FrameworkElement icon=Icon(index==3?3:index==5?8:index,"#304563",24);Grid.SetColumn(icon,1);grid.Children.Add(icon);
    StackPanel text=new StackPanel();TextBlock heading=Label(reason,14,"#243A59");heading.FontWeight=FontWeights.SemiBold;text.Children.Add(heading);text.Children.Add(Label(details[index],12,"#8998AD"));Grid.SetColumn(text,2);grid.Children.Add(text);
    Button card=new Button{Content=grid,Padding=new Thickness(12,7,8,7),HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=Brush(reasons.Contains(reason)?"#EBF4FF":"#FBFDFF")};
    // HashSet.Add returns false when the reason is already selected, and the reason is then
    // removed. A single click therefore toggles, and the card's visuals update in place without
    // rebuilding the page.
    card.Click+=(sender,e)=>{if(!reasons.Add(reason))reasons.Remove(reason);tick.Visibility=reasons.Contains(reason)?Visibility.Visible:Visibility.Hidden;box.Background=Brush(reasons.Contains(reason)?"#258DFA":"#F8FBFF");box.BorderBrush=Brush(reasons.Contains(reason)?"#258DFA":"#9BADCA");card.Background=Brush(reasons.Contains(reason)?"#EBF4FF":"#FBFDFF");card.BorderBrush=Brush(reasons.Contains(reason)?"#87BAF3":"#E4EBF3");};
    // Two columns, 342 pixels apart across and 66 pixels apart down. Index 5 lands at x 390, y
    // 288.
    surveyButtons.Add(card);Put(card,48+(index%2)*342,156+(index/2)*66,332,59);
   }
   // The box starts from suggestion, so earlier text returns, and input is capped at 200
   // characters.
   TextBox input=new TextBox{Text=suggestion,MaxLength=200,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=new Thickness(1),FontSize=14,Padding=new Thickness(12,12,12,23)};Put(input,48,362,674,94);
   // Each edit copies the text back into suggestion, updates the n/200 counter and shows the
   // placeholder only while the text is empty.
   TextBlock placeholder=Copy("您还可以简单说几句（可选）",61,375,560,12,"#9AA6B7");placeholder.IsHitTestVisible=false;placeholder.Visibility=suggestion.Length==0?Visibility.Visible:Visibility.Hidden;TextBlock count=Copy(suggestion.Length+"/200",664,434,49,12,"#99A5B5");count.TextAlignment=TextAlignment.Right;input.TextChanged+=(sender,e)=>{suggestion=input.Text;count.Text=suggestion.Length+"/200";placeholder.Visibility=suggestion.Length==0?Visibility.Visible:Visibility.Hidden;};
   Illustration("survey",741,63,211,182);Copy("感谢您使用 TaldaNo",749,247,200,17,"#20395B").FontWeight=FontWeights.Bold;Copy("您的反馈对我们非常重要，\n我们会认真改进。\n期待未来还能为您提供\n更好的产品体验。",749,280,200,13,"#7D8AA0");
   // Continuing goes to the reward page, which Show may redirect to confirm. Both keep buttons
   // only close the wizard.
   Button("再用用看",749,378,196,45,Keep,"soft");Footer(true);secondary=ArrowLink("继续卸载",44,528,()=>Show("reward"),false);primary=Button("继续使用 TaldaNo  ›",674,512,280,55,Keep,"blue");
  }
  /// <summary>
  /// Shared art for the confirm, progress and complete pages: the farewell picture plus a rotated
  /// note drawn over it.
  /// </summary>
  private void FarewellArt(){Illustration("farewell",493,0,490,484);TextBlock heart=Copy("期待下次\n再次相遇！♡",549,119,200,20,"#178CF4");heart.FontWeight=FontWeights.SemiBold;heart.RenderTransform=new RotateTransform(-15);}
  private void Confirm(){
   // The back target repeats Show's reward redirect rule, so going back never asks for a page that
   // would immediately turn into confirm again.
   Back(accountState==null||accountState.IsRecharged&&accountState.Balance<=0?"survey":"reward");FarewellArt();
   Title("还是决定离开？","","",47,84,614,46,"#0B1E3C");Underline(160,146,180);
   Copy("感谢你使用 TaldaNo。\n确认后将开始卸载。",49,179,466,19,"#7384A0");
   Panel(94,278,338,82,"#F1F8FF","#CBE6FF");Panel(109,288,60,60,"#DBECFF","#DBECFF").CornerRadius=new CornerRadius(30);Put(TrashIcon(),126,304,28,30);
   Copy("卸载 TaldaNo 应用",187,291,241,18,"#17365C").FontWeight=FontWeights.Bold;Copy("将从此电脑移除 TaldaNo。",187,324,242,14,"#8594AC");
   Copy("ⓘ  卸载过程需要一些时间，请耐心等待。",94,376,450,14,"#8094B1");
   // The continue link asks for the progress page, which starts the real uninstall through
   // BeginRealUninstall.
   secondary=ArrowLink("继续卸载",44,526,()=>Show("progress"),false);MainButton("⟳  继续使用 TaldaNo  ›",647,502,307,Keep,"blue");
  }
  private static FrameworkElement TrashIcon() { return new Viewbox{Child=new Path{Data=Geometry.Parse("M2,6 L26,6 M9,2 L19,2 19,6 M5,10 L7,28 21,28 23,10 M11,13 L11,23 M17,13 L17,23"),Stroke=Brush("#178FFF"),StrokeThickness=3,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round}}; }
  /// <summary>
  /// Builds the progress widgets that UpdateProgress changes, shows 0 percent and starts the timer.
  /// BeginRealUninstall must already have attached AdvanceRealProgress and set the 16 ms interval.
  /// </summary>
  private void Progress(){
   FarewellArt();Title("正在卸载 TaldaNo…","","",48,85,550,38,"#0B1E3C");Copy("正在移除相关程序文件，请稍候。",49,142,505,16,"#7C8CA6");
   Panel(48,207,461,233,"#FAFDFF","#E5F0FA");
   progressLabel=Copy("正在准备卸载…",67,228,330,15,"#2B486D");progressLabel.FontWeight=FontWeights.SemiBold;
   progressValue=Copy("0%",430,228,59,17,"#168CFF");progressValue.FontWeight=FontWeights.Bold;progressValue.TextAlignment=TextAlignment.Right;
   Panel(67,266,421,9,"#E5EAF4","#E5EAF4").CornerRadius=new CornerRadius(5);
   progressFill=new Border{Background=Gradient("#279EFF","#1485F3"),CornerRadius=new CornerRadius(5)};Put(progressFill,67,266,1,9);
   progressSteps.Clear();string[] steps={"正在启动卸载程序","正在执行卸载前清理","正在移除程序文件","正在完成卸载"};
   // The four step rows are 29 pixels apart and start in the pending state. UpdateProgress
   // rewrites their markers and colors.
   for(int index=0;index<steps.Length;index++)progressSteps.Add(Copy("○  "+steps[index],69,302+index*29,410,14,"#95A6BA"));
   progress=0;UpdateProgress();timer.Start();
  }
  /// <summary>
  /// The fill is 421 × progress / 100 pixels wide, but never under 1 so it stays visible at 0. The
  /// active step is progress / 25, capped at 3, and step n counts as done from (n+1) × 25. At 60
  /// percent the fill is 252.6 pixels, steps 0 and 1 are done and step 2 is active. At 100 every
  /// step is done.
  /// </summary>
  private void UpdateProgress(){progressValue.Text=progress+"%";progressFill.Width=Math.Max(1,421*progress/100D);string[] steps={"启动卸载程序","执行卸载前清理","移除程序文件","完成卸载"};int active=Math.Min(3,progress/25);progressLabel.Text="正在"+steps[active]+"…";for(int index=0;index<steps.Length;index++){bool done=progress>=(index+1)*25;progressSteps[index].Text=(done?"✓  ":index==active?"◌  ":"○  ")+"正在"+steps[index];progressSteps[index].Foreground=Brush(done?"#2997EE":index==active?"#49779E":"#A1ADBD");}}
  /// <summary>
  /// The final page after a confirmed uninstall. Its buttons only close the wizard or open a web
  /// page.
  /// </summary>
  private void Complete(){
   FarewellArt();Title("TaldaNo 已卸载完成","","",48,84,578,39,"#0B1E3C");Underline(224,139,154);
   Copy("感谢你一直以来的使用与支持！",49,168,500,18,"#6D83A0");Copy("期待未来再次相遇～",49,207,480,14,"#7C8EA7");
   Panel(48,286,470,142,"#F9FDFF","#E1EFF8");
   string[] titles={"已安全卸载","不影响账号","欢迎再回来"},details={"相关程序文件\n已从本机移除","你的账号及云端数据\n仍然保留","随时欢迎你\n再次使用 TaldaNo"},colors={"#E4F3FF","#FFF0EC","#E6F9ED"};
   for(int index=0;index<3;index++){
    // Three columns, 153 pixels apart, each with a round badge, a small drawn icon and centered
    // text. A vertical divider sits before every column but the first.
    double x=60+index*153;Panel(x+49,303,42,42,colors[index],colors[index]).CornerRadius=new CornerRadius(21);
    Canvas icon=new Canvas{Width=32,Height=32};string iconData=index==0?"M16,2 Q23,7 28,7 L28,17 Q26,25 16,30 Q6,25 4,17 L4,7 Q10,7 16,2 Z":index==1?"M5,8 L27,8 M12,3 L20,3 L20,8 M8,11 L10,28 L22,28 L24,11 M13,13 L13,24 M19,13 L19,24":"M5,25 C0,10 15,1 29,3 C29,20 21,30 9,26 Z";icon.Children.Add(new Path{Data=Geometry.Parse(iconData),Fill=index==1?Brushes.Transparent:Brush(index==0?"#258FFF":"#11B985"),Stroke=Brush(index==0?"#258FFF":index==1?"#FF6573":"#11B985"),StrokeThickness=2,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});
    if(index!=1)icon.Children.Add(new Path{Data=Geometry.Parse(index==0?"M10,15 L14,19 L22,11":"M5,29 Q12,17 23,10"),Stroke=Brush(index==0?"#FFFFFF":"#72DFB0"),StrokeThickness=2,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});Put(new Viewbox{Child=icon},x+59,313,22,22);
    if(index>0)Put(new Border{Background=Brush("#E4EEF7")},x-5,309,1,104);Copy(titles[index],x,354,145,14,"#233D61").TextAlignment=TextAlignment.Center;Copy(details[index],x,380,145,12,"#7E92AD").TextAlignment=TextAlignment.Center;
   }
   // This link-themed button keeps its given x, since Button's side pinning skips links.
   secondary=Button("完成",33,516,96,38,()=>window.Close(),"link");secondary.FontSize=12;secondary.FontWeight=FontWeights.Normal;secondary.Foreground=Brush("#8A95A5");
   // The address is opened through the shell so the default browser handles it. If that throws, an
   // overlay shows the address as text instead.
   MainButton("体验新版  ›",730,501,224,()=>{try{Process.Start(new ProcessStartInfo("https://www.product.example/"){UseShellExecute=true});}catch(Exception){OpenExample("暂时无法打开浏览器","请在浏览器中访问：https://www.product.example/");}},"blue");
  }
  /// <summary>
  /// Shows the claim result set by ClaimLive.
  /// </summary>
  private void Result(){
   // The illustration follows keywords in the server's title: the token art for a title mentioning
   // tokens, the cash art for one mentioning a red packet, and the survey art otherwise.
   Illustration(resultTitle.Contains("Token")?"token":resultTitle.Contains("红包")?"cash":"survey",339,15,319,276);
   Title(resultTitle,"","",130,295,740,33,"#0B1E3C").TextAlignment=TextAlignment.Center;Copy(resultDescription,130,352,740,16,"#7185A0").TextAlignment=TextAlignment.Center;
   secondary=Button("返回首页",32,521,157,38,()=>Show("home"),"link");MainButton("马上试试  ›",377,450,244,()=>window.Close(),"blue");
  }
  /// <summary>
  /// Draws a round tinted badge, a glyph chosen by the symbol character and two lines of text to
  /// its right. Any symbol not matched earlier falls through to the heart path.
  /// </summary>
  private void FeatureRow(string icon,string title,string description,double x,double y,string color){
   Panel(x,y,42,42,color,color).CornerRadius=new CornerRadius(21);
   // The symbol only selects a vector path. It is never drawn as text.
   string path=icon=="♧"?"M3,10 L27,10 27,16 3,16 Z M5,16 L25,16 25,29 5,29 Z M15,10 L15,29 M15,10 C1,10 4,-3 10,4 Z M15,10 C29,10 26,-3 20,4 Z":icon=="ϟ"?"M17,0 L5,17 13,17 10,30 26,10 17,10 Z":icon=="◷"?"M15,1 A14,14 0 1 1 14.9,1 M15,5 L15,16 23,16":"M15,28 C-9,12 2,-4 15,8 C28,-4 39,12 15,28 Z";
   string glyphColor=icon=="♧"?"#F65D42":icon=="♥"?"#12BA7E":"#249CF5";
   Viewbox glyph=new Viewbox{Child=new Path{Data=Geometry.Parse(path),Stroke=Brush(glyphColor),StrokeThickness=1.8,Fill=(icon=="ϟ"||icon=="♥")?Brush(glyphColor):Brushes.Transparent,StrokeLineJoin=PenLineJoin.Round}};Put(glyph,x+10,y+9,23,25);
   Copy(title,x+57,y-1,220,16,"#172F50").FontWeight=FontWeights.SemiBold;Copy(description,x+57,y+25,230,12,"#7C90AD");
  }
  /// <summary>
  /// audience 2 gets a balance-reminder page. Every other audience gets BenefitReward.
  /// </summary>
  private void Reward(){
   if(audience!=2){BenefitReward();return;}
   Put(new Border{Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#F7FCFA"),(Color)ColorConverter.ConvertFromString("#EDFAF5"),90)},0,0,998,590);
   // The scene image is faded in from its left edge by an opacity mask: transparent at 0 and fully
   // opaque from 12 percent of its width.
   Back("survey");Image wallet=Illustration("balance-reward-scene",572,28,422,387);wallet.Stretch=Stretch.Fill;wallet.OpacityMask=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Colors.Transparent,0),new GradientStop(Colors.White,0.12),new GradientStop(Colors.White,1)},0);
   Title("你还有未使用的 Token，\n建议先","用完再走","",47,54,550,40,"#009B69");Put(new Ellipse{Fill=Brush("#FFD344")},168,158,160,7);
   TextBlock copy=Copy("这是你账户中当前剩余的 Token。\n如果现在卸载，账户余额不会因为卸载而立即消失，\n你也可以先返回 TaldaNo 使用，再决定是否卸载。",48,179,555,17,"#648C8D");copy.LineHeight=25;
   TextBlock handDrawn=Copy("好工具，\n留着总有用～",606,105,235,20,"#10936B");handDrawn.FontFamily=new FontFamily("KaiTi");handDrawn.RenderTransform=new RotateTransform(-20);Put(new Path{Data=Geometry.Parse("M0,26 Q49,-4 105,0 M97,-4 L105,0 L100,8"),Stroke=Brush("#25A781"),StrokeThickness=2,Stretch=Stretch.Fill},635,145,106,28);
   Border panel=Panel(47,268,536,205,"#F2FBF7","#D8F0E6");panel.Effect=new DropShadowEffect{Color=Color.FromRgb(117,194,167),BlurRadius=10,ShadowDepth=1,Opacity=.12};
   Put(new Ellipse{Fill=Brush("#DCF3E9")},65,303,82,82);Canvas coins=new Canvas{Width=42,Height=48};for(int layer=2;layer>=0;layer--){Border coin=new Border{Width=34,Height=12,Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#12B47A"),(Color)ColorConverter.ConvertFromString("#008D60"),90),CornerRadius=new CornerRadius(0,0,17,17)};Canvas.SetLeft(coin,4);Canvas.SetTop(coin,9+layer*10);coins.Children.Add(coin);Ellipse top=new Ellipse{Width=34,Height=14,Fill=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#7DDABC"),(Color)ColorConverter.ConvertFromString("#27B88D"),90),Stroke=Brush("#D3F6E9"),StrokeThickness=.6};Canvas.SetLeft(top,4);Canvas.SetTop(top,2+layer*10);coins.Children.Add(top);}Put(coins,85,321,42,48);
   // Show only reaches this page with a non-null accountState, so Balance can be read directly.
   // The format "0.##" drops trailing zeros: 12.50 shows as 12.5 and 3 as 3.
   Copy("当前 Token 余额",167,307,185,14,"#2A514E").FontWeight=FontWeights.SemiBold;Copy("¥",163,354,29,29,"#009A65").FontWeight=FontWeights.Bold;Copy(accountState.Balance.ToString("0.##"),190,337,163,53,"#009A65").FontWeight=FontWeights.Bold;Copy("当前账户余额（元）",167,408,187,14,"#69938F");Put(new Border{Background=Brush("#DAEFE6")},355,291,1,160);
   string[] checks={"账户余额已为你保留","可继续用于所有 AI 对话","卸载后重新安装登录仍可使用"};for(int index=0;index<3;index++){Panel(373,289+index*28,16,16,"#009D6B","#009D6B").CornerRadius=new CornerRadius(8);Put(new Path{Data=Geometry.Parse("M2,6 L5,9 L11,2"),Stroke=Brushes.White,StrokeThickness=1.6},375,291+index*28,13,12);Copy(checks[index],398,288+index*28,178,12,"#658A86");}
   Panel(370,378,200,80,"#E8F7EF","#E8F7EF");Copy("●",379,386,18,13,"#009E72");Copy("小提示",399,387,156,12,"#73978D");Copy("如果不急着卸载，\n建议先使用现有 Token，避免浪费。",399,408,162,12,"#73978D");
   // claimButton here only keeps the application. ApplyClaimAvailability skips audience 2, so this
   // button stays enabled whatever the claim flags say.
   claimButton=Button("",596,396,367,77,Keep,"green");claimButton.Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#43B58A"),(Color)ColorConverter.ConvertFromString("#29A779"),90);StackPanel primaryContent=new StackPanel();TextBlock primaryTitle=Label("先用完再说  ›",23,"#FFFFFF");primaryTitle.FontWeight=FontWeights.Bold;primaryTitle.TextAlignment=TextAlignment.Center;primaryContent.Children.Add(primaryTitle);TextBlock primaryDetail=Label("返回 TaldaNo，使用现有余额",13,"#E8FFF5");primaryDetail.TextAlignment=TextAlignment.Center;primaryDetail.Margin=new Thickness(0,5,0,0);primaryContent.Children.Add(primaryDetail);claimButton.Content=primaryContent;
   Put(new Border{Background=Brush("#F8FDFC"),BorderBrush=Brush("#E5F2EC"),BorderThickness=new Thickness(0,1,0,0)},0,495,998,95);primary=Button("⟳  继续使用 TaldaNo  ›",30,511,296,58,Keep,"mint");primary.Background=Brush("#D7F1E7");
   // Continuing from an offer page goes to confirm, which then starts the uninstall.
   secondary=ArrowLink("继续卸载",866,530,()=>Show("confirm"),false);secondary.FontSize=12;
  }
  /// <summary>
  /// Builds the reward offer for audiences other than 2. tokenPath, true only for audience 0, swaps
  /// the title, copy, art, feature rows and claim text between the token gift and the cash variant.
  /// </summary>
  private void BenefitReward(){
   bool tokenPath=audience==0;Put(new Border{Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"),(Color)ColorConverter.ConvertFromString("#F8FCFF"),90)},0,0,998,590);Back("survey");
   Image character=Illustration(tokenPath?"token-reward-scene":"cash-reward-scene",572,28,422,387);character.Stretch=Stretch.Fill;
   // Title passes three pieces so only the middle phrase takes the orange accent. The yellow
   // stroke under it is placed and sized to match each variant's headline.
   Title(tokenPath?"先别急着走，\n送你 ":"都用到这儿了，\n",tokenPath?"5 元 Token":"再薅一把羊毛",tokenPath?" 再试试！":"吧！",47,54,550,42,"#F44A11");Put(new Ellipse{Fill=Brush("#FFD55A")},tokenPath?153:48,158,tokenPath?235:269,7);
   TextBlock benefitCopy=Copy(tokenPath?"你的 Token 已经不多了，\n这 5 元 Token 直接送你，无需充值，\n领取后即可使用，用完再决定也不迟～":"你当前账户还有一定的 Token 余额，\n使用满 ¥3 Token 即可领取 3 元现金红包，\n没有充值也能领，快去体验一下吧！",48,179,555,17,"#7A88A8");benefitCopy.LineHeight=25;
   if(!tokenPath){TextBlock handDrawn=Copy("用一下现有余额，\n3元红包就到手～♡",558,137,240,18,"#1684FF");handDrawn.FontFamily=new FontFamily("KaiTi");handDrawn.RenderTransform=new RotateTransform(-23);Put(new Path{Data=Geometry.Parse("M0,23 Q45,-2 100,0 M91,-5 L100,0 L95,8"),Stroke=Brush("#308CFF"),StrokeThickness=2,Stretch=Stretch.Fill},591,159,101,28);}
   Panel(47,268,536,205,"#FFFAF5","#FFE7D9");if(tokenPath)Illustration("token-reward-gift",62,283,255,172);else{Illustration("cash-reward-envelope",83,278,178,113);TextBlock amount=Copy("3",84,371,54,65,"#FF4E0A");amount.FontWeight=FontWeights.Bold;Copy("元现金红包",137,407,179,28,"#8B1D11").FontWeight=FontWeights.Bold;Copy("使用满 ¥3 Token 即可领取",85,444,246,15,"#778BAB");}
   // The three feature rows share a column at x 359 and are spaced 60 pixels apart, and only the
   // text and icons change between variants.
   Put(new Border{Background=Brush("#FFE7D9")},334,291,1,164);FeatureRow("♧","无需充值",tokenPath?"直接领取，免费送你":"使用现有余额即可",359,287,"#FFE9E7");FeatureRow(tokenPath?"ϟ":"◷",tokenPath?"立即可用":"72 小时内有效",tokenPath?"领取后即可使用":"达标后即可领取",359,347,"#E2F4FF");FeatureRow("♥",tokenPath?"用完再决定":"不会自动扣款",tokenPath?"体验后再决定是否卸载":"完全自愿使用",359,407,"#E1F6E8");
   // Here claimButton calls Claim, so ApplyClaimAvailability may disable it and replace its
   // content right after this page is built.
   claimButton=Button("",596,396,367,77,Claim,"gold");
   claimButton.Background=Gradient("#FFE69B","#FFCB5D");StackPanel actionContent=new StackPanel();TextBlock actionTitle=Label(tokenPath?"领取 5 元 Token  ›":"我知道了，去使用吧  ›",23,"#832A0A");actionTitle.FontWeight=FontWeights.Bold;actionTitle.TextAlignment=TextAlignment.Center;actionContent.Children.Add(actionTitle);TextBlock actionDetail=Label(tokenPath?"用完再决定也不迟～":"使用满 ¥3 Token 后即可领取 3 元现金红包",13,"#975020");actionDetail.TextAlignment=TextAlignment.Center;actionDetail.Margin=new Thickness(0,5,0,0);actionContent.Children.Add(actionDetail);claimButton.Content=actionContent;
   Put(new Border{Background=Brush("#F9FCFF"),BorderBrush=Brush("#EAF1F9"),BorderThickness=new Thickness(0,1,0,0)},0,495,998,95);primary=Button("⟳  继续使用 TaldaNo  ›",30,511,296,58,Keep,"gold");primary.Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFE395"),(Color)ColorConverter.ConvertFromString("#FFCF62"),90);
   secondary=ArrowLink("继续卸载",866,530,()=>Show("confirm"),false);secondary.FontSize=12;
  }
  /// <summary>
  /// Topic chosen on the home page. Detail picks the page body from it, and Button and Detail use
  /// it to place the continue and back buttons.
  /// </summary>
  private int detailIndex;
  /// <summary>
  /// The title argument is ignored. Only the index picks the topic page.
  /// </summary>
  private void Help(string title,int index){detailIndex=index;Show("detail");}
  /// <summary>
  /// Builds one help topic and adds the navigation links shared by every topic.
  /// </summary>
  private void Detail(){
   // detailOverlay is reset because the canvas was just cleared and any earlier example overlay is
   // gone.
   detailCards.Clear();detailOverlay=null;
   // Topic 7 has no branch: Home sends that card to the survey instead.
   if(detailIndex==0)AnswerDetail();else if(detailIndex==1)TokenDetail();else if(detailIndex==2)DiscoverDetail();else if(detailIndex==3)PerformanceDetail();else if(detailIndex==4)TutorialDetail();else if(detailIndex==5)LaterDetail();else if(detailIndex==6)OtherAiDetail();else if(detailIndex==8)FeedbackDetail();
   // Only the first four topics get the top-left back link as well.
   if(detailIndex<4)Back("home");
   bool keepLeft=detailIndex==0||detailIndex==1||detailIndex==5||detailIndex==6;
   // The bottom back link goes on the side opposite the continue button: x 854 when Button pins
   // that button left for topics 0, 1, 5 and 6, and x 44 otherwise.
   secondary=ArrowLink("返回上一页",keepLeft?854:44,536,()=>Show("home"),true);
  }
  /// <summary>
  /// A radial wash centered near the upper right, at 88 percent across and 26 percent down, fades
  /// from the tint to white.
  /// </summary>
  private void DetailBackground(string tint){Put(new Border{Background=new RadialGradientBrush((Color)ColorConverter.ConvertFromString(tint),Colors.White){Center=new Point(.88,.26),GradientOrigin=new Point(.88,.26),RadiusX=.8,RadiusY=.95}},0,0,998,590);}
  /// <summary>
  /// The x passed here is only a hint. Button recomputes it from the page and topic rules.
  /// </summary>
  private void DetailFooter(string theme,bool keepLeft){primary=Button("✦  继续使用 TaldaNo  →",keepLeft?32:682,516,280,55,Keep,theme);}
  /// <summary>
  /// A 59-pixel-tall tinted panel with a sun glyph, a heading and body text. Both text blocks are
  /// 75 pixels narrower than the panel.
  /// </summary>
  private void Tip(string text,double x,double y,double width,string color){Panel(x,y,width,59,color,color);Copy("☀",x+13,y+10,41,27,"#F7AB26");Copy("小贴士",x+57,y+6,width-75,15,"#284268").FontWeight=FontWeights.SemiBold;Copy(text,x+57,y+30,width-75,12,"#6381A5");}
  /// <summary>
  /// Builds a clickable card with a round tinted chip and a title and description, and adds it to
  /// detailCards. Symbols longer than one character get a smaller font so they still fit the
  /// 43-pixel chip.
  /// </summary>
  private Button DetailCard(string symbol,string title,string description,double x,double y,double width,double height,string tint,string ink,Action action){
   Grid content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(51)});content.ColumnDefinitions.Add(new ColumnDefinition());
   Border chip=new Border{Width=43,Height=43,CornerRadius=new CornerRadius(22),Background=Brush(tint),VerticalAlignment=VerticalAlignment.Top};TextBlock glyph=Label(symbol,symbol.Length>1?19:27,ink);glyph.TextAlignment=TextAlignment.Center;glyph.VerticalAlignment=VerticalAlignment.Center;chip.Child=glyph;content.Children.Add(chip);
   StackPanel text=new StackPanel();TextBlock heading=Label(title,16,"#142D54");heading.FontWeight=FontWeights.Bold;text.Children.Add(heading);TextBlock detail=Label(description,13,"#6685AA");detail.Margin=new Thickness(0,9,0,0);text.Children.Add(detail);
   Grid.SetColumn(text,1);content.Children.Add(text);Button card=new Button{Content=content,Background=Gradient("#FFFFFF",tint),Padding=new Thickness(14,15,10,10),HorizontalContentAlignment=HorizontalAlignment.Stretch,BorderBrush=Brush("#E6EDF5")};card.Click+=(sender,e)=>action();Put(card,x,y,width,height);detailCards.Add(card);return card;
  }
  /// <summary>
  /// Shows a modal-style message over the whole canvas: a dimmed grid at z-index 100 catches clicks
  /// beneath it. It is used for examples, guidance and error messages.
  /// </summary>
  private void OpenExample(string title,string content){
   // Only one overlay exists at a time. Opening another replaces the previous one instead of
   // stacking.
   if(detailOverlay!=null)body.Children.Remove(detailOverlay);
   Grid overlay=new Grid{Background=Brush("#770D2340")};Border panel=new Border{Width=570,Padding=new Thickness(28),Background=Brushes.White,CornerRadius=new CornerRadius(15),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
   // The dismiss button removes this overlay and clears detailOverlay, so the next call does not
   // try to remove an element that is already gone.
   StackPanel stack=new StackPanel();TextBlock heading=Label(title,24,"#142D54");heading.FontWeight=FontWeights.Bold;stack.Children.Add(heading);TextBlock detail=Label(content,15,"#526F93");detail.Margin=new Thickness(0,18,0,16);stack.Children.Add(detail);Button back=new Button{Content="知道了，返回页面",Height=43,Margin=new Thickness(0,20,0,0),Background=Brush("#E7F2FF")};back.Click+=(sender,e)=>{body.Children.Remove(overlay);detailOverlay=null;};stack.Children.Add(back);panel.Child=stack;overlay.Children.Add(panel);Put(overlay,0,0,998,590);System.Windows.Controls.Panel.SetZIndex(overlay,100);detailOverlay=overlay;
  }
  /// <summary>
  /// Valid indexes are 0 to 4 and select the color pair and path; index 4 is the light-bulb-style
  /// tip icon used by tip panels. Indexes 0 and 3 are filled, index 3 also gets a white check mark,
  /// and the glyph takes the middle 56 percent of the circle.
  /// </summary>
  private void TokenIcon(int index,double x,double y,double size){
   string[] colors={"#FF9B21","#7159FF","#00C873","#FF3E65","#FFA11D"};string[] backgrounds={"#FFF4E5","#F0ECFF","#E0F9ED","#FFE8EC","#FFF0DA"};
   string[] data={"M35,3 L10,34 Q8,38 13,38 L28,38 L25,60 L53,27 Q56,23 51,23 L36,23 Z","M12,13 L51,13 Q56,13 56,19 L56,32 M23,54 L12,54 Q7,54 7,48 L7,19 Q7,13 12,13 M19,6 L19,21 M43,6 L43,21 M8,28 L55,28 M59,46 A15,15 0 1 1 29,46 A15,15 0 1 1 59,46 M34,36 L54,56","M32,32 C17,9 3,18 3,32 C3,48 18,54 32,32 C46,10 61,16 61,32 C61,47 46,55 32,32","M32,3 Q43,10 56,12 L56,32 Q55,49 32,61 Q9,49 8,32 L8,12 Q22,10 32,3 Z","M23,48 C23,37 13,35 13,23 A19,19 0 1 1 51,23 C51,35 41,38 41,48 Z M24,54 L40,54 M27,60 L37,60"};
   Put(new Ellipse{Fill=Brush(backgrounds[index])},x,y,size,size);Canvas icon=new Canvas{Width=64,Height=64};icon.Children.Add(new Path{Data=Geometry.Parse(data[index]),Fill=(index==0||index==3)?Brush(colors[index]):Brushes.Transparent,Stroke=Brush(colors[index]),StrokeThickness=index==2?6:4,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});if(index==3)icon.Children.Add(new Path{Data=Geometry.Parse("M20,31 L29,40 L45,23"),Stroke=Brushes.White,StrokeThickness=5,StrokeLineJoin=PenLineJoin.Round});Put(new Viewbox{Child=icon},x+size*.22,y+size*.22,size*.56,size*.56);
  }
  /// <summary>
  /// The title font is 15, except on the gift variant, where titles longer than 10 characters drop
  /// to 12 to fit the narrower card. Text starts 103 pixels in, after the 68-pixel icon.
  /// </summary>
  private void TokenCard(int index,string title,string text,double x,double y,double width,double height,bool paid){Panel(x,y,width,height,"#FEFFFF","#FFF0DF").CornerRadius=new CornerRadius(10);TokenIcon(index,x+17,y+10,68);double textX=x+103;Copy(title,textX,y+15,width-(textX-x)-8,paid?15:title.Length>10?12:15,"#090E48").FontWeight=FontWeights.Bold;TextBlock detail=Copy(text,textX,y+45,width-(textX-x)-8,14,"#5976A8");detail.LineHeight=18;}
  /// <summary>
  /// A topic page about paying as you go. Its layout depends on the account: paid users get
  /// full-width cards, and others get a side panel with a claimable gift.
  /// </summary>
  private void TokenDetail(){
   // paid is true for audience 2 or when no account loaded, and cash for audience 1. Audience 0
   // with an account therefore sees the token gift panel, audience 1 the cash panel, and the rest
   // the wide paid layout.
   bool paid=audience==2||accountState==null;bool cash=audience==1;
   Put(new Border{Background=new RadialGradientBrush((Color)ColorConverter.ConvertFromString("#FFF2E2"),Colors.White){Center=new Point(.84,.45),GradientOrigin=new Point(.84,.45),RadiusX=.65,RadiusY=.85}},0,0,998,590);
   Path ribbon=new Path{Data=Geometry.Parse("M690,-60 C660,90 780,170 1040,10 L1040,180 C740,130 900,400 1030,450 L1030,590 C800,375 715,370 670,490 C700,260 1040,160 690,-60 Z"),Fill=Brush("#40FFE2BC"),IsHitTestVisible=false};Put(ribbon,0,0,998,590);
   Put(new Ellipse{Fill=Brush("#FFCF9E")},141,111,302,9);TextBlock title=Copy("觉得 Token 不够用？",44,54,paid?545:465,43,"#080D32");title.FontWeight=FontWeights.Black;
   Copy(paid?"按需补充就好，TaldaNo 不用包月，想用就充！":"其实，TaldaNo 让你更自由、更省心地使用 AI！",44,133,paid?700:555,20,"#111746").FontWeight=FontWeights.Bold;Copy(paid?"充值后立即到账，用多少算多少，没有自动续费，余额长期有效。":"按需充值、用多少算多少，没有包月捆绑，钱包无压力，想用就用。",44,169,paid?740:550,14,"#607DAD");
   // Audiences other than 0 get the longer wording, with cash-specific phrasing for audience 1.
   // Audience 0 gets a shorter set.
   string[] titles=audience!=0?new[]{cash?"按需充值，即充即用":"即充即用","不包月，不自动续费",cash?"余额长期有效，不按月清零":"余额长期有效，不清零","不绑套餐，消费自己掌控"}:new[]{"即充即用","不包月 不自动续费","余额永远有效","没有套路"};
   string[] details=audience!=0?new[]{"需要多少充多少\n充值后立即到账\n马上就能使用","没有强制套餐\n不担心忘记取消后\n继续扣款","充值的 Token 永久有效\n这个月没用完\n下个月照样能用","不需要为了某个功能\n购买整月套餐\n用多少算多少"}:new[]{"充值后立即到账\n马上就能使用","没有强制套餐\n完全按需使用","充值的 Token 长期有效\n不用担心过期浪费","公开透明的计费方式\n用多少算多少"};
   // Cards form a 2 by 2 grid with 10-pixel gaps across and 9 down. On the paid layout card 3 sits
   // at x 44 + 375 = 419, y 201 + 114 = 315.
   double width=paid?365:264,height=105;for(int i=0;i<4;i++)TokenCard(i,titles[i],details[i],44+(i%2)*(width+10),201+(i/2)*(height+9),width,height,paid);
   double tipY=429,tipWidth=paid?910:538;Panel(44,tipY,tipWidth,60,"#FFF7EC","#FFF0DF");TokenIcon(4,52,tipY+6,47);Copy("小贴士",103,tipY+6,100,16,"#111746").FontWeight=FontWeights.Bold;Copy(paid?"TaldaNo 采用按需充值模式，相比动辄上百元的包月会员，让你用多少付多少，更灵活也更省钱。":"相比动辄上百元的包月会员，TaldaNo 让你用多少付多少，更灵活也更省钱。",103,tipY+31,tipWidth-70,12,"#6280AE");
   TextBlock heart=Copy("更灵活、更自由\n让每一次对话都有价值！♥",paid?559:449,109,paid?260:164,12,"#FF5927");heart.FontFamily=new FontFamily("KaiTi");heart.RenderTransform=new RotateTransform(-15);Path arrow=new Path{Data=Geometry.Parse("M0,35 Q70,-20 105,6 M94,-3 L105,6 L91,9"),Stroke=Brush("#FF732F"),Stretch=Stretch.Fill,StrokeThickness=3,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};Put(arrow,paid?606:493,143,108,40);
   if(paid){TextBlock note=Copy("好工具\n不该被束缚\n用多少，你说了算！",790,144,208,18,"#DFAE78");note.FontFamily=new FontFamily("KaiTi");note.LineHeight=34;note.RenderTransform=new RotateTransform(-15);Path line=new Path{Data=Geometry.Parse("M0,38 Q63,0 133,0"),Stroke=Brush("#F3C997"),StrokeThickness=4};Put(line,831,270,137,40);}
   else{double panelX=audience==1?600:623,panelWidth=audience==1?382:357;Border giftPanel=Panel(panelX,17,panelWidth,audience==1?473:463,"#FFFCF7","#FFF6EB");giftPanel.CornerRadius=new CornerRadius(17);giftPanel.Effect=new DropShadowEffect{Color=Color.FromRgb(255,173,80),BlurRadius=30,ShadowDepth=0,Opacity=.22};
     // The token gift uses its own art and a centered title, while the cash variant shows a banner
     // and a larger picture.
     if(!cash){Illustration("token-detail",638,32,327,231).Stretch=Stretch.Fill;Title("送你 ","5 元"," Token",638,270,327,29,"#FF4A13").TextAlignment=TextAlignment.Center;TextBlock giftCopy=Copy("我们希望你能继续体验 TaldaNo 的强大能力。\n这份 5 元 Token 已为你准备好，领取后即可使用。",638,316,327,14,"#6380AD");giftCopy.TextAlignment=TextAlignment.Center;giftCopy.LineHeight=21;}
     else{Panel(615,32,259,31,"#FFE6DA","#FFE6DA").CornerRadius=new CornerRadius(16);Copy("用掉账户里剩余的 3 元 Token",629,37,254,17,"#D82512").FontWeight=FontWeights.Bold;Illustration("cash-detail",610,66,365,310).Stretch=Stretch.Fill;}
     // The claim button sits 16 pixels inside the gift panel and takes the panel width minus 32,
     // so it follows the panel's audience-specific size.
     claimButton=Button(cash?"立即领取 3 元现金红包":"立即领取",panelX+16,cash?380:367,panelWidth-32,cash?62:49,Claim,"gold");
     // ApplyTemplate builds the button's control template now, so its named "Face" border can be
     // found and given a pill shape before first layout. If the template has no such part, the
     // default corners stay.
     claimButton.Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString(cash?"#FF805F":"#FFBF71"),(Color)ColorConverter.ConvertFromString(cash?"#FF132A":"#FF5103"),0);claimButton.Foreground=Brushes.White;claimButton.FontSize=cash?23:21;claimButton.ApplyTemplate();if(claimButton.Template.FindName("Face",claimButton) is Border face)face.CornerRadius=new CornerRadius(32);StackPanel buttonContent=new StackPanel{Orientation=Orientation.Horizontal};Path gift=new Path{Data=Geometry.Parse("M2,12 L30,12 L30,19 L2,19 Z M5,19 L27,19 L27,34 L5,34 Z M16,12 L16,34 M16,12 C-4,10 5,-6 16,12 C27,-6 36,10 16,12"),Stroke=Brushes.White,StrokeThickness=2.5,Width=34,Height=36,Margin=new Thickness(0,0,10,0),Stretch=Stretch.Uniform};buttonContent.Children.Add(gift);TextBlock buttonText=Label(cash?"立即领取 3 元现金红包":"立即领取",cash?23:21,"#FFFFFF");buttonText.VerticalAlignment=VerticalAlignment.Center;buttonText.FontWeight=FontWeights.Bold;buttonContent.Children.Add(buttonText);claimButton.Content=buttonContent;Copy("领取后自动发放到你的账户，可直接使用",panelX+18,cash?456:436,panelWidth-36,12,"#7188AC").TextAlignment=TextAlignment.Center;}
   // Unlike the other pages, this footer changes the continue button's colors and font size after
   // Button has applied the gold theme.
   Put(new Border{Background=Brush("#DDFFFFFF"),BorderBrush=Brush("#F2F3F6"),BorderThickness=new Thickness(0,1,0,0)},0,512,998,78);primary=Button("✦  继续使用 TaldaNo  →",32,523,300,51,Keep,"gold");primary.Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFD18C"),(Color)ColorConverter.ConvertFromString("#FFA644"),30);primary.Foreground=Brush("#A52A08");primary.FontSize=23;
  }
  /// <summary>
  /// Builds a 64-pixel icon as a filled circle followed by a stroked path. TutorialIcon and
  /// AnswerIcon depend on that child order when they recolor it.
  /// </summary>
  private FrameworkElement DiscoverIcon(int index){
   string[] colors={"#2499FF","#FF664C","#12AE81","#7743FF","#7A7257","#FF4776","#6650FF","#08B475"};
   string[] backgrounds={"#DBF1FF","#FFE9DF","#DDF9EE","#ECE2FF","#FFF0C7","#FFE6EC","#E9E4FF","#DDF6E9"};
   string[] data={"M16,10 L38,10 L47,19 L47,48 L16,48 Z M38,10 L38,20 L47,20 M23,24 L36,24 M23,31 L36,31 M23,38 L31,38 M34,46 L49,31 L55,37 L40,52 L32,54 Z",
    "M15,14 L49,14 Q53,14 53,18 L53,47 Q53,51 49,51 L15,51 Q11,51 11,47 L11,18 Q11,14 15,14 Z M12,43 L26,29 L37,41 L45,32 L53,41 M42,24 A3,3 0 1 1 36,24 A3,3 0 1 1 42,24",
    "M29,12 L50,16 L50,49 L29,53 Z M12,19 L35,19 L35,47 L12,47 Z M40,23 L46,23 M40,30 L46,30 M40,37 L46,37 M19,39 L19,26 L25,26 Q32,32 25,34 L19,34",
    "M23,19 L11,31 L23,43 M42,19 L54,31 L42,43 M36,14 L27,49",
    "M13,15 L51,15 Q54,15 54,18 L54,39 Q54,42 51,42 L13,42 Q10,42 10,39 L10,18 Q10,15 13,15 Z M32,42 L32,51 M22,52 L42,52",
    "M13,48 L13,39 M24,48 L24,32 M35,48 L35,37 M46,48 L46,23 M12,31 L26,18 L36,25 L51,10 M41,10 L51,10 L51,20",
    "M15,15 L49,15 Q54,15 54,21 L54,44 Q54,49 49,49 L15,49 Q10,49 10,44 L10,21 Q10,15 15,15 Z M27,23 L41,32 L27,41 Z",
    "M51,34 A19,19 0 1 1 13,34 A19,19 0 1 1 51,34 M32,21 L32,34 L42,34 M12,13 L19,9 M45,9 L52,14 M18,51 L14,55 M47,51 L51,55"};
   Canvas icon=new Canvas{Width=64,Height=64};icon.Children.Add(new Ellipse{Width=64,Height=64,Fill=Brush(backgrounds[index])});icon.Children.Add(new Path{Data=Geometry.Parse(data[index]),Stroke=Brush(colors[index]),StrokeThickness=index==5?4.5:3,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});return icon;
  }
  /// <summary>
  /// Shows eight example task areas as cards. Each card opens an overlay with sample requests for
  /// that area.
  /// </summary>
  private void DiscoverDetail(){
   Put(new Border{Background=new LinearGradientBrush(Colors.White,(Color)ColorConverter.ConvertFromString("#F5F2FF"),25)},0,0,998,590);Put(new Path{Data=Geometry.Parse("M350,0 L690,0 L300,330 L100,330 Z M950,0 L998,0 L998,180 L620,510 L420,510 Z"),Fill=Brush("#65FFFFFF")},0,0,998,590);Put(new Ellipse{Fill=Brush("#D9C9FF")},48,104,330,8);
   Title("","不知道","能做什么？",44,48,525,44,"#8A5AFF");Copy("其实，TaldaNo 能帮你处理很多工作和生活中的问题！",44,120,590,20,"#192650").FontWeight=FontWeights.Bold;Copy("点一下，就能开始试试。让 AI 帮你多做一点，你可以更轻松一点。",44,153,600,14,"#6B83B3");
   Illustration("discover",704,5,272,172);TextBlock note=Copy("不只是聊天，\n而是能帮你干活的 AI 助手！",500,78,250,16,"#9464FF");note.FontFamily=new FontFamily("KaiTi");note.RenderTransform=new RotateTransform(-14);Put(new Path{Data=Geometry.Parse("M0,32 Q75,-12 132,6 M123,1 L132,6 L127,14"),Stroke=Brush("#A177FF"),StrokeThickness=2.5,Stretch=Stretch.Fill},552,105,141,35);TextBlock hand=Copy("点一下\n发现更多可能！",922,151,76,12,"#A17AE7");hand.FontFamily=new FontFamily("KaiTi");
   string[] descriptions={"帮你搞定各种文案","生成你想要的图片","快速生成精美PPT","写代码、改代码、解决报错","解决电脑使用问题","帮你分析数据和市场","用 AI 生成精彩视频","自动化执行，省时省心"};
   string[] examples={"“写一份工作总结”\n“生成一篇小红书笔记”\n“帮我润色一段文字”","“画一张产品宣传图”\n“生成一张朋友圈配图”\n“帮我设计一个海报”","“帮我做一份项目汇报PPT”\n“生成一份工作述职PPT”\n“把这段内容做成PPT”","“帮我写一个Python脚本”\n“解释这段代码的意思”\n“帮我修复这个报错”","“电脑运行慢怎么办”\n“帮我清理系统垃圾”\n“教我如何设置高性能模式”","“分析这只股票的走势”\n“解读最新的财经新闻”\n“帮我做一份行业分析报告”","“生成一个 5 秒的产品视频”\n“做一个短视频脚本”\n“把这张图做成动态视频”","“每天早上帮我总结新闻”\n“定时整理我的文件”\n“定时提醒我做重要的事”"};
   string[] backgrounds={"#F1FAFF","#FFF7F3","#F1FCF9","#F8F5FF","#FFFAEC","#FFF3F5","#F3F4FF","#EDFCF3"};string[] accents={"#3C9AFF","#F98772","#36B998","#9364F4","#D6AE68","#EF7594","#8B81EE","#49C597"};
   for(int index=0;index<8;index++){
    // content is a fixed 218 by 143 canvas, so each card's text is positioned absolutely and does
    // not reflow.
    int item=index;Canvas content=new Canvas{Width=218,Height=143};FrameworkElement icon=DiscoverIcon(index);Canvas.SetLeft(icon,13);Canvas.SetTop(icon,11);content.Children.Add(icon);
    TextBlock heading=Label(featureNames[index],16,"#222952");heading.FontWeight=FontWeights.Bold;Canvas.SetLeft(heading,89);Canvas.SetTop(heading,17);content.Children.Add(heading);
    TextBlock description=Label(descriptions[index],12,"#5F7AAC");description.Width=125;Canvas.SetLeft(description,89);Canvas.SetTop(description,42);content.Children.Add(description);
    TextBlock arrow=Label("›",21,accents[index]);Canvas.SetLeft(arrow,201);Canvas.SetTop(arrow,5);content.Children.Add(arrow);
    TextBlock example=Label(examples[index],12,"#5C79A9");example.LineHeight=18;example.Width=194;Canvas.SetLeft(example,17);Canvas.SetTop(example,81);content.Children.Add(example);
    // Cards form a 4 by 2 grid, 235 pixels apart across and 158 down. Index 5 lands at x 271, y
    // 345, and its overlay title joins the feature name with a fixed suffix.
    Button card=new Button{Content=content,Padding=new Thickness(0),Background=new LinearGradientBrush(Colors.White,(Color)ColorConverter.ConvertFromString(backgrounds[index]),55),BorderBrush=Brushes.White,BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Stretch};card.Effect=new DropShadowEffect{Color=Color.FromRgb(178,164,211),Opacity=.1,BlurRadius=12,ShadowDepth=3};card.Click+=(sender,e)=>OpenExample(featureNames[item]+" · 试试这样说",examples[item]);Put(card,36+(index%4)*235,187+(index/4)*158,224,149);detailCards.Add(card);
   }
   TextBlock cta=Copy("让 AI 成为你的生产力伙伴！",378,533,270,20,"#A279F6");cta.FontFamily=new FontFamily("KaiTi");cta.RenderTransform=new RotateTransform(-5);Put(new Path{Data=Geometry.Parse("M0,5 C30,33 45,-15 29,1 C14,18 47,25 65,12 L58,10 M65,12 L60,20"),Stroke=Brush("#B395FF"),StrokeThickness=1.8,Stretch=Stretch.Fill},584,535,68,23);primary=Button("✦  继续使用 TaldaNo  →",682,518,282,55,Keep,"purple");primary.Foreground=Brush("#8C5CFF");primary.Background=Gradient("#F1EAFF","#E2D6FF");
  }
  /// <summary>
  /// Eleven color, background and path triples indexed together. Indexes 0, 4, 8 and 9 are filled;
  /// the others are outlines.
  /// </summary>
  private FrameworkElement RetentionIcon(int index){
   string[] colors={"#FF785A","#429BFF","#06CAA0","#9565FF","#02AF91","#F77735","#189BFA","#8951FF","#00AB80","#42BA85","#249FFF"};string[] backgrounds={"#FFF0EB","#E7F4FF","#DDFAF0","#F0E9FF","#E0F8EF","#FFF1DC","#E0F5FF","#EDE5FF","#DDF8EF","#E3F6E8","#DFF1FF"};
   string[] data={"M38,12 Q43,6 48,11 Q52,15 46,20 L34,32 L25,24 Z M24,24 L39,38 L28,52 Q17,49 11,39 Z M20,37 L14,45 M27,42 L22,50","M18,18 L46,18 L46,46 L18,46 Z M25,25 L39,25 L39,39 L25,39 Z M24,10 L24,18 M32,10 L32,18 M40,10 L40,18 M24,46 L24,54 M32,46 L32,54 M40,46 L40,54 M10,24 L18,24 M10,32 L18,32 M10,40 L18,40 M46,24 L54,24 M46,32 L54,32 M46,40 L54,40","M13,27 A20,20 0 0 1 50,23 L52,15 M50,23 L41,23 M51,37 A20,20 0 0 1 14,41 L12,49 M14,41 L23,41","M15,29 L32,12 L49,29 M32,14 L32,43 M17,49 L23,43 M42,49 L47,44 M30,53 L33,50","M14,22 L45,14 L48,25 M13,22 L51,22 L51,49 L13,49 Z M39,31 L54,31 L54,41 L39,41 Z M44,36 L46,36","M12,17 L51,17 L51,47 L12,47 Z M13,27 L51,27 M18,36 L27,36 M10,10 L55,55","M17,43 C2,41 5,24 18,23 C18,6 45,6 46,24 C61,25 61,41 48,43 M24,31 L24,48 M18,42 L24,48 L30,42 M40,47 L40,30 M34,36 L40,30 L46,36","M53,32 A21,21 0 1 1 11,32 A21,21 0 1 1 53,32 M32,19 L32,33 L43,33","M8,24 L32,14 L56,24 L32,34 Z M18,30 L18,43 Q32,53 46,43 L46,30 M55,25 L55,42","M32,51 L32,30 C15,32 10,22 12,14 C28,12 33,22 32,30 C31,16 42,12 54,14 C53,27 43,33 32,30 M20,52 L44,52","M23,23 C23,9 45,10 45,24 C45,32 33,31 33,40 M33,48 L33,50"};
   Canvas icon=new Canvas{Width=64,Height=64};icon.Children.Add(new Ellipse{Fill=Brush(backgrounds[index]),Width=64,Height=64});icon.Children.Add(new Path{Data=Geometry.Parse(data[index]),Fill=(index==0||index==4||index==8||index==9)?Brush(colors[index]):Brushes.Transparent,Stroke=Brush(colors[index]),StrokeThickness=3.5,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});return icon;
  }
  /// <summary>
  /// Index 5 reuses retention icon 10. Indexes 0 to 4 take the matching discover icon and recolor
  /// its first child (the circle) and second child (the path) with this page's palette.
  /// </summary>
  private FrameworkElement TutorialIcon(int index){if(index==5)return RetentionIcon(10);Canvas icon=(Canvas)DiscoverIcon(index);string[] colors={"#279BFF","#FF664A","#FF7737","#00B994","#9661FF"};string[] backgrounds={"#DBF1FF","#FFEAE2","#FFF0DB","#D9F9EE","#ECE2FF"};((Ellipse)icon.Children[0]).Fill=Brush(backgrounds[index]);((Path)icon.Children[1]).Stroke=Brush(colors[index]);return icon;}
  /// <summary>
  /// Draws a vertical white-to-tint wash over the canvas, then stretches the scene art from
  /// illustrationX to the right edge, 510 pixels tall. Its left 17 percent fades in from
  /// transparent, so the art blends into the text area.
  /// </summary>
  private void SceneBackground(string asset,string tint,double illustrationX){Put(new Border{Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"),(Color)ColorConverter.ConvertFromString(tint),90)},0,0,998,590);Image illustration=Illustration(asset,illustrationX,0,998-illustrationX,510);illustration.Stretch=Stretch.Fill;illustration.OpacityMask=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Colors.Transparent,0),new GradientStop(Colors.White,.17),new GradientStop(Colors.White,1)},0);}
  /// <summary>
  /// A rotated handwritten-style note at a fixed y of 92, with a curved stroke under it that starts
  /// 42 pixels right of the note.
  /// </summary>
  private void SceneNote(string text,string ink,double x){TextBlock note=Copy(text,x,92,250,19,ink);note.FontFamily=new FontFamily("KaiTi");note.RenderTransform=new RotateTransform(-13);Put(new Path{Data=Geometry.Parse("M0,30 Q60,-5 115,4"),Stroke=Brush(ink),StrokeThickness=2.3,Stretch=Stretch.Fill},x+42,132,117,30);}
  /// <summary>
  /// Builds a card on an absolute canvas two pixels smaller than the button. The compact form uses
  /// a 44-pixel icon with the description below it across the full width; the full form uses a
  /// 74-pixel icon with the text beside it. The card is added to detailCards.
  /// </summary>
  private void SceneCard(FrameworkElement icon,string title,string description,double x,double y,double width,double height,string tint,string accent,bool compact,Action action){
   Canvas content=new Canvas{Width=width-2,Height=height-2};
   Viewbox iconBox=new Viewbox{Child=icon,Width=compact?44:74,Height=compact?44:74};Canvas.SetLeft(iconBox,compact?10:14);Canvas.SetTop(iconBox,13);content.Children.Add(iconBox);
   double textX=compact?66:108;TextBlock heading=Label(title,compact?12:16,"#182854");heading.FontWeight=FontWeights.Bold;heading.Width=width-textX-16;Canvas.SetLeft(heading,textX);Canvas.SetTop(heading,18);content.Children.Add(heading);
   TextBlock detail=Label(description,compact?12:14,"#6684B0");detail.LineHeight=compact?17:19;detail.Width=compact?width-24:width-textX-8;Canvas.SetLeft(detail,compact?12:textX);Canvas.SetTop(detail,compact?65:48);content.Children.Add(detail);
   TextBlock arrow=Label("›",20,accent);Canvas.SetLeft(arrow,width-24);Canvas.SetTop(arrow,9);content.Children.Add(arrow);
   Button card=new Button{Content=content,Padding=new Thickness(0),Background=new LinearGradientBrush(Colors.White,(Color)ColorConverter.ConvertFromString(tint),45),BorderBrush=Brush("#FFFFFF"),BorderThickness=new Thickness(1)};card.Click+=(sender,e)=>action();Put(card,x,y,width,height);detailCards.Add(card);
  }
  /// <summary>
  /// A negative iconIndex draws the shared tip icon from TokenIcon and a blue heading; any other
  /// value draws that retention icon and a green heading.
  /// </summary>
  private void SceneTip(string text,double width,string tint,int iconIndex){Panel(44,430,width,62,tint,tint);if(iconIndex<0)TokenIcon(4,51,439,45);else Put(new Viewbox{Child=RetentionIcon(iconIndex)},51,439,45,45);Copy("小贴士",104,439,100,14,iconIndex<0?"#344F8C":"#159B7D").FontWeight=FontWeights.Bold;Copy(text,104,462,width-72,12,"#7490B2");}
  /// <summary>
  /// purple switches both the theme and the colors set afterward; left is only a hint, as Button
  /// places continue buttons by page and topic.
  /// </summary>
  private void SceneFooter(bool left,bool purple){Put(new Border{Background=Brush("#EFFFFFFF")},0,508,998,82);primary=Button("✦  继续使用 TaldaNo  →",left?30:682,521,280,54,Keep,purple?"purple":"mint");primary.Background=purple?Gradient("#CDBBFF","#9573FF"):Gradient("#E3FFF5","#CAFAE9");primary.Foreground=Brush(purple?"#FFFFFF":"#00AA83");}
  /// <summary>
  /// Four remedy cards. Each opens an overlay that explains the step and states that this preview
  /// performs no action.
  /// </summary>
  private void PerformanceDetail(){
   SceneBackground("performance-v2","#F0F7FF",562);
   Title("软件有点卡？","","",44,52,550,43,"#101B37");Copy("别着急！试试下面这些方法，通常就能解决。",44,120,590,20,"#1C284C").FontWeight=FontWeights.Bold;Copy("TaldaNo 会持续优化体验，让你用得更流畅、更稳定。",44,155,590,14,"#6888B5");SceneNote("优化一下，\n又能满血工作啦！♥","#548FFF",547);
   string[] titles={"清理缓存","关闭不必要的程序","重启软件","检查更新"},details={"清理临时文件，释放空间\n让软件运行更流畅","减少内存占用\n提升运行速度","快速解决大多数异常问题\n简单有效","使用最新版本\n获得更好的性能和稳定性"};
   string[] instructions={"先保存正在进行的任务，再从应用设置中的缓存管理检查可清理内容。\n\n此预览不会删除缓存或文件。","先保存工作，通过系统任务管理器查看并关闭不再使用的程序。\n\n此预览不会关闭任何进程。","保存内容后退出 TaldaNo，再重新打开。\n\n此预览不会重启应用。","在正式应用的设置或关于页面检查更新。\n\n此预览不联网，也不会安装更新。"};
   // The 2 by 2 grid steps 300 across and 115 down. Tints and accents are picked from inline
   // arrays by the same index as the title.
   for(int index=0;index<4;index++){int item=index;SceneCard(RetentionIcon(index),titles[index],details[index],44+(index%2)*300,191+(index/2)*115,288,103,new[]{"#FFF4EF","#F0F8FF","#ECFCF4","#F4EFFF"}[index],new[]{"#FF8161","#4A95FF","#17BE96","#9A70E7"}[index],false,()=>OpenExample(titles[item],instructions[item]));}
   SceneTip("如果问题仍未解决，可以尝试重启电脑，或检查网络连接是否正常。",911,"#EAF3FF",-1);SceneFooter(false,true);
  }
  /// <summary>
  /// Six compact example cards in three columns. Each opens an overlay that adds a fixed line of
  /// prompting advice after the example text.
  /// </summary>
  private void TutorialDetail(){
   SceneBackground("tutorial-v2","#F0FBF6",573);
   Title("有些功能","不会用","？",44,52,670,43,"#009B77");Copy("没关系！我们准备了简单的示例，帮你快速上手。",44,120,665,20,"#20344F").FontWeight=FontWeights.Bold;Copy("TaldaNo 操作很简单，用自然语言告诉它你的需求，就能完成很多任务。",44,155,665,14,"#6988AE");SceneNote("不会用也没关系，\n一句话就能搞定！♥","#109F7A",507);
   string[] titles={"写作类不会用","图片类不会用","PPT不会做","编程/开发不会用","电脑问题不会处理","不知道怎么提问"},examples={"“帮我写一份工作总结”\n“生成一篇小红书文案”","“生成一张产品宣传图”\n“把这张图改成海报风格”","“帮我做一份工作汇报PPT”\n“把这段内容做成PPT”","“帮我写一个 Python 脚本”\n“解释这段代码的意思”","“电脑运行很慢怎么办”\n“帮我清理系统垃圾”","“我该怎么描述我的需求？”\n“能给我一个提问模板吗？”"};
   for(int index=0;index<6;index++){int item=index;SceneCard(TutorialIcon(index),titles[index],examples[index],39+(index%3)*220,191+(index/3)*121,210,111,new[]{"#EDF8FF","#FFF4EF","#FFF9E9","#ECFBF4","#F4EDFF","#EFFAFF"}[index],"#39AAAB",true,()=>OpenExample(titles[item]+" · 示例",examples[item]+"\n\n补充你的背景、目标和输出要求，再把这句话发送给 TaldaNo。"));}
   SceneTip("你可以直接用日常说话的方式提问，不需要专业术语。描述得具体，TaldaNo 就能帮到你！",710,"#EAF8EF",8);SceneFooter(false,false);
  }
  /// <summary>
  /// Four reassurance cards using retention icons 4 to 7. Each overlay adds a line saying the
  /// account page is the authority on details.
  /// </summary>
  private void LaterDetail(){
   SceneBackground("later-v2","#F2FBF5",566);
   Title("暂时","用不上","吗？",44,52,620,43,"#009B7B");Copy("没关系，TaldaNo 一直在这里，随时欢迎你回来。",44,120,650,20,"#23324F").FontWeight=FontWeights.Bold;Copy("不用担心错过什么，你的账号和数据都会为你保留。",44,155,650,14,"#6988AF");SceneNote("现在不用也没关系，\n需要时再回来就好！♥","#078E74",529);
   string[] titles={"余额长期有效","不包月 · 不自动续费","账号与数据保留","需要时随时回来"},descriptions={"你购买的 Token 会一直保留\n不会过期，随时可以使用。","TaldaNo 没有订阅制，\n不会自动扣费，请放心。","你的账号、对话记录\n和设置都会为你保留。","不管是学习、工作还是生活，\nTaldaNo 都在这里等你。"};
   for(int index=0;index<4;index++){int item=index;SceneCard(RetentionIcon(index+4),titles[index],descriptions[index],44+(index%2)*321,187+(index/2)*115,309,104,new[]{"#EDFCF6","#FFF9EC","#F1FAFF","#F7F1FF"}[index],"#26B4A0",false,()=>OpenExample(titles[item],descriptions[item]+"\n\n具体账户信息以 TaldaNo 账户页面为准。"));}
   SceneTip("很多用户在一段时间后再次回来使用 TaldaNo，发现它已经变得更强大了，功能也更丰富。",714,"#EAF7EF",9);SceneFooter(true,false);
  }
  /// <summary>
  /// Three comparison cards. The second and third jump to other help topics through Help, and the
  /// first shows a fixed overlay.
  /// </summary>
  private void OtherAiDetail(){
   DetailBackground("#F1EDFF");Illustration("conversation",700,61,259,240);Title("已经有","其他 AI","？",47,53,759,43,"#8D65E8");
   Copy("没关系，不同工具可以各有所长。",48,121,710,21,"#263D61").FontWeight=FontWeights.Bold;Copy("用同一个真实任务试一试，看看哪种方式更适合你。",48,163,703,15,"#718DB0");
   string[] titles={"同题体验","换个模型","试试创作与工具"};string[] descriptions={"比较回答的完整性\n和实际可用程度","用适合任务的模型\n探索不同回答风格","从文案、图片或代码开始\n看看能否减少重复工作"};
   // Card 1 opens topic 0 (answers and models) and card 2 opens topic 2 (task examples). Both go
   // through Show, so the page is rebuilt and detailIndex changes.
   for(int index=0;index<3;index++){int item=index;StackPanel content=new StackPanel{Width=264};content.Children.Add(new Viewbox{Child=index==0?AnswerIcon(0):index==1?AnswerIcon(1):DiscoverIcon(1),Width=54,Height=54,Margin=new Thickness(0,0,0,8)});TextBlock title=Label(titles[index],16,"#344064");title.FontWeight=FontWeights.Bold;title.TextAlignment=TextAlignment.Center;content.Children.Add(title);TextBlock detail=Label(descriptions[index],14,"#7B86A4");detail.TextAlignment=TextAlignment.Center;detail.LineHeight=22;detail.Margin=new Thickness(0,8,0,0);content.Children.Add(detail);Button card=new Button{Content=content,Padding=new Thickness(10),Background=Gradient("#FFFFFF","#F6F2FF"),BorderBrush=Brush("#E9E3F5")};card.Click+=(sender,e)=>{if(item==1)Help("",0);else if(item==2)Help("",2);else OpenExample("同题体验","选择一个真实任务，将同一任务交给你常用的 AI 和 TaldaNo，比较结果是否准确、完整、便于使用。");};Put(card,44+index*307,239,296,172);detailCards.Add(card);}
   Tip("选择适合你的工具就好。也欢迎把使用体验和建议告诉我们。",47,426,904,"#F4F0FD");DetailFooter("purple",false);
  }
  /// <summary>
  /// A free-text and tag form whose contents persist in feedback and feedbackTags across rebuilds.
  /// SubmitFeedback sends it.
  /// </summary>
  private void FeedbackDetail(){
   SceneBackground("feedback-v2","#F8FCFF",569);SceneNote("和你一起\n让 TaldaNo 变得更好！♥","#1696C0",580);Title("还有什么想","告诉我们","？",44,52,650,40,"#009E7D");Copy("你的意见会直接帮助我们改进 TaldaNo，写什么都可以。",44,120,660,19,"#223A5B").FontWeight=FontWeights.Bold;Copy("无论是功能建议、使用问题，还是其他想法，我们都非常重视。",44,155,660,14,"#7190B0");
   // The box is capped at 500 characters and starts from the saved text.
   Panel(44,193,639,192,"#FFFFFF","#DCEAF5");feedbackInput=new TextBox{Text=feedback,MaxLength=500,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=15,Padding=new Thickness(14,12,14,25)};Put(feedbackInput,56,205,615,166);
   TextBlock placeholder=Copy("比如：哪里不好用、缺少什么功能、哪些地方让你不舒服，\n或者你希望 TaldaNo 怎么改……",96,219,545,14,"#9BB0C9");placeholder.IsHitTestVisible=false;placeholder.Visibility=feedback.Length==0?Visibility.Visible:Visibility.Hidden;
   TextBlock count=Copy(feedback.Length+" / 500",603,348,58,12,"#93A8BF");count.TextAlignment=TextAlignment.Right;TextBlock pencil=Copy("✎",69,217,26,19,"#92B1D4");pencil.IsHitTestVisible=false;pencil.Visibility=placeholder.Visibility;
   // Each edit saves the text, updates the counter and placeholder, and clears any earlier submit
   // status so an old success or error message does not linger.
   feedbackInput.TextChanged+=(sender,e)=>{feedback=feedbackInput.Text;count.Text=feedback.Length+" / 500";pencil.Visibility=feedback.Length==0?Visibility.Visible:Visibility.Hidden;placeholder.Visibility=feedback.Length==0?Visibility.Visible:Visibility.Hidden;if(feedbackStatus!=null)feedbackStatus.Text="";};
   // Tags toggle the same way as survey reasons. The Tag value "selected" is what the FeedbackTag
   // style reads to highlight a chosen tag, and the template's Face border is rounded into a pill.
   string[] tags={"功能建议","使用体验问题","界面优化","价格相关","其他"};tagButtons.Clear();for(int index=0;index<tags.Length;index++){string tag=tags[index];Button button=new Button{Style=(Style)window.FindResource("FeedbackTag"),Tag=feedbackTags.Contains(tag)?"selected":"",Content=tag,FontSize=12,Padding=new Thickness(7,4,7,4),HorizontalContentAlignment=HorizontalAlignment.Center};button.Click+=(sender,e)=>{if(!feedbackTags.Add(tag))feedbackTags.Remove(tag);button.Tag=feedbackTags.Contains(tag)?"selected":"";if(feedbackStatus!=null)feedbackStatus.Text="";};Put(button,44+index*90,398,84,32);button.ApplyTemplate();if(button.Template.FindName("Face",button) is Border face)face.CornerRadius=new CornerRadius(16);tagButtons.Add(button);}
   Copy("选填，不想填写也没关系～",531,408,159,12,"#8196B0");feedbackStatus=Copy("",44,455,620,12,"#139D7A");primary=Button("➤  提交意见",686,519,278,54,SubmitFeedback,"mint");
  }
  /// <summary>
  /// Index 1 reuses retention icon 2, and index 3 recolors discover icon 0. Indexes 0 and 2 are
  /// drawn here in blue and purple.
  /// </summary>
  private FrameworkElement AnswerIcon(int index){
   if(index==1)return RetentionIcon(2);
   if(index==3){Canvas document=(Canvas)DiscoverIcon(0);((Ellipse)document.Children[0]).Fill=Brush("#FFF0DD");((Path)document.Children[1]).Stroke=Brush("#FF8C32");return document;}
   Canvas icon=new Canvas{Width=64,Height=64};icon.Children.Add(new Ellipse{Width=64,Height=64,Fill=Brush(index==0?"#E3F3FF":"#EEE6FF")});
   icon.Children.Add(new Path{Data=Geometry.Parse(index==0?"M14,16 L50,16 L50,43 L31,43 L23,50 L23,43 L14,43 Z M22,28 L24,28 M31,28 L33,28 M40,28 L42,28":"M13,19 L51,19 M13,32 L51,32 M13,45 L51,45 M23,14 L23,24 M41,27 L41,37 M29,40 L29,50"),Stroke=Brush(index==0?"#168CFA":"#9865FF"),StrokeThickness=4,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round});return icon;
  }
  /// <summary>
  /// Help for unsatisfying answers: four tip cards on the left and a read-only model list in a
  /// panel on the right.
  /// </summary>
  private void AnswerDetail(){
   Put(new Border{Background=new RadialGradientBrush((Color)ColorConverter.ConvertFromString("#DEF1FF"),Colors.White){Center=new Point(.65,.3),GradientOrigin=new Point(.65,.3),RadiusX=.8,RadiusY=.9}},0,0,998,590);
   Illustration("answer-v2",415,95,182,269).Stretch=Stretch.Fill;Put(new Ellipse{Fill=Brush("#87C8FF")},150,123,211,8);
   Title("回答不够满意？","","",47,61,520,46,"#12284A");Copy("换个模型或调整提问方式，\n也许会得到更好的答案！",48,153,405,22,"#667F9F").LineHeight=29;Copy("不同模型擅长不同领域，你可以根据需求自由切换。",48,225,531,13,"#86A0BB");
   TextBlock note=Copy("换个模型试试～\n也许更懂你！♥",422,56,205,17,"#2F96FF");note.FontFamily=new FontFamily("KaiTi");note.RenderTransform=new RotateTransform(-18);Put(new Path{Data=Geometry.Parse("M0,25 Q35,-5 70,0"),Stroke=Brush("#78BFFF"),StrokeThickness=2,StrokeDashArray=new DoubleCollection{3,2},Stretch=Stretch.Fill},454,87,72,28);
   string[] tips={"换个模型试试","重新描述问题","调整提示词","查看示例"};string[] details={"不同模型\n会有不同风格的回答","尽量具体一些\n效果会更好","告诉 AI 你的需求\n比如角色、风格、格式","参考优秀案例\n更容易得到满意答案"};
   string[] guidance={"在右侧选择一个模型，可查看选中状态。正式接入后会将选择带回 TaldaNo。","请补充：你希望完成什么、已有的背景，以及最终需要什么格式。","你是一位[角色]。请根据[背景]完成[任务]，使用[风格]，输出为[格式]。","请作为一名编辑，把下面这段介绍改成 200 字以内的产品说明，保留事实，语气简洁。"};
   string[] tints={"#F1F9FF","#EEFAF6","#F7F3FF","#FFF9EF"};
   // Tip cards sit 137 pixels apart in one row, and each opens its guidance text in an overlay.
   for(int index=0;index<4;index++){
    int item=index;StackPanel content=new StackPanel{Width=128};content.Children.Add(new Viewbox{Child=AnswerIcon(index),Width=52,Height=52,Margin=new Thickness(0,0,0,6)});
    TextBlock heading=Label(tips[index],13,"#344B75");heading.TextAlignment=TextAlignment.Center;heading.FontWeight=FontWeights.Bold;content.Children.Add(heading);
    TextBlock detail=Label(details[index],12,"#8294B4");detail.Width=128;detail.TextWrapping=TextWrapping.Wrap;detail.TextAlignment=TextAlignment.Center;detail.LineHeight=17;detail.Margin=new Thickness(0,5,0,0);content.Children.Add(detail);
    Button card=new Button{Content=content,Padding=new Thickness(2,4,2,4),Background=Gradient("#FFFFFF",tints[index]),BorderBrush=Brush("#EAF2FA")};card.Click+=(sender,e)=>OpenExample(tips[item],guidance[item]);Put(card,47+index*137,266,132,148);detailCards.Add(card);
   }
   Panel(47,427,543,78,"#FFF9EF","#FFF2DF");TokenIcon(4,56,437,45);Copy("小贴士",106,437,130,15,"#536581").FontWeight=FontWeights.Bold;Copy("如果当前模型的回答不够理想，可以尝试更换模型，\n或者调整提问方式，通常能获得更符合预期的结果。",106,460,420,12,"#7C91AE").LineHeight=17;
   Border panel=Panel(600,19,382,461,"#FBFDFF","#F2F8FF");panel.CornerRadius=new CornerRadius(18);panel.Effect=new DropShadowEffect{Color=Color.FromRgb(148,205,244),Opacity=.23,ShadowDepth=0,BlurRadius=24};
   Copy("选择模型",619,32,170,18,"#243754").FontWeight=FontWeights.Bold;Button("模型对比说明 ›",853,29,119,32,()=>OpenExample("模型对比说明","这些名称和消耗倍率按文档示例展示，并非实时模型目录。\n\n基础模型适合快速问答；复杂任务可尝试其他模型。请在 TaldaNo 主程序中选择实际可用的模型。"),"link").FontSize=12;Copy("可识别图片",619,70,300,12,"#91A0B6");
   modelButtons.Clear();
   for(int index=0;index<modelNames.Length;index++){
    // The first five models use 47-pixel rows starting at y 91; the rest use 35-pixel rows from y
    // 357 under a second heading drawn once, at index 5. Index 6 lands at y 392.
    double top=index<5?91+index*47:357+(index-5)*35;if(index==5)Copy("仅文字",619,334,200,12,"#91A0B6");
    Grid row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(34)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(54)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(43)});
    // Illustration always puts the image on the body, so it is removed there before being added to
    // the row grid, since an element can have only one parent.
    Image logo=Illustration(index<3?"brand-qwen-color":index<5?"brand-kimi":index<7?"brand-deepseek-color":"brand-minimax-color",0,0,25,25);body.Children.Remove(logo);logo.VerticalAlignment=VerticalAlignment.Center;logo.HorizontalAlignment=HorizontalAlignment.Left;row.Children.Add(logo);
    StackPanel text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};TextBlock name=Label(modelNames[index],index==0?12:13,"#35445D");name.FontWeight=FontWeights.SemiBold;text.Children.Add(name);if(index<5)text.Children.Add(Label(index==0?"默认模型 · 低延迟，适合大多数场景":"全力为你解答",12,"#98A5B8"));Grid.SetColumn(text,1);row.Children.Add(text);
    // Indexes 2 to 4 get the warm badge and the high-usage label. The badge text is a fixed dash.
    bool costly=index>=2&&index<=4;Border badge=new Border{Background=Brush(costly?"#FFF0ED":"#EDF6FF"),CornerRadius=new CornerRadius(5),Padding=new Thickness(3,2,3,2),VerticalAlignment=VerticalAlignment.Center};TextBlock rate=Label("—",12,costly?"#F87161":"#7AB4ED");rate.TextAlignment=TextAlignment.Center;badge.Child=rate;Grid.SetColumn(badge,2);row.Children.Add(badge);
    TextBlock state=Label(index==selectedModel?"✓":costly?"高消耗":"",12,index==selectedModel?"#168EFF":"#F46C5F");state.TextAlignment=TextAlignment.Center;state.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(state,3);row.Children.Add(state);
    // Every model row is disabled and only explains itself through a tooltip, so selectedModel is
    // never changed here and stays at -1.
    Button model=new Button{Content=row,Padding=new Thickness(7,3,4,3),Background=Brush(index==selectedModel?"#EFF7FF":"#FBFDFF"),BorderBrush=Brush(index==selectedModel?"#B7DFFF":"#FBFDFF"),HorizontalContentAlignment=HorizontalAlignment.Stretch};model.IsEnabled=false;model.ToolTip="请在 TaldaNo 主程序中选择模型";modelButtons.Add(model);Put(model,612,top,358,index<5?46:34);
   }
   primary=Button("✦  继续使用 TaldaNo  →",32,524,296,52,Keep,"soft");primary.Background=Gradient("#E7F7FF","#ABDFFF");primary.Foreground=Brush("#1263B5");
  }
  /// <summary>
  /// Reads the stored phone from clientDataRoot. Callers run it on the thread pool.
  /// </summary>
  private string ReadPhone(){ return RetentionApi.ReadPhone(clientDataRoot); }
  /// <summary>
  /// Sends the feedback form once per distinct content. It locks the page, except its back links,
  /// while sending, and cancels closing until the call ends. Errors are shown in the status line
  /// only if the page is still current. The finally block clears reportBusy, unlocks the page only
  /// when the revision is unchanged, always re-enables the close button and detaches the close
  /// handler.
  /// </summary>
  private async void SubmitFeedback(){
   // Tags are sorted ordinally so the same selection always gives the same key, whatever order the
   // tags were clicked.
   if(reportBusy)return; string text=feedback.Trim(); string[] tags=feedbackTags.OrderBy(value=>value,StringComparer.Ordinal).ToArray();
   // Empty text with no tags is rejected before any network call.
   if(text.Length==0&&tags.Length==0){feedbackStatus.Text="请填写意见或选择一个标签。";return;} string key=SubmissionKey(tags,text);
   // Resubmitting an identical form only repeats the success notice. The status block and revision
   // are captured now because the user can still navigate away with the back link while the call
   // runs.
   if(key==submittedFeedback){feedbackStatus.Text="这条意见已经提交成功。";return;} TextBlock status=feedbackStatus; int revision=navigationRevision; reportBusy=true;LockReportPage(true);window.Closing+=BlockReportClose;
   status.Text="正在提交，请稍候…";
   // submittedFeedback is set only after Report returns, so a failed attempt can be resent
   // unchanged.
   try{string phone=await Task.Run(ReadPhone);await Task.Run(()=>retentionApi.Report(phone,tags,text,true,ReportMetadata.Build(clientDataRoot,uninstallerPath,clientVersion,true)));submittedFeedback=key;if(navigationRevision==revision)status.Text="提交成功，感谢你的建议！";}
   catch(Exception exception){if(navigationRevision==revision)status.Text=exception.Message;}
   finally{reportBusy=false;if(navigationRevision==revision)LockReportPage(false);Find<Button>("Close").IsEnabled=true;window.Closing-=BlockReportClose;}
  }
  /// <summary>
  /// Cancels closing while a report or uninstall run holds reportBusy.
  /// </summary>
  private void BlockReportClose(object sender,CancelEventArgs args){args.Cancel=reportBusy;}
  /// <summary>
  /// When locking, buttons tagged "back-navigation" stay enabled so the user can leave the page.
  /// Unlocking enables every element. The window's close button follows the same lock.
  /// </summary>
  private void LockReportPage(bool locked){foreach(UIElement child in body.Children){if(locked&&child is Button button&&Convert.ToString(button.Tag)=="back-navigation")continue;child.IsEnabled=!locked;}Find<Button>("Close").IsEnabled=!locked;}
  /// <summary>
  /// Serializes the tags and text together as a JSON array, for example tags {"a"} and text "x"
  /// give [["a"],"x"]. Equal keys mean an identical submission.
  /// </summary>
  private static string SubmissionKey(string[] selected,string text){return new JavaScriptSerializer().Serialize(new object[]{selected,text});}
  /// <summary>
  /// The positional form puts --uninstall-ui first, the uninstaller at index 1, the version at 3
  /// and the data root at 4; a blank data root keeps the default. Named --version and --uninstaller
  /// are read afterward, so they override positional values. "--uninstall-ui u.exe x 2.0 d
  /// --version 3.0" ends with version 3.0.
  /// </summary>
  private void ConfigureUninstallPath(string[] args){
   if(args.Length>1 && args[0]=="--uninstall-ui") uninstallerPath=args[1];
   if(args.Length>3 && args[0]=="--uninstall-ui") clientVersion=args[3];
   if(args.Length>4 && args[0]=="--uninstall-ui" && !string.IsNullOrWhiteSpace(args[4])) clientDataRoot=args[4];
   int versionIndex=Array.IndexOf(args,"--version");
   if(versionIndex>=0 && versionIndex+1<args.Length) clientVersion=args[versionIndex+1];
   int uninstallerIndex=Array.IndexOf(args,"--uninstaller");
   if(uninstallerIndex>=0 && uninstallerIndex+1<args.Length) uninstallerPath=args[uninstallerIndex+1];
  }
  /// <summary>
  /// Sends the survey answers once per distinct content, in the background, without waiting.
  /// Starting the uninstall never waits on the report or fails because of it.
  /// </summary>
  private void QueueUninstallReport(){
   string[] selected=reasons.OrderBy(value=>value,StringComparer.Ordinal).ToArray();string text=suggestion.Trim();string key=SubmissionKey(selected,text);
   // The key is recorded before sending, so repeated uninstall attempts with the same answers do
   // not send duplicates.
   if(key==attemptedUninstallReport)return;attemptedUninstallReport=key;
   // On failure the key is cleared back on the UI thread, unless the dispatcher is shutting down,
   // and only if no newer key replaced it. The next attempt with the same answers then reports
   // again.
   Task.Run(()=>{try{string phone=RetentionApi.ReadPhone(clientDataRoot);retentionApi.Report(phone,selected,text,false,ReportMetadata.Build(clientDataRoot,uninstallerPath,clientVersion,false));}catch(Exception){if(!window.Dispatcher.HasShutdownStarted)window.Dispatcher.BeginInvoke(new Action(()=>{if(attemptedUninstallReport==key)attemptedUninstallReport=null;}));}});
  }
  /// <summary>
  /// Runs the uninstaller silently with elevation and blocks the calling thread until it exits. It
  /// returns the uninstaller's nonzero exit code, 32 when the main executable is still present
  /// about 30 seconds after a clean exit, or 0 when it is gone.
  /// </summary>
  private static int RunActualUninstaller(string executable,string application,string progressFile,Action started){
   string installDirectory=System.IO.Path.GetDirectoryName(application);
   // The uninstaller is run from a uniquely named copy in the temp folder, so the running image is
   // not inside the directory being removed. The copy is deleted in the finally block.
   string helper=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"TaldaNoUninstallWorker-"+Guid.NewGuid().ToString("N")+".exe");
   System.IO.File.Copy(executable,helper);
   // The arguments request all-users silent mode, ask for progress reporting and pass the quoted
   // progress-file path. The unquoted install directory goes last after _?=. The runas verb
   // triggers the elevation prompt.
   ProcessStartInfo startInfo=new ProcessStartInfo(helper,"/allusers /S /UIREPORT=1 /UIPROGRESS=\""+progressFile+"\" _?="+installDirectory){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
   // Seeds the file with step 0 so the first poll reads a valid value. A write failure is ignored,
   // and polling then falls back to the default.
   try{System.IO.File.WriteAllText(progressFile,"[progress]\r\nstep=0\r\n");}catch{}
   try{
    // Starting with runas throws Win32Exception if elevation is declined. BeginRealUninstall maps
    // code 1223 to a cancellation message.
    using(Process process=Process.Start(startInfo)){
     if(process==null)throw new InvalidOperationException("未能启动卸载器。");
     // started is called on this worker thread right after launch, before the wait, so the caller
     // can mark stage 1 on the UI thread.
     started();process.WaitForExit();
     if(process.ExitCode!=0)return process.ExitCode;
    }
   }finally{try{System.IO.File.Delete(helper);}catch{}}
   // Polls every 200 ms, up to 150 times, for the main executable to disappear.
   for(int attempt=0;attempt<150&&System.IO.File.Exists(application);attempt++)System.Threading.Thread.Sleep(200);
   return System.IO.File.Exists(application)?32:0;
  }
  /// <summary>
  /// Checks the uninstaller path and that this installation is not running, switches to the
  /// progress view, and runs the uninstaller while AdvanceRealProgress animates. When the bar
  /// reaches 100 it shows the complete page. On failure it returns to confirm and shows the message
  /// in an overlay; a Win32Exception with code 1223 becomes a cancelled-authorization message. The
  /// finally block stops the timer, clears reportBusy, re-enables the close button and unlocks the
  /// page only if the revision is unchanged.
  /// </summary>
  private async void BeginRealUninstall(){
   // A run already in progress (reportBusy) makes this a no-op. The survey report is queued before
   // validation, so it is sent even if the uninstall cannot start.
   if(reportBusy)return;QueueUninstallReport();
   string executable,application;
   try{
    // Without an uninstaller path from the launch arguments there is nothing to run, so the user
    // is told how to open the wizard correctly.
    if(string.IsNullOrWhiteSpace(uninstallerPath)) throw new InvalidOperationException("未收到卸载器路径。请从 Windows 的应用卸载入口打开，或启动时通过 --uninstaller 指定实际卸载器。");
    executable=System.IO.Path.GetFullPath(uninstallerPath);
    // The running app is expected to be TaldaNo.exe beside the uninstaller. That file serves to
    // detect a running instance and, later, to confirm removal.
    application=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executable),"TaldaNo.exe");
    if(!System.IO.File.Exists(executable))throw new InvalidOperationException("卸载器已丢失，请使用安装包覆盖安装到原目录（支持同版本），修复后再卸载。");
    // Rejects a target that is not an .exe, is the main application itself or is this wizard's own
    // executable. Any of these would start the wrong program elevated.
    if(!string.Equals(System.IO.Path.GetExtension(executable),".exe",StringComparison.OrdinalIgnoreCase)||string.Equals(executable,application,StringComparison.OrdinalIgnoreCase)||string.Equals(executable,Assembly.GetExecutingAssembly().Location,StringComparison.OrdinalIgnoreCase))
     throw new InvalidOperationException("卸载器路径无效，请从 Windows 的应用卸载入口重新打开。");
    // Only a TaldaNo process whose image path matches this installation blocks the uninstall. Other
    // copies elsewhere are ignored.
    foreach(Process process in Process.GetProcessesByName("TaldaNo")) using(process){
     // Only a process whose image path equals this installation's main executable blocks the
     // uninstall. Reading MainModule can throw Win32Exception, and that case is treated as not
     // knowing whether it has exited.
     try{if(string.Equals(process.MainModule.FileName,application,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("请先退出正在运行的 TaldaNo，再继续卸载。");}
     catch(Win32Exception){throw new InvalidOperationException("无法确认 TaldaNo 是否已退出，请先退出主程序再继续。");}
    }
   }catch(Exception exception){OpenExample("暂时无法卸载",exception.Message);return;}
   // The revision is captured before the page switch. The page is then set directly instead of
   // through Show, so the revision stays the same for the whole run.
   int revision=navigationRevision;reportBusy=true;LockReportPage(true);window.Closing+=BlockReportClose;
   try{
    if(navigationRevision!=revision)return;
    // Each run gets its own progress file name, so a file left by an earlier run cannot report a
    // stale step.
    body.Children.Clear();page="progress";uninstallProgressFile=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"TaldaNoUninstallProgress-"+Guid.NewGuid().ToString("N")+".ini");
    // Before launch the ceiling is only 4, so the bar creeps to 4 percent until the uninstaller
    // reports a stage.
    uninstallStage=0;uninstallFinished=false;displayedProgress=progressMinimum=0;progressTarget=4;
    lastProgressTick=nextProgressPoll=DateTime.UtcNow;
    string installDirectory=System.IO.Path.GetDirectoryName(executable);remainingMilestones=new List<string>();
    string[] expected={"TaldaNo.exe","chrome_100_percent.pak","ffmpeg.dll","icudtl.dat","resources.pak","resources/app.asar","resources/node.zip","resources/python.zip","resources/pages/index.html","resources/7za.exe"};
    // Only files that exist now become milestones, so initialMilestones can be zero and then file
    // progress is skipped. The tick handler is detached before being attached so a second run does
    // not double it. Progress() then starts the timer.
    foreach(string relative in expected){string candidate=System.IO.Path.Combine(installDirectory,relative);if(System.IO.File.Exists(candidate))remainingMilestones.Add(candidate);}initialMilestones=remainingMilestones.Count;timer.Stop();timer.Interval=TimeSpan.FromMilliseconds(16);timer.Tick-=AdvanceRealProgress;timer.Tick+=AdvanceRealProgress;Progress();
    // The started callback is marshaled through BeginInvoke, because uninstallStage is read by the
    // UI-thread timer.
    int exitCode=await Task.Run(()=>RunActualUninstaller(executable,application,uninstallProgressFile,()=>window.Dispatcher.BeginInvoke(new Action(()=>uninstallStage=Math.Max(uninstallStage,1)))));
    // A nonzero result, including 32 for a main executable still present, becomes an exception and
    // takes the failure path back to confirm.
    if(exitCode!=0)throw new InvalidOperationException("卸载未完成（退出码 "+exitCode+"），请重试。");
    // Setting both bounds to 100 switches AdvanceRealProgress to its finishing curve. The loop
    // below waits until the rounded percent reaches 100.
    uninstallFinished=true;progressMinimum=progressTarget=100;
    while(progress<100)await Task.Delay(30);
    // Stage 4 is above the polled range, so no later poll lowers the view. One final
    // UpdateProgress shows every step as done.
    timer.Stop();uninstallStage=4;UpdateProgress();
    // The short pause lets the full bar show before Show builds the complete page. That Show
    // increments the revision, so the finally block skips unlocking the rebuilt page.
    await Task.Delay(350);Show("complete");
   }catch(Exception exception){if(navigationRevision!=revision)return;Show("confirm");string message=exception is Win32Exception win32&&win32.NativeErrorCode==1223?"已取消系统授权，未执行卸载。":exception.Message;OpenExample("卸载未完成",message);}
   finally{timer.Stop();reportBusy=false;if(navigationRevision==revision)LockReportPage(false);Find<Button>("Close").IsEnabled=true;window.Closing-=BlockReportClose;}
  }
 }
}
