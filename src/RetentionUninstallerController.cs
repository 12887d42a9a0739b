/*
 * Runs a WPF uninstall window that may offer retention rewards, collects a survey, and then
 * launches the real uninstaller elevated while animating its progress. Once the window first
 * renders, it checks whether the app is running and asks to close it. It then loads a flow result,
 * either from the check endpoint or built in preview, on a background task, fills the reward and
 * survey pages, and shows the first page that applies. Claiming a reward ends on a completion
 * page, and continuing leads to the survey and BeginUninstall. The uninstaller then runs on a
 * worker thread while a 16 ms timer moves the bar using an INI step file it shares with the
 * uninstaller and the deletion of known install files. Continuations go back to the UI thread
 * through TaskScheduler.FromCurrentSynchronizationContext, and the uninstalling flag blocks
 * closing, claiming and re-entry while the uninstaller runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace LormeTia {
internal sealed class RetentionUninstallerController {
    /// <summary>
    /// Windows INI calls used to share one value, section "progress" key "step", with the
    /// uninstaller process through the file at uninstallProgressPath: RunUninstaller writes step 1
    /// and AdvanceProgress reads whatever step the uninstaller writes later.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)] private static extern bool WritePrivateProfileString(string section,string key,string value,string filePath);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint GetPrivateProfileString(string section,string key,string defaultValue,StringBuilder value,uint size,string filePath);
    /// <summary>
    /// Joined with one of the three paths below in PostJson, which picks a timeout per path: 2000
    /// ms for the check, 3000 ms for the report and 3500 ms for the claim.
    /// </summary>
    private const string ApiBaseUrl = "https://www.vendor-service.example";
    private const string CheckPath = "/api/v1/client/uninstall/check";
    private const string ClaimPath = "/api/v1/client/uninstall/retention-claim";
    private const string ReportPath = "/api/v1/client/uninstall/report";
    private readonly Window window;
    private readonly string uninstallerPath;
    private readonly string version;
    private readonly string dataRoot;
    private readonly bool preview;
    private readonly string previewMode;
    private readonly string snapshotDirectory;
    private readonly Grid loadingPage;
    private readonly Grid tokenRewardPage;
    private readonly Grid cashRewardPage;
    private readonly Grid surveyPage;
    private readonly Grid rewardCompletePage;
    private readonly Grid progressPage;
    private readonly Grid completePage;
    private readonly Grid errorPage;
    private readonly Grid windowSurface;
    private readonly Button closeButton;
    private readonly Button tokenClaimButton;
    private readonly Button tokenContinueButton;
    private readonly Button cashClaimButton;
    private readonly Button cashContinueButton;
    private readonly Button surveyUninstallButton;
    /// <summary>
    /// Fixed at eight buttons, so ConfigureSurvey and ApplySurvey never show more than eight
    /// options; buttons past the option count are collapsed.
    /// </summary>
    private readonly Button[] surveyButtons;
    private readonly UniformGrid surveyOptionsPanel;
    private readonly RowDefinition surveyOptionsRow;
    private readonly RowDefinition suggestionRow;
    private readonly TextBox suggestionText;
    private readonly Border suggestionBorder;
    private readonly ProgressBar progressBar;
    private readonly TextBlock progressPercent;
    private readonly TextBlock progressMessage;
    private readonly TextBlock progressHeadline;
    private readonly TextBlock errorMessage;
    private readonly Grid runningAppDialog;
    private readonly TextBlock runningAppMessage;
    private readonly Button cancelRunningUninstallButton;
    private readonly Button confirmRunningUninstallButton;
    /// <summary>
    /// Holds the Tag text of each toggled survey button; it ignores case, so two options that
    /// differ only in case count as one reason.
    /// </summary>
    private readonly HashSet<string> selectedReasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
    private readonly DispatcherTimer progressTimer;
    /// <summary>
    /// Null until FlowLoaded runs, which is why ContinueAfterToken checks it before reading
    /// CashPage.
    /// </summary>
    private FlowResult flow;
    /// <summary>
    /// The phone and the channel, version and metadata fields below are filled by LoadLocalMetadata
    /// on a worker thread and later sent by TryReportSurvey; when nothing is found, phone stays
    /// empty and the channel stays "default".
    /// </summary>
    private string phone = String.Empty;
    private string clientChannel = "default";
    private string installVersion = String.Empty;
    private string installerName = String.Empty;
    private Dictionary<string,object> usageMetadata = new Dictionary<string,object>();
    private Dictionary<string,object> installMetadata = new Dictionary<string,object>();
    /// <summary>
    /// A copy of the reasons and suggestion taken when the survey's uninstall button is pressed, so
    /// a later retry that does not re-read the survey still sends what the user chose.
    /// </summary>
    private string[] reportReasons = new string[0];
    private string reportSuggestion = String.Empty;
    /// <summary>
    /// True from BeginUninstall until UninstallFinished reports an error or CompleteUninstall runs;
    /// while set, the close button does nothing, Closing is cancelled, and ClaimReward and
    /// BeginUninstall return early.
    /// </summary>
    private bool uninstalling;
    /// <summary>
    /// Makes sure the survey report is queued at most once per window, even when the uninstall is
    /// retried.
    /// </summary>
    private bool surveyReported;
    /// <summary>
    /// Remembers whether the last BeginUninstall call came from the survey, so RetryUninstallButton
    /// repeats the same choice.
    /// </summary>
    private bool retryShouldReportSurvey;
    /// <summary>
    /// Displayed bar value from 0 to 100, moved only by AdvanceProgress and CompleteUninstall.
    /// </summary>
    private double progress;
    /// <summary>
    /// Last step read from the progress file (0 to 3); CompleteUninstall sets 4 to select the final
    /// texts in UpdateProgress.
    /// </summary>
    private int progressStep;
    private string uninstallProgressPath = String.Empty;
    private List<string> uninstallRemainingFiles = new List<string>();
    private int uninstallInitialFileCount;
    /// <summary>
    /// The bar eases quickly up to minimumUninstallProgress and then creeps linearly toward
    /// targetUninstallProgress; both only grow during a run and are reset by BeginUninstall.
    /// </summary>
    private int minimumUninstallProgress;
    private int targetUninstallProgress;
    /// <summary>
    /// Set by UninstallFinished on success so the bar finishes its run to 100 before
    /// CompleteUninstall switches pages.
    /// </summary>
    private bool uninstallCompletionPending;
    private DateTime lastUninstallProgressTickUtc;
    /// <summary>
    /// AdvanceProgress reads the file and the disk only once this time has passed;
    /// DateTime.MinValue forces a read on the first tick.
    /// </summary>
    private DateTime nextUninstallStatePollUtc;

    /// <summary>
    /// Looks up every named element from the window's XAML, wires all events, and defers the app
    /// check and flow loading to ContentRendered so the window paints before any blocking work
    /// starts.
    /// </summary>
    internal RetentionUninstallerController(Window window,string uninstallerPath,string iconPath,string version,string dataRoot,bool preview,string previewMode,string snapshotDirectory){
        this.window=window;this.uninstallerPath=uninstallerPath;this.version=version;this.dataRoot=dataRoot;this.preview=preview;this.previewMode=String.IsNullOrWhiteSpace(previewMode)?"retention":previewMode;this.snapshotDirectory=snapshotDirectory;
        loadingPage=Find<Grid>("LoadingPage");tokenRewardPage=Find<Grid>("TokenRewardPage");cashRewardPage=Find<Grid>("CashRewardPage");surveyPage=Find<Grid>("SurveyPage");rewardCompletePage=Find<Grid>("RewardCompletePage");progressPage=Find<Grid>("ProgressPage");completePage=Find<Grid>("CompletePage");errorPage=Find<Grid>("ErrorPage");windowSurface=Find<Grid>("WindowSurface");closeButton=Find<Button>("CloseButton");tokenClaimButton=Find<Button>("TokenClaimButton");tokenContinueButton=Find<Button>("TokenContinueButton");cashClaimButton=Find<Button>("CashClaimButton");cashContinueButton=Find<Button>("CashContinueButton");surveyUninstallButton=Find<Button>("SurveyUninstallButton");surveyButtons=new[]{Find<Button>("SurveyOption1"),Find<Button>("SurveyOption2"),Find<Button>("SurveyOption3"),Find<Button>("SurveyOption4"),Find<Button>("SurveyOption5"),Find<Button>("SurveyOption6"),Find<Button>("SurveyOption7"),Find<Button>("SurveyOption8")};surveyOptionsPanel=Find<UniformGrid>("SurveyOptionsPanel");surveyOptionsRow=(RowDefinition)window.FindName("SurveyOptionsRow");suggestionRow=(RowDefinition)window.FindName("SuggestionRow");suggestionText=Find<TextBox>("SuggestionText");suggestionBorder=Find<Border>("SuggestionBorder");progressBar=Find<ProgressBar>("UninstallProgress");progressPercent=Find<TextBlock>("ProgressPercent");progressMessage=Find<TextBlock>("ProgressMessage");progressHeadline=Find<TextBlock>("ProgressHeadline");errorMessage=Find<TextBlock>("UninstallErrorMessage");runningAppDialog=Find<Grid>("RunningAppDialog");runningAppMessage=Find<TextBlock>("RunningAppMessage");cancelRunningUninstallButton=Find<Button>("CancelRunningUninstallButton");confirmRunningUninstallButton=Find<Button>("ConfirmRunningUninstallButton");
        // 16 ms gives about 60 ticks a second; the timer only runs between BeginUninstall and
        // either the error path or CompleteUninstall.
        progressTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};progressTimer.Tick+=AdvanceProgress;
        InstallerController.ConfigureWindowButtonVisuals(window);LoadIcon(iconPath);
        // Cancelling Closing while uninstalling also blocks closing by keyboard or taskbar, not
        // only through the close button.
        windowSurface.SizeChanged+=(s,a)=>UpdateWindowClip();Find<Border>("TitleBar").MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs args){if(args.ButtonState==MouseButtonState.Pressed)window.DragMove();};Find<Button>("MinimizeButton").Click+=delegate{window.WindowState=WindowState.Minimized;};closeButton.Click+=delegate{if(!uninstalling)window.Close();};window.Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs args){if(uninstalling)args.Cancel=true;};
        // Both claim buttons go to ClaimReward with a reward type string that the server receives
        // as is; the retry button reuses retryShouldReportSurvey, and SurveyKeepButton and the
        // cancel button of the running-app dialog simply close the window.
        tokenContinueButton.Click+=delegate{ContinueAfterToken();};cashContinueButton.Click+=delegate{ShowPage(surveyPage);};tokenClaimButton.Click+=delegate{ClaimReward("token_5");};cashClaimButton.Click+=delegate{ClaimReward("cash_3");};foreach(Button option in surveyButtons)option.Click+=ToggleSurveyReason;suggestionText.GotKeyboardFocus+=delegate{SetSuggestionFocus(true);};suggestionText.LostKeyboardFocus+=delegate{SetSuggestionFocus(false);};Find<Button>("SurveyKeepButton").Click+=delegate{window.Close();};surveyUninstallButton.Click+=delegate{BeginUninstall(true);};Find<Button>("RewardFinishButton").Click+=delegate{window.Close();};Find<Button>("FinishUninstallButton").Click+=delegate{window.Close();};Find<Button>("ErrorCloseButton").Click+=delegate{window.Close();};Find<Button>("RetryUninstallButton").Click+=delegate{BeginUninstall(retryShouldReportSurvey);};cancelRunningUninstallButton.Click+=delegate{window.Close();};confirmRunningUninstallButton.Click+=delegate{ConfirmCloseTaldaNo();};
        window.ContentRendered+=delegate{StartInitialFlow();};
    }
    /// <summary>
    /// Casts the element registered under the given XAML name to T.
    /// </summary>
    private T Find<T>(string name) where T:FrameworkElement{return (T)window.FindName(name);}
    /// <summary>
    /// Builds the flow off the UI thread, using the preview builder or the remote check, and
    /// handles the result in FlowLoaded on the UI thread; in snapshot runs the loading page is
    /// captured first.
    /// </summary>
    private void StartFlow(){ShowPage(loadingPage);if(!String.IsNullOrWhiteSpace(snapshotDirectory))Capture("uninstall-loading.png");Task.Factory.StartNew(preview?(Func<FlowResult>)BuildPreviewFlow:LoadRemoteFlow).ContinueWith(FlowLoaded,TaskScheduler.FromCurrentSynchronizationContext());}
    /// <summary>
    /// The running-app dialog is shown only outside preview; the flow starts only after the app is
    /// closed through ConfirmCloseTaldaNo, or it never starts if the user cancels.
    /// </summary>
    private void StartInitialFlow(){ShowPage(loadingPage);if(!preview&&IsTaldaNoRunning()){runningAppDialog.Visibility=Visibility.Visible;return;}StartFlow();}
    /// <summary>
    /// Preview modes: "real-api" calls the real check, "report-api" loads local metadata and goes
    /// straight to the survey so the report carries real data, "direct" goes straight to the
    /// survey, and any other mode shows both default reward pages, with "eight" also showing eight
    /// survey options. The 380 ms sleep stands in for network delay.
    /// </summary>
    private FlowResult BuildPreviewFlow(){Thread.Sleep(380);if(String.Equals(previewMode,"real-api",StringComparison.OrdinalIgnoreCase))return LoadRemoteFlow();var result=FlowResult.CreateDefault();if(String.Equals(previewMode,"report-api",StringComparison.OrdinalIgnoreCase)){LoadLocalMetadata();result.Direct=true;return result;}if(String.Equals(previewMode,"direct",StringComparison.OrdinalIgnoreCase)){result.Direct=true;return result;}result.Direct=false;result.TokenPage=RewardPageConfig.TokenDefault();result.CashPage=RewardPageConfig.CashDefault();if(String.Equals(previewMode,"eight",StringComparison.OrdinalIgnoreCase))result.SurveyOptions=new List<string>{"卡顿","功能少","太忙了","不好用","登录问题","响应慢","缺少功能","其他"};return result;}
    /// <summary>
    /// Anything but status 1 or a missing data object yields the default flow, which is survey
    /// only. Example: flow "retention" with tokenRewardClaimed true and a page2 object leaves
    /// TokenPage null and fills CashPage, so the cash page comes first. If both rewards are claimed
    /// or both page objects are missing, the flow becomes direct.
    /// </summary>
    private FlowResult LoadRemoteFlow(){LoadLocalMetadata();var data=PostJson(CheckPath,new Dictionary<string,object>{{"phone",phone}});if(GetInt(data,"status")!=1)return FlowResult.CreateDefault();var payload=GetDictionary(data,"data");if(payload==null)return FlowResult.CreateDefault();var result=FlowResult.CreateDefault();ApplySurvey(result,GetDictionary(payload,"survey"));result.Direct=!String.Equals(GetString(payload,"flow"),"retention",StringComparison.OrdinalIgnoreCase);if(result.Direct)return result;var retention=GetDictionary(payload,"retention");if(retention==null){result.Direct=true;return result;}if(!GetBool(payload,"tokenRewardClaimed"))result.TokenPage=RewardPageConfig.FromDictionary(GetDictionary(retention,"page1"),true);if(!GetBool(payload,"cashRewardClaimed"))result.CashPage=RewardPageConfig.FromDictionary(GetDictionary(retention,"page2"),false);if(result.TokenPage==null&&result.CashPage==null)result.Direct=true;return result;}
    /// <summary>
    /// A faulted task or null result falls back to defaults, so the user always reaches at least
    /// the survey; in snapshot runs the preview pages are captured instead of waiting for input.
    /// </summary>
    private void FlowLoaded(Task<FlowResult> task){flow=task.IsFaulted||task.Result==null?FlowResult.CreateDefault():task.Result;ConfigureSurvey(flow);ConfigureRewardPages(flow);if(!String.IsNullOrWhiteSpace(snapshotDirectory)){CapturePreviewPages();return;}ShowFirstFlowPage();}
    /// <summary>
    /// Shows the token page first, then the cash page, then the survey, skipping any reward page
    /// the flow left null or all of them when Direct is set.
    /// </summary>
    private void ShowFirstFlowPage(){if(!flow.Direct&&flow.TokenPage!=null){ShowPage(tokenRewardPage);return;}if(!flow.Direct&&flow.CashPage!=null){ShowPage(cashRewardPage);return;}ShowPage(surveyPage);}
    /// <summary>
    /// Only pages that exist in the flow are filled; the cash amount gets a currency sign in front
    /// and the token amount does not.
    /// </summary>
    private void ConfigureRewardPages(FlowResult result){if(result.TokenPage!=null){Find<TextBlock>("TokenTitle").Text=result.TokenPage.Title;Find<TextBlock>("TokenContent").Text=result.TokenPage.Content;Find<TextBlock>("TokenMessage").Text=result.TokenPage.Message;Find<TextBlock>("TokenAmount").Text=result.TokenPage.Amount;tokenClaimButton.Content=result.TokenPage.PrimaryButton;tokenContinueButton.Content=result.TokenPage.SecondaryButton;}if(result.CashPage!=null){Find<TextBlock>("CashTitle").Text=result.CashPage.Title;Find<TextBlock>("CashContent").Text=result.CashPage.Content;Find<TextBlock>("CashMessage").Text=result.CashPage.Message;Find<TextBlock>("CashAmount").Text="¥"+result.CashPage.Amount;cashClaimButton.Content=result.CashPage.PrimaryButton;cashContinueButton.Content=result.CashPage.SecondaryButton;}}
    /// <summary>
    /// Example: six options make a dense layout of 4 columns by 2 rows, a 112-pixel option row, a
    /// 102-pixel suggestion row and 48-pixel buttons, while three options give 3 columns by 1 row
    /// with 52-pixel buttons. Zero options still give one column. Each visible button's Tag holds
    /// the option text that later becomes a reported reason, and every button is reset to
    /// unselected.
    /// </summary>
    private void ConfigureSurvey(FlowResult result){selectedReasons.Clear();Find<TextBlock>("SurveyTitle").Text=result.SurveyTitle;Find<Button>("SurveyKeepButton").Content=result.SurveyPrimaryButton;surveyUninstallButton.Content=result.SurveySecondaryButton;var optionCount=Math.Min(8,result.SurveyOptions.Count);var denseSurvey=optionCount>4;surveyOptionsPanel.Columns=denseSurvey?4:Math.Max(1,optionCount);surveyOptionsPanel.Rows=denseSurvey?2:1;surveyOptionsRow.Height=new GridLength(denseSurvey?112:60);suggestionRow.Height=new GridLength(denseSurvey?102:122);for(var i=0;i<surveyButtons.Length;i++){var button=surveyButtons[i];button.Height=denseSurvey?48:52;if(i>=result.SurveyOptions.Count){button.Visibility=Visibility.Collapsed;continue;}button.Visibility=Visibility.Visible;button.Content=result.SurveyOptions[i];button.Tag=result.SurveyOptions[i];SetSurveyButtonState(button,false);}}
    /// <summary>
    /// Skips straight to the survey when the flow has no cash page.
    /// </summary>
    private void ContinueAfterToken(){if(flow!=null&&flow.CashPage!=null)ShowPage(cashRewardPage);else ShowPage(surveyPage);}
    /// <summary>
    /// Disables both buttons on the page until the request ends, and re-enables them on success and
    /// on failure. Preview fakes a success after 650 ms unless the mode is "real-api". Status 1
    /// leads to the reward-complete page, whose title depends on an exact match with the server's
    /// message text; any other result shows the server message, or a default text when it is blank,
    /// in red on the same page.
    /// </summary>
    private void ClaimReward(string rewardType){if(uninstalling)return;bool tokenReward=String.Equals(rewardType,"token_5",StringComparison.OrdinalIgnoreCase);Button claimButton=tokenReward?tokenClaimButton:cashClaimButton;Button continueButton=tokenReward?tokenContinueButton:cashContinueButton;TextBlock statusText=Find<TextBlock>(tokenReward?"TokenClaimStatus":"CashClaimStatus");claimButton.IsEnabled=false;continueButton.IsEnabled=false;statusText.Foreground=new SolidColorBrush(Color.FromRgb(93,121,107));statusText.Text="正在领取，请稍候…";Task.Factory.StartNew(delegate{if(preview&&!String.Equals(previewMode,"real-api",StringComparison.OrdinalIgnoreCase)){Thread.Sleep(650);return new Dictionary<string,object>{{"status",1},{"message","领取成功"}};}return PostJson(ClaimPath,new Dictionary<string,object>{{"phone",phone},{"rewardType",rewardType}});}).ContinueWith(delegate(Task<Dictionary<string,object>> task){claimButton.IsEnabled=true;continueButton.IsEnabled=true;var data=task.IsFaulted?null:task.Result;if(GetInt(data,"status")!=1){var message=GetString(data,"message");statusText.Foreground=new SolidColorBrush(Color.FromRgb(208,79,79));statusText.Text=String.IsNullOrWhiteSpace(message)?"领取失败，请稍后重试":message;return;}Find<TextBlock>("RewardCompleteTitle").Text=GetString(data,"message")=="已领取过该奖励"?"这份福利已经领过啦":"领取成功";Find<TextBlock>("RewardCompleteContent").Text=tokenReward?"5 元 Tokens 已放进您的账户，本次卸载已取消。":"3 元现金福利已锁定，本次卸载已取消。";ShowPage(rewardCompletePage);},TaskScheduler.FromCurrentSynchronizationContext());}
    /// <summary>
    /// Toggles membership by the button's Tag text and restyles the button to match.
    /// </summary>
    private void ToggleSurveyReason(object sender,RoutedEventArgs args){var button=(Button)sender;var value=Convert.ToString(button.Tag)??String.Empty;if(selectedReasons.Contains(value)){selectedReasons.Remove(value);SetSurveyButtonState(button,false);}else{selectedReasons.Add(value);SetSurveyButtonState(button,true);}}
    /// <summary>
    /// ApplyTemplate makes sure the template parts exist before FindName looks up the check mark
    /// and circle. Deselecting clears the local values so the style's colours return, instead of
    /// setting fixed ones.
    /// </summary>
    private static void SetSurveyButtonState(Button button,bool selected){button.ApplyTemplate();var mark=button.Template.FindName("CheckMark",button) as System.Windows.Shapes.Path;var circle=button.Template.FindName("CheckCircle",button) as Ellipse;if(!selected){button.ClearValue(Control.BackgroundProperty);button.ClearValue(Control.BorderBrushProperty);button.ClearValue(Control.BorderThicknessProperty);button.ClearValue(Control.ForegroundProperty);if(mark!=null)mark.Stroke=new SolidColorBrush(Color.FromRgb(185,200,192));if(circle!=null)circle.Fill=new SolidColorBrush(Color.FromRgb(241,246,243));return;}button.Background=new SolidColorBrush(Color.FromRgb(237,250,243));button.BorderBrush=new SolidColorBrush(Color.FromRgb(50,196,121));button.BorderThickness=new Thickness(2);button.Foreground=new SolidColorBrush(Color.FromRgb(20,139,83));if(mark!=null)mark.Stroke=new SolidColorBrush(Color.FromRgb(22,190,112));if(circle!=null)circle.Fill=new SolidColorBrush(Color.FromRgb(211,245,226));}
    /// <summary>
    /// Swaps the suggestion box's border between its focused and unfocused looks.
    /// </summary>
    private void SetSuggestionFocus(bool focused){suggestionBorder.Background=new SolidColorBrush(focused?Color.FromRgb(237,250,243):Color.FromRgb(250,252,251));suggestionBorder.BorderBrush=new SolidColorBrush(focused?Color.FromRgb(50,196,121):Color.FromRgb(223,231,227));suggestionBorder.BorderThickness=new Thickness(focused?2D:1D);}
    /// <summary>
    /// Locks both dialog buttons while the app is being closed in the background; on success it
    /// hides the dialog and starts the flow, and otherwise it shows a retry message and unlocks the
    /// buttons.
    /// </summary>
    private void ConfirmCloseTaldaNo(){cancelRunningUninstallButton.IsEnabled=false;confirmRunningUninstallButton.IsEnabled=false;runningAppMessage.Text="正在关闭 TaldaNo，请稍候…";Task.Factory.StartNew<bool>(CloseTaldaNoProcesses).ContinueWith(delegate(Task<bool> task){if(!task.IsFaulted&&task.Result){runningAppDialog.Visibility=Visibility.Collapsed;StartFlow();}else{runningAppMessage.Text="暂时无法关闭 TaldaNo，请保存工作后重试。";cancelRunningUninstallButton.IsEnabled=true;confirmRunningUninstallButton.IsEnabled=true;}},TaskScheduler.FromCurrentSynchronizationContext());}
    /// <summary>
    /// Starts the app's executable, found next to the uninstaller, with a quit argument, waits up
    /// to 3 s for it, then polls every 100 ms up to 50 times (5 s). Exceptions are swallowed, and
    /// the result is a final running check, so a missing executable still returns true when nothing
    /// is running.
    /// </summary>
    private bool CloseTaldaNoProcesses(){try{string appExe=Path.Combine(Path.GetDirectoryName(uninstallerPath)??String.Empty,"TaldaNo.exe");if(File.Exists(appExe)){using(Process quitter=Process.Start(new ProcessStartInfo{FileName=appExe,Arguments="--quit-for-uninstall",UseShellExecute=false,CreateNoWindow=true})){if(quitter!=null)quitter.WaitForExit(3000);}for(int i=0;i<50;i++){if(!IsTaldaNoRunning())return true;Thread.Sleep(100);}}}catch{}return!IsTaldaNoRunning();}
    /// <summary>
    /// Any process with that name that has not exited counts as running; an exception while reading
    /// HasExited skips that process, and each Process object is disposed.
    /// </summary>
    private static bool IsTaldaNoRunning(){try{foreach(Process process in Process.GetProcessesByName("TaldaNo")){using(process){try{if(!process.HasExited)return true;}catch{}}}}catch{}return false;}
    private void BeginUninstall(bool reportSurvey){
        // Stops a second run while one is in progress, such as a double click on the uninstall or
        // retry button.
        if(uninstalling) return;
        // The survey is copied only when called from the survey button, so a retry without the
        // survey keeps the earlier copy.
        if(reportSurvey){reportReasons=selectedReasons.ToArray();reportSuggestion=suggestionText.Text.Trim();}
        // A start target of 4 lets the bar creep to 4% before any step arrives. The progress file
        // gets a new GUID name in the temp folder for each run, and any stale file is deleted
        // first; preview leaves the path empty, which turns off the file reads.
        uninstalling=true;retryShouldReportSurvey=reportSurvey;closeButton.IsEnabled=false;closeButton.Opacity=0.35;progress=0;progressStep=0;minimumUninstallProgress=0;targetUninstallProgress=4;uninstallCompletionPending=false;lastUninstallProgressTickUtc=DateTime.UtcNow;nextUninstallStatePollUtc=DateTime.MinValue;uninstallRemainingFiles=CaptureUninstallMilestoneFiles();uninstallInitialFileCount=uninstallRemainingFiles.Count;uninstallProgressPath=preview?String.Empty:Path.Combine(Path.GetTempPath(),"TaldaNoUninstall-"+Guid.NewGuid().ToString("N")+".ini");TryDeleteUninstallProgress();UpdateProgress();ShowPage(progressPage);progressTimer.Start();
        // The workflow's exit code comes back to UninstallFinished on the UI thread.
        Task.Factory.StartNew(delegate{return RunUninstallWorkflow(reportSurvey);}).ContinueWith(UninstallFinished,TaskScheduler.FromCurrentSynchronizationContext());
    }
    /// <summary>
    /// Runs on a worker thread and returns an exit code, where 0 means success; preview returns 0
    /// at once without starting any process.
    /// </summary>
    private int RunUninstallWorkflow(bool reportSurvey){
        if(preview){
            bool reports=String.Equals(previewMode,"report-api",StringComparison.OrdinalIgnoreCase)||String.Equals(previewMode,"real-api",StringComparison.OrdinalIgnoreCase);
            // The report is queued on its own task so the uninstall never waits for the network,
            // and its outcome is not checked here.
            if(reportSurvey&&reports&&!surveyReported){surveyReported=true;Task.Factory.StartNew(delegate{TryReportSurvey();});}
            return 0;
        }
        if(reportSurvey&&!surveyReported){surveyReported=true;Task.Factory.StartNew(delegate{TryReportSurvey();});}
        // Passes true so the uninstaller gets /UIREPORT=1 along with its silent all-users
        // switches.
        return RunUninstaller(true);
    }
    private bool TryReportSurvey(){
        // One timestamp fills both clientNowAt and uninstalledAt.
        var clientNowAt=DateTime.UtcNow.ToString("o");
        var installDir=String.IsNullOrWhiteSpace(uninstallerPath)?String.Empty:Path.GetDirectoryName(uninstallerPath)??String.Empty;
        var data=PostJson(ReportPath,new Dictionary<string,object> {
            {"event","uninstall"},{"phone",phone},
            {"lastUsedAt",GetString(usageMetadata,"lastUsedAt")},{"firstUsedAt",GetString(usageMetadata,"firstUsedAt")},
            {"lastOpenedAt",GetString(usageMetadata,"lastOpenedAt")},{"firstOpenedAt",GetString(usageMetadata,"firstOpenedAt")},
            {"lastReminderShownAt",GetString(usageMetadata,"lastReminderShownAt")},
            {"clientChannel",clientChannel},{"installVersion",String.IsNullOrWhiteSpace(installVersion)?version:installVersion},
            {"installerName",installerName},{"installedAt",GetString(installMetadata,"installedAt")},
            {"version",version},{"clientNowAt",clientNowAt},{"uninstalledAt",clientNowAt},
            {"platform","win32"},{"installDir",installDir},{"silent",true},
            {"computerInfo",InstallerController.ReadComputerInfo()},
            {"uninstallReasons",reportReasons},{"suggestion",reportSuggestion}
        });
        // Status 1 means success; a failed request gives a null dictionary, which GetInt reads as
        // 0.
        return GetInt(data,"status")==1;
    }
    /// <summary>
    /// Exit codes used by UninstallFinished: 2 means the uninstaller is missing, 1223 means the
    /// user declined elevation, 32 means TaldaNo.exe still exists after up to 150 polls at 200 ms (30
    /// s), and any other value is the uninstaller's own exit code. Step 1 is written to the
    /// progress file as soon as the process starts, so the bar advances even before the uninstaller
    /// writes any step itself. The "runas" verb requires UseShellExecute.
    /// </summary>
    private int RunUninstaller(bool skipNsisReport){try{var appExe=Path.Combine(Path.GetDirectoryName(uninstallerPath)??String.Empty,"TaldaNo.exe");if(!File.Exists(uninstallerPath))return 2;var start=new ProcessStartInfo();start.FileName=uninstallerPath;var progressArg=String.IsNullOrWhiteSpace(uninstallProgressPath)?String.Empty:" /UIPROGRESS=\""+uninstallProgressPath+"\"";start.Arguments=(skipNsisReport?"/allusers /S /UIREPORT=1":"/allusers /S")+progressArg;start.UseShellExecute=true;start.Verb="runas";start.WindowStyle=ProcessWindowStyle.Hidden;using(var process=Process.Start(start)){WritePrivateProfileString("progress","step","1",uninstallProgressPath);process.WaitForExit();int exit=process.ExitCode;if(exit!=0)return exit;} for(int i=0;i<150&&File.Exists(appExe);i++)Thread.Sleep(200);return File.Exists(appExe)?32:0;}catch(System.ComponentModel.Win32Exception ex){return ex.NativeErrorCode==1223?1223:(ex.HResult==0?-1:ex.HResult);}catch(Exception ex){return ex.HResult==0?-1:ex.HResult;}}

    /// <summary>
    /// Called on each timer tick. Every 100 ms it reads the step file and counts deleted milestone
    /// files to raise the minimum and target, then moves the bar on every tick in one of three
    /// ways. Completion starts only after UninstallFinished has asked for 100 and the bar reaches
    /// it.
    /// </summary>
    private void AdvanceProgress(object sender,EventArgs args){
        // Slowest rate, in percent per second, while catching up to the minimum.
        const double minimumMovementUnitsPerSecond=8.34;
        // Time unit for the easing: each 60 ms closes 15% (or 10% when finishing) of the remaining
        // gap.
        const double targetHalfLifeSeconds=0.060;
        const double metricSampleSeconds=0.100;
        var now=DateTime.UtcNow;
        // Elapsed time is clamped to 1–100 ms, so a stalled dispatcher cannot make the bar jump
        // when it resumes.
        var observedTickSeconds=Math.Max(0.001,Math.Min(0.100,(now-lastUninstallProgressTickUtc).TotalSeconds));
        lastUninstallProgressTickUtc=now;
        var changed=false;
        if(now>=nextUninstallStatePollUtc){
            nextUninstallStatePollUtc=now.AddSeconds(metricSampleSeconds);
            if(!String.IsNullOrWhiteSpace(uninstallProgressPath)){
                var text=new StringBuilder(16);GetPrivateProfileString("progress","step","",text,(uint)text.Capacity,uninstallProgressPath);int reported;
                // Only a higher step counts, and anything above 3 is treated as 3. Because Max is
                // used, step 2 lifts the minimum to 12 but leaves step 1's target of 80 in place;
                // step 3 pins both at 95.
                if(Int32.TryParse(text.ToString(),out reported)&&reported>progressStep){
                    progressStep=Math.Min(3,reported);
                    if(progressStep==1){minimumUninstallProgress=Math.Max(minimumUninstallProgress,3);targetUninstallProgress=Math.Max(targetUninstallProgress,80);}
                    else if(progressStep==2){minimumUninstallProgress=Math.Max(minimumUninstallProgress,12);targetUninstallProgress=Math.Max(targetUninstallProgress,70);}
                    else if(progressStep==3){minimumUninstallProgress=Math.Max(minimumUninstallProgress,95);targetUninstallProgress=Math.Max(targetUninstallProgress,95);}
                    changed=true;
                }
            }
            // Skipped when no milestone files were found, such as in preview, which avoids
            // dividing by zero below.
            if(uninstallInitialFileCount>0){
                var beforeCount=uninstallRemainingFiles.Count;
                uninstallRemainingFiles.RemoveAll(delegate(string path){return!File.Exists(path);});
                if(uninstallRemainingFiles.Count!=beforeCount){
                    var deletedCount=uninstallInitialFileCount-uninstallRemainingFiles.Count;
                    // Example: with 10 files and 4 deleted, the milestone is 5 + floor(36) = 41,
                    // so the minimum is 41 and the target is min(95, 55) = 55; with all deleted,
                    // both reach 95.
                    var milestone=5+(int)Math.Floor(90.0*deletedCount/uninstallInitialFileCount);
                    minimumUninstallProgress=Math.Max(minimumUninstallProgress,milestone);
                    targetUninstallProgress=Math.Max(targetUninstallProgress,Math.Min(95,milestone+14));
                    changed=true;
                }
            }
        }
        // Never moves past the current target, so the bar stops short of 100 until success is
        // reported.
        if(progress<targetUninstallProgress){
            if(uninstallCompletionPending){
                var remaining=targetUninstallProgress-progress;
                // Finishing: closes 10% of the gap per 60 ms, at least 13.34 units a second, and
                // is capped at the target of 100.
                var fraction=remaining*(1-Math.Pow(0.9,observedTickSeconds/targetHalfLifeSeconds));
                progress=Math.Min(targetUninstallProgress,progress+Math.Max(13.34*observedTickSeconds,fraction));
            }else if(progress<minimumUninstallProgress){
                var remaining=minimumUninstallProgress-progress;
                // Example: a 16 ms tick with 50 units left gives 50 × (1 − 0.85^0.267) ≈ 2.1
                // units, far above the floor of 8.34 × 0.016 ≈ 0.13.
                var fraction=remaining*(1-Math.Pow(0.85,observedTickSeconds/targetHalfLifeSeconds));
                progress=Math.Min(minimumUninstallProgress,progress+Math.Max(minimumMovementUnitsPerSecond*observedTickSeconds,fraction));
            }else{progress=Math.Min(targetUninstallProgress,progress+8.64*observedTickSeconds);}
            changed=true;
        }
        if(changed)UpdateProgress();
        if(uninstallCompletionPending&&progress>=100){uninstallCompletionPending=false;CompleteUninstall();}
    }
    /// <summary>
    /// Records which of a fixed list of install files exist before uninstalling; AdvanceProgress
    /// turns their disappearance into progress. Preview returns an empty list.
    /// </summary>
    private List<string> CaptureUninstallMilestoneFiles(){
        if(preview)return new List<string>();
        var directory=Path.GetDirectoryName(uninstallerPath)??String.Empty;
        var relativePaths=new[]{"TaldaNo.exe","chrome_100_percent.pak","ffmpeg.dll","icudtl.dat","resources.pak",Path.Combine("resources","app.asar"),Path.Combine("resources","node.zip"),Path.Combine("resources","python.zip"),Path.Combine("resources","pages","index.html"),Path.Combine("resources","7za.exe")};
        var files=new List<string>();
        foreach(var relativePath in relativePaths){
            var path=Path.Combine(directory,relativePath);
            // A path that cannot be checked is left out instead of stopping the capture.
            try{if(File.Exists(path))files.Add(path);}catch{}
        }
        return files;
    }
    /// <summary>
    /// Does nothing when the path is empty, as in preview; delete errors are ignored.
    /// </summary>
    private void TryDeleteUninstallProgress(){if(String.IsNullOrWhiteSpace(uninstallProgressPath))return;try{if(File.Exists(uninstallProgressPath))File.Delete(uninstallProgressPath);}catch{}}
    private void UpdateProgress(){
        // Removing any animation first lets the local Value take effect. The percent is floored,
        // so 99.7 shows "99%" until the bar really reaches 100.
        progressBar.BeginAnimation(RangeBase.ValueProperty,null);progressBar.Value=progress;progressPercent.Text=Math.Floor(progress).ToString("0")+"%";
        // Each step value 0–3 has its own message and headline, and any other value, which is 4
        // after completion, shows the final texts.
        if(progressStep==0){progressMessage.Text="正在启动卸载程序";progressHeadline.Text="正在准备卸载";}
        else if(progressStep==1){progressMessage.Text="卸载程序已启动";progressHeadline.Text="正在卸载 TaldaNo";}
        else if(progressStep==2){progressMessage.Text="卸载前清理已完成";progressHeadline.Text="正在移除应用文件";}
        else if(progressStep==3){progressMessage.Text="应用文件与系统记录已移除";progressHeadline.Text="正在完成卸载";}
        else{progressMessage.Text="卸载完成";progressHeadline.Text="TaldaNo 已移除";}
    }
    /// <summary>
    /// A fault or a nonzero code stops the timer, unlocks closing and retry, and shows an error
    /// text chosen for a fault, 1223 (elevation declined), 32 (app file still present) or any other
    /// code. Success does not switch pages: it raises the minimum and target to 100 and leaves the
    /// timer to finish the bar.
    /// </summary>
    private void UninstallFinished(Task<int> task){TryDeleteUninstallProgress();if(task.IsFaulted||task.Result!=0){progressTimer.Stop();uninstalling=false;closeButton.IsEnabled=true;closeButton.Opacity=1;if(task.IsFaulted)errorMessage.Text="卸载程序无法启动，请稍后重试。";else if(task.Result==1223)errorMessage.Text="你取消了管理员授权，卸载尚未开始。";else if(task.Result==32)errorMessage.Text="TaldaNo 或后台组件仍在运行。请关闭后重试。";else errorMessage.Text="卸载程序返回错误代码 "+task.Result+"。";ShowPage(errorPage);return;}minimumUninstallProgress=100;targetUninstallProgress=100;uninstallCompletionPending=true;}
    /// <summary>
    /// Sets step 4 and 100% so the final texts render. The page switch runs at ContextIdle, after
    /// that render; snapshot runs capture the complete page and then close.
    /// </summary>
    private void CompleteUninstall(){progressTimer.Stop();uninstalling=false;closeButton.IsEnabled=true;closeButton.Opacity=1;progressStep=4;progress=100;UpdateProgress();window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,new Action(delegate{ShowPage(completePage);if(!String.IsNullOrWhiteSpace(snapshotDirectory)){Capture("uninstall-complete.png");window.Close();}}));}
    /// <summary>
    /// Exactly one page is visible after each call; the running-app dialog is not one of these
    /// pages and is toggled separately.
    /// </summary>
    private void ShowPage(Grid selected){loadingPage.Visibility=selected==loadingPage?Visibility.Visible:Visibility.Collapsed;tokenRewardPage.Visibility=selected==tokenRewardPage?Visibility.Visible:Visibility.Collapsed;cashRewardPage.Visibility=selected==cashRewardPage?Visibility.Visible:Visibility.Collapsed;surveyPage.Visibility=selected==surveyPage?Visibility.Visible:Visibility.Collapsed;rewardCompletePage.Visibility=selected==rewardCompletePage?Visibility.Visible:Visibility.Collapsed;progressPage.Visibility=selected==progressPage?Visibility.Visible:Visibility.Collapsed;completePage.Visibility=selected==completePage?Visibility.Visible:Visibility.Collapsed;errorPage.Visibility=selected==errorPage?Visibility.Visible:Visibility.Collapsed;}
    /// <summary>
    /// Walks through each page for screenshots with the first two reasons selected and the
    /// suggestion focused, then calls BeginUninstall(true). In preview that returns 0, so the run
    /// ends through CompleteUninstall, which captures the last page and closes the window.
    /// </summary>
    private void CapturePreviewPages(){ShowPage(tokenRewardPage);Capture("uninstall-token.png");ShowPage(cashRewardPage);Capture("uninstall-cash.png");ShowPage(surveyPage);selectedReasons.Add(Convert.ToString(surveyButtons[0].Tag));selectedReasons.Add(Convert.ToString(surveyButtons[1].Tag));SetSurveyButtonState(surveyButtons[0],true);SetSurveyButtonState(surveyButtons[1],true);suggestionText.Focus();Keyboard.Focus(suggestionText);Capture("uninstall-survey.png");Find<TextBlock>("RewardCompleteTitle").Text="领取成功";Find<TextBlock>("RewardCompleteContent").Text="福利已经放进您的账户，本次卸载已取消。";ShowPage(rewardCompletePage);Capture("uninstall-reward-complete.png");BeginUninstall(true);Capture("uninstall-progress.png");}
    /// <summary>
    /// Renders the whole window at 96 DPI and its actual size, at least 1×1, into a PNG in the
    /// snapshot folder; any failure is ignored so a capture never stops the flow.
    /// </summary>
    private void Capture(string fileName){try{Directory.CreateDirectory(snapshotDirectory);window.UpdateLayout();var w=Math.Max(1,(int)Math.Ceiling(window.ActualWidth));var h=Math.Max(1,(int)Math.Ceiling(window.ActualHeight));var bitmap=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(window);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var output=File.Create(Path.Combine(snapshotDirectory,fileName)))encoder.Save(output);}catch{}}

    /// <summary>
    /// Runs on a worker thread as part of loading the flow. The install report is read from the
    /// machine-wide application data folder first, then from the user data root; the channel comes
    /// from client-channel.json, then from promotion-package.json's channelCode, and otherwise
    /// stays "default".
    /// </summary>
    private void LoadLocalMetadata(){var resolvedDataRoot=ResolveDataRoot();var usage=ReadJsonFile(Path.Combine(resolvedDataRoot,"usage-record.json"));usageMetadata=usage??new Dictionary<string,object>();phone=GetString(usage,"phone").Trim();var machineDataRoot=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);var installReport=ReadJsonFile(Path.Combine(machineDataRoot,"DClaude","install-reported.json"));if(installReport==null)installReport=ReadJsonFile(Path.Combine(resolvedDataRoot,"install-reported.json"));installMetadata=installReport??new Dictionary<string,object>();installVersion=GetString(installReport,"version");installerName=GetString(installReport,"installerName");
        var installDir=String.IsNullOrWhiteSpace(uninstallerPath)?String.Empty:Path.GetDirectoryName(uninstallerPath);var channelInfo=ReadJsonFile(Path.Combine(installDir,"resources","client-channel.json"));var promotion=ReadJsonFile(Path.Combine(installDir,"resources","promotion-package.json"));var installChannel=GetString(channelInfo,"channel");if(String.IsNullOrWhiteSpace(installChannel))installChannel=GetString(promotion,"channelCode");if(!String.IsNullOrWhiteSpace(installChannel))clientChannel=installChannel;}
    /// <summary>
    /// Uses the given data root, or the app folder under local application data, when its usage
    /// record has a phone. Otherwise it scans every profile under the system drive's Users folder,
    /// keeps those whose usage record has a phone, and picks the most recently written one. If none
    /// qualifies or the scan fails, it returns the first candidate.
    /// </summary>
    private string ResolveDataRoot(){var candidate=dataRoot;if(String.IsNullOrWhiteSpace(candidate))candidate=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DClaude");var currentUser=ReadJsonFile(Path.Combine(candidate,"usage-record.json"));if(!String.IsNullOrWhiteSpace(GetString(currentUser,"phone")))return candidate;try{var systemDrive=Environment.GetEnvironmentVariable("SystemDrive")??"C:";var usersDir=Path.Combine(systemDrive,@"Users");return Directory.EnumerateDirectories(usersDir).Select(userProfile=>Path.Combine(userProfile,@"AppData","Local","DClaude")).Where(userDataRoot=>{var userData=ReadJsonFile(Path.Combine(userDataRoot,"usage-record.json"));return!String.IsNullOrWhiteSpace(GetString(userData,"phone"));}).OrderByDescending(userDataRoot=>{try{return File.GetLastWriteTimeUtc(Path.Combine(userDataRoot,"usage-record.json"));}catch{return DateTime.MinValue;}}).FirstOrDefault()??candidate;}catch{}return candidate;}
    /// <summary>
    /// Forces TLS 1.2 before sending. On a WebException that carries a response, such as an HTTP
    /// error status, the body is still parsed so the server's message can be shown. Any other
    /// failure returns null, which the Get helpers read as empty or 0.
    /// </summary>
    private Dictionary<string,object> PostJson(string path,Dictionary<string,object> body){try{ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var payload=Encoding.UTF8.GetBytes(serializer.Serialize(body));var request=(HttpWebRequest)WebRequest.Create(ApiBaseUrl+path);request.Method="POST";request.ContentType="application/json; charset=utf-8";request.Accept="application/json";request.UserAgent="TaldaNo-Uninstaller/"+version;var requestTimeout=String.Equals(path,CheckPath,StringComparison.OrdinalIgnoreCase)?2000:(String.Equals(path,ReportPath,StringComparison.OrdinalIgnoreCase)?3000:3500);request.Timeout=requestTimeout;request.ReadWriteTimeout=requestTimeout;request.ContentLength=payload.Length;using(var stream=request.GetRequestStream())stream.Write(payload,0,payload.Length);using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))return DeserializeObject(reader.ReadToEnd());}catch(WebException ex){try{var response=ex.Response as HttpWebResponse;if(response==null)return null;using(response)using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))return DeserializeObject(reader.ReadToEnd());}catch{return null;}}catch{return null;}}
    /// <summary>
    /// Trims a leading byte-order mark that some editors write, because the serializer rejects it;
    /// a missing file or any read or parse error gives null.
    /// </summary>
    private Dictionary<string,object> ReadJsonFile(string path){try{if(String.IsNullOrWhiteSpace(path)||!File.Exists(path))return null;return DeserializeObject(File.ReadAllText(path,Encoding.UTF8).TrimStart('\uFEFF'));}catch{return null;}}
    /// <summary>
    /// Returns null when the top-level JSON is not an object, for example an array or a bare value.
    /// </summary>
    private Dictionary<string,object> DeserializeObject(string json){try{return serializer.DeserializeObject(json) as Dictionary<string,object>;}catch{return null;}}
    /// <summary>
    /// Picks the widest frame in the icon file and uses it for the window and all three brand
    /// images; a missing or unreadable file leaves the XAML defaults.
    /// </summary>
    private void LoadIcon(string iconPath){try{if(!File.Exists(iconPath))return;var decoder=BitmapDecoder.Create(new Uri(iconPath,UriKind.Absolute),BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);var frame=decoder.Frames[0];foreach(var f in decoder.Frames)if(f.PixelWidth>frame.PixelWidth)frame=f;Find<Image>("BrandIcon").Source=frame;Find<Image>("UninstallProgressIcon").Source=frame;Find<Image>("UninstallCompleteIcon").Source=frame;window.Icon=frame;}catch{}}
    /// <summary>
    /// Clips the content to a rounded rectangle with a 7-pixel corner radius, recomputed on every
    /// size change.
    /// </summary>
    private void UpdateWindowClip(){windowSurface.Clip=new RectangleGeometry(new Rect(0,0,Math.Max(0,windowSurface.ActualWidth),Math.Max(0,windowSurface.ActualHeight)),7,7);}
    /// <summary>
    /// Only non-blank values replace the defaults, options are capped at eight, and a single button
    /// entry changes only the primary label.
    /// </summary>
    private static void ApplySurvey(FlowResult result,Dictionary<string,object> survey){if(survey==null)return;var title=GetString(survey,"title");if(!String.IsNullOrWhiteSpace(title))result.SurveyTitle=title;var options=GetStringList(survey,"options");if(options.Count>0)result.SurveyOptions=options.Take(8).ToList();var buttons=GetStringList(survey,"buttons");if(buttons.Count>0)result.SurveyPrimaryButton=buttons[0];if(buttons.Count>1)result.SurveySecondaryButton=buttons[1];}
    private static Dictionary<string,object> GetDictionary(Dictionary<string,object> source,string key){return source!=null&&source.ContainsKey(key)?source[key] as Dictionary<string,object>:null;}
    /// <summary>
    /// Null dictionaries, missing keys and null values all give an empty string, so callers never
    /// need null checks.
    /// </summary>
    private static string GetString(Dictionary<string,object> source,string key){if(source==null||!source.ContainsKey(key)||source[key]==null)return String.Empty;return Convert.ToString(source[key])??String.Empty;}
    /// <summary>
    /// Parses the string form, so both a JSON number 1 and the string "1" give 1; anything that
    /// does not parse gives 0.
    /// </summary>
    private static int GetInt(Dictionary<string,object> source,string key){int value;return Int32.TryParse(GetString(source,key),out value)?value:0;}
    /// <summary>
    /// "true" or "false" parse directly; otherwise any nonzero integer is true, so "yes" or a
    /// missing key is false.
    /// </summary>
    private static bool GetBool(Dictionary<string,object> source,string key){bool value;return Boolean.TryParse(GetString(source,key),out value)?value:GetInt(source,key)!=0;}
    /// <summary>
    /// A missing key or a value that is not an array gives an empty list; blank items are dropped
    /// and the rest are trimmed.
    /// </summary>
    private static List<string> GetStringList(Dictionary<string,object> source,string key){var result=new List<string>();if(source==null||!source.ContainsKey(key))return result;var array=source[key] as object[];if(array==null)return result;foreach(var item in array){var text=Convert.ToString(item);if(!String.IsNullOrWhiteSpace(text))result.Add(text.Trim());}return result;}
    /// <summary>
    /// The defaults are a direct flow with four survey options, the fallback whenever the check
    /// fails or is skipped.
    /// </summary>
    private sealed class FlowResult{internal bool Direct;internal RewardPageConfig TokenPage;internal RewardPageConfig CashPage;internal string SurveyTitle;internal List<string> SurveyOptions;internal string SurveyPrimaryButton;internal string SurveySecondaryButton;internal static FlowResult CreateDefault(){return new FlowResult{Direct=true,SurveyTitle="最后问一句，能告诉虾塘哪里不好吗？",SurveyOptions=new List<string>{"卡顿","功能少","太忙了","其他"},SurveyPrimaryButton="继续使用",SurveySecondaryButton="仍然卸载"};}}
    /// <summary>
    /// Default token page texts; FromDictionary starts from these and overrides the fields the
    /// server sends.
    /// </summary>
    private sealed class RewardPageConfig{internal string Title;internal string Content;internal string Message;internal string Amount;internal string PrimaryButton;internal string SecondaryButton;internal static RewardPageConfig TokenDefault(){return new RewardPageConfig{Title="哎，虾塘要失去一位塘主了吗？",Content="先别急着走！送您 5元饲料券（Tokens），给虾苗加顿餐吧！",Message="塘主回归福利",Amount="5",PrimaryButton="领取token",SecondaryButton="继续卸载"};}
internal static RewardPageConfig CashDefault()
{
    return new RewardPageConfig
    {
        Title="再送您一个“回归红包”",
        Content="3元现金已锁定在您的账户，72小时后自动解锁，解锁后需管理员审核通过方可提现。",
        Message="回归礼物",
        Amount="3",
        PrimaryButton="领取福利",
        SecondaryButton="继续卸载"
    };
}
/// <summary>
/// A null page object gives a null config, which ShowFirstFlowPage and ContinueAfterToken take as
/// "skip this page"; otherwise each non-blank field from the server replaces the default for that
/// page type.
/// </summary>
internal static RewardPageConfig FromDictionary(Dictionary<string, object> source, bool token)
{
    if(source == null) return null;
    var result = token ? TokenDefault() : CashDefault();
    var title = GetString(source, "title");
    var content = GetString(source, "content");
    var message = GetString(source, "message");
    var amount = GetString(source, "amount");
    if(!String.IsNullOrWhiteSpace(title)) result.Title = title;
    if(!String.IsNullOrWhiteSpace(content)) result.Content = content;
    if(!String.IsNullOrWhiteSpace(message)) result.Message = message;
    if(!String.IsNullOrWhiteSpace(amount)) result.Amount = amount;
    var buttons = GetStringList(source, "buttons");
    if(buttons.Count > 0) result.PrimaryButton = buttons[0];
    if(buttons.Count > 1) result.SecondaryButton = buttons[1];
    return result;
}
}
}
}
