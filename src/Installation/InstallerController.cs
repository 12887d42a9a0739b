/*
 * Runs a WPF setup window through its welcome, progress, complete and error pages, and hands the
 * actual install to a separate host process through a shared INI-style control file. The
 * constructor finds named elements in the window's XAML, restyles a few of them and wires every
 * button. Install starts only after a pre-install statistics post finishes or its 3-second
 * deadline fires; a background task then writes the request into the control file and polls it for
 * a result code, while a 16 ms dispatcher timer animates the bar from the step the file reports.
 * Once the result is in and the bar reaches 100, the complete page offers open or close, and each
 * first saves a reminder choice and posts machine details before the window closes. Preview and
 * snapshot modes skip the host and write PNG captures of the pages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Media;
using System.Resources;
using System.Web.Script.Serialization;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Media3D;
using System.Windows.Ink;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace LormeTia.Installation
{
    /// <summary>
    /// Task bodies started with Task.Factory.StartNew do the network calls, machine queries and
    /// control-file polling on the thread pool; every other member runs on the window's dispatcher
    /// thread.
    /// </summary>
    internal sealed class InstallerController
    {
        private readonly Window window;
        private readonly string iconPath;
        private readonly string version;
        private readonly bool preview;
        private readonly string snapshotDirectory;
        /// <summary>
        /// INI-style file shared with the host process and read and written through the Win32
        /// profile-string calls: [request] path and action, [progress] step and [result] code.
        /// </summary>
        private readonly string installControlPath;
        /// <summary>
        /// Process polled for exit while waiting for a result; zero or a negative value means there
        /// is no process to watch.
        /// </summary>
        private readonly int installHostProcessId;
        private readonly string currentInstallerName;
        /// <summary>
        /// Set once an install or cancel request has been written, so cancel is written at most
        /// once and never replaces an install request.
        /// </summary>
        private bool installRequestSent;
        /// <summary>
        /// True from BeginInstall until CompleteInstall or ShowError; while set, the close button
        /// and the Closing handler both refuse to close.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Set while an open or close action from the complete page is in flight, so repeated
        /// clicks start nothing new.
        /// </summary>
        private bool installActionPending;
        /// <summary>
        /// Lets the Closing handler pass a close from the complete page once CompleteInstallAction
        /// has run; without it that handler would cancel the close and start another action.
        /// </summary>
        private bool completionExitAllowed;
        private bool preInstallActionPending;
        /// <summary>
        /// Incremented for each action so that, of the deadline timer and the task continuation,
        /// only the first to arrive for the current request completes it.
        /// </summary>
        private int installActionRequestId;
        private int preInstallActionRequestId;
        /// <summary>
        /// Replaced by BeginInstall with the fully resolved path that the host, LaunchApp and
        /// SaveReminderChoice then use.
        /// </summary>
        private string installPath;

        private readonly Grid welcomePage;
        private readonly Grid progressPage;
        private readonly Grid completePage;
        private readonly Grid errorPage;
        private readonly TextBox installPathText;
        private readonly TextBlock errorMessage;
        private readonly TextBlock errorTitle;
        private readonly Button closeButton;
        private readonly Button retryButton;
        private readonly Button cancelButton;
        private readonly Button finishButton;
        private readonly Button launchButton;
        private readonly Grid windowSurface;
        private readonly Button installButton;
        private readonly Button customInstallButton;
        private readonly CheckBox agreementCheckBox;
        private readonly Border customInstallPanel;
        private readonly ProgressBar installProgress;
        private readonly TextBlock progressPercent;
        private readonly TextBlock progressMessage;
        private readonly TextBlock progressHeadline;
        /// <summary>
        /// A 16 ms interval gives roughly 60 ticks a second for smooth bar movement.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer progressTimer;
        /// <summary>
        /// Displayed progress from 0 to 100 as a double; the timer only ever moves it forward.
        /// </summary>
        private double progressValue;
        /// <summary>
        /// Floor for the current step, which the bar catches up to quickly when it lags behind.
        /// </summary>
        private int minimumInstallProgress;
        /// <summary>
        /// Ceiling for the current step, which the bar creeps toward slowly while it waits for the
        /// next step.
        /// </summary>
        private int targetInstallProgress;
        /// <summary>
        /// Set once the host reports success; the timer then runs the bar to 100 and calls
        /// CompleteInstall.
        /// </summary>
        private bool installCompletionPending;
        /// <summary>
        /// Last step read from the control file, from 0 to 7, where 7 means finished; it also picks
        /// the texts shown by UpdateProgress.
        /// </summary>
        private int currentInstallStep;
        /// <summary>
        /// Time of the previous tick, used to turn elapsed time into bar movement.
        /// </summary>
        private DateTime lastInstallProgressTickUtc;
        private DateTime nextInstallStatePollUtc;

        internal InstallerController(Window window, string installPath, string iconPath, string version, bool preview, string snapshotDirectory, string installControlPath, int installHostProcessId, string installerName)
        {
            this.window = window;
            this.installPath = installPath;
            this.iconPath = iconPath;
            this.version = version;
            this.preview = preview;
            this.snapshotDirectory = snapshotDirectory;
            this.installControlPath = installControlPath;
            this.installHostProcessId = installHostProcessId;
            // Must come after installHostProcessId is assigned, because the name is read from that
            // process when no name is passed in.
            currentInstallerName = ResolveCurrentInstallerName(installerName);
            welcomePage = (Grid)window.FindName("WelcomePage");
            progressPage = (Grid)window.FindName("ProgressPage");
            completePage = (Grid)window.FindName("CompletePage");
            errorPage = (Grid)window.FindName("ErrorPage");
            installPathText = (TextBox)window.FindName("InstallPathText");
            errorMessage = (TextBlock)window.FindName("ErrorMessage");
            // The error title has no name, so it is taken as the first child of the first
            // StackPanel in the error page; the XAML must keep that shape or these casts throw.
            errorTitle = (TextBlock)((StackPanel)errorPage.Children[0]).Children[0];
            closeButton = (Button)window.FindName("CloseButton");
            retryButton = (Button)window.FindName("RetryButton");
            cancelButton = (Button)window.FindName("CancelButton");
            finishButton = (Button)window.FindName("FinishButton");
            launchButton = (Button)window.FindName("LaunchButton");
            windowSurface = (Grid)window.FindName("WindowSurface");
            installButton = (Button)window.FindName("InstallButton");
            customInstallButton = (Button)window.FindName("CustomInstallButton");
            // The custom-install toggle gets a flat hover template and no focus ring, and its
            // content is rebuilt on each toggle to flip the arrow.
            customInstallButton.Focusable = false;
            customInstallButton.FocusVisualStyle = null;
            customInstallButton.Height = 32;
            customInstallButton.Padding = new Thickness(9, 0, 9, 0);
            customInstallButton.Template = CreateHoverButtonTemplate("#EAF6EF", "#DCEFE5", 6);
            customInstallButton.Content = CreateCustomInstallContent(false);
            agreementCheckBox = (CheckBox)window.FindName("AgreementCheckBox");
            customInstallPanel = (Border)window.FindName("CustomInstallPanel");
            Button browseButton = (Button)window.FindName("BrowseButton");
            browseButton.Template = CreateBrowseButtonTemplate();
            // Needs installPathText to be found already, since the row rebuild moves that text box
            // into a new border.
            ConfigureCustomInstallRow(browseButton);
            installProgress = (ProgressBar)window.FindName("InstallProgress");
            progressPercent = (TextBlock)window.FindName("ProgressPercent");
            progressMessage = (TextBlock)window.FindName("ProgressMessage");
            progressHeadline = (TextBlock)window.FindName("ProgressHeadline");
            // Each tick advances the bar; the timer runs only from BeginInstall until
            // CompleteInstall or ShowError.
            progressTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            progressTimer.Tick += AdvanceProgress;
            // The rounded clip depends on the surface's size, so it is rebuilt on every resize.
            windowSurface.SizeChanged += (sender, eventArgs) => { UpdateWindowClip(); };

            // Shows the initial path; BeginInstall later reads the text back, so user edits in
            // this box decide where the install goes.
            installPathText.Text = installPath;
            ((TextBlock)window.FindName("VersionText")).Text = string.IsNullOrWhiteSpace(version) ? string.Empty : "v" + version;
            // Runs the XAML's own text through SetTextWithBreaks so any encoded entities or <br>
            // tags in it become real line breaks; the remote copy may replace these later.
            SetTextWithBreaks((TextBlock)window.FindName("WelcomeTitle"), ((TextBlock)window.FindName("WelcomeTitle")).Text);
            SetTextWithBreaks((TextBlock)window.FindName("WelcomeSubtitle"), ((TextBlock)window.FindName("WelcomeSubtitle")).Text);
            SetTextWithBreaks((TextBlock)window.FindName("WelcomeContent"), ((TextBlock)window.FindName("WelcomeContent")).Text);
            // Runs in the background; if the fetch fails the text set just above stays in place.
            LoadRemoteWelcomeCopy();
            LoadIcon();
            ConfigureWindowButtonVisuals(window);

            ((Border)window.FindName("TitleBar")).MouseLeftButtonDown += (sender, eventArgs) =>
            {
                // Dragging anywhere on the title bar moves the borderless window.
                if (eventArgs.ButtonState == MouseButtonState.Pressed) window.DragMove();
            };
            ((Button)window.FindName("MinimizeButton")).Click += (sender, eventArgs) => { window.WindowState = WindowState.Minimized; };
            // What close does depends on the page: on the complete page it goes through an install
            // action, anywhere else through a pre-install action, and during an install it does
            // nothing.
            closeButton.Click += (sender, eventArgs) =>
            {
                if (completePage.Visibility == Visibility.Visible)
                {
                    // A second close while an action is already pending closes at once; the
                    // Closing handler lets this through because installActionPending is set while
                    // the complete page is visible.
                    if (installActionPending) window.Close(); else BeginInstallAction("close");
                    return;
                }
                // The close itself happens in CompletePreInstallAction, after the statistics post
                // or its deadline.
                if (!installing) BeginPreInstallAction("close");
            };
            browseButton.Click += Browse;
            // Install also waits for the pre-install post, so BeginInstall runs from
            // CompletePreInstallAction.
            installButton.Click += (sender, eventArgs) => { BeginPreInstallAction("install"); };
            // Install is enabled only while the agreement box is checked.
            agreementCheckBox.Checked += (sender, eventArgs) => { installButton.IsEnabled = true; };
            agreementCheckBox.Unchecked += (sender, eventArgs) => { installButton.IsEnabled = false; };
            ((Hyperlink)window.FindName("UserAgreementLink")).Click += (sender, eventArgs) => { OpenExternal("https://www.setup-vendor.example/terms.html"); };
            ((Hyperlink)window.FindName("PrivacyPolicyLink")).Click += (sender, eventArgs) => { OpenExternal("https://www.setup-vendor.example/privacy.html"); };
            customInstallButton.Click += (sender, eventArgs) => { ToggleCustomInstall(); };
            // Returns from the error page to the welcome page, restoring the height for the
            // panel's current state and the install button's enabled state, both changed during
            // the failed attempt.
            retryButton.Click += (sender, eventArgs) =>
            {
                // 480 with the custom-install panel open and 420 without, the same heights
                // ToggleCustomInstall uses.
                window.Height = customInstallPanel.Visibility == Visibility.Visible ? 480 : 420;
                installButton.IsEnabled = agreementCheckBox.IsChecked == true;
                ShowPage(welcomePage);
            };
            // Writes a cancel request before closing; SignalHostedCancel does nothing if an
            // install request was already written.
            cancelButton.Click += (sender, eventArgs) =>
            {
                SignalHostedCancel();
                window.Close();
            };
            finishButton.Click += (sender, eventArgs) => { BeginInstallAction("close"); };
            launchButton.Click += (sender, eventArgs) => { BeginInstallAction("open"); };
            // Central close guard, so the title bar, Alt+F4 and code paths all follow the same
            // rules.
            window.Closing += (sender, eventArgs) =>
            {
                // A close from the complete page with no action running, such as Alt+F4, is
                // cancelled and turned into a close action; that action later sets
                // completionExitAllowed so its own Close call gets through.
                if (completePage.Visibility == Visibility.Visible && !installActionPending && !completionExitAllowed)
                {
                    eventArgs.Cancel = true;
                    BeginInstallAction("close");
                    return;
                }
                // && binds tighter than ||, so closing is blocked during an install, during a
                // pre-install action, or while an install action is pending off the complete page;
                // any other close first writes a cancel request if nothing has been sent.
                if (installing || installActionPending && completePage.Visibility != Visibility.Visible || preInstallActionPending) eventArgs.Cancel = true;
                else SignalHostedCancel();
            };

            // Preview started with --preview-complete jumps straight to the complete page; a
            // snapshot directory makes the window drive itself and capture each state.
            window.ContentRendered += (sender, eventArgs) =>
            {
                if (preview && Array.IndexOf(Environment.GetCommandLineArgs(), "--preview-complete") >= 0)
                {
                    ShowPage(completePage);
                    return;
                }
                if (string.IsNullOrWhiteSpace(snapshotDirectory)) return;
                Capture("installer-welcome.png");
                // Toggled twice so the expanded layout is captured and the panel is then collapsed
                // again.
                ToggleCustomInstall();
                Capture("installer-custom.png");
                ToggleCustomInstall();
                agreementCheckBox.IsChecked = true;
                BeginInstall();
                Capture("installer-progress.png");
            };
        }

        /// <summary>
        /// Casts without a check, so a missing name returns null and a wrong type throws
        /// InvalidCastException.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement
        {
            return (T)window.FindName(name);
        }

        /// <summary>
        /// Decodes HTML entities first and then turns &lt;br&gt;, &lt;br/&gt; or &lt;br /&gt; in
        /// any case into newlines, so encoded tags like &amp;lt;br&amp;gt; also break lines. CRLF
        /// is reduced to one newline before lone CRs so it never yields an empty line. Example: "A
        /// &amp;amp; B&lt;br&gt;C" becomes Runs "A &amp; B" and "C" with one LineBreak between;
        /// null gives a single empty Run.
        /// </summary>
        private static void SetTextWithBreaks(TextBlock target, string text)
        {
            string normalized = Regex.Replace(WebUtility.HtmlDecode(text ?? string.Empty), @"<br\s*/?>", "\n", RegexOptions.IgnoreCase)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
            string[] lines = normalized.Split(new[] { '\n' }, StringSplitOptions.None);
            target.Inlines.Clear();
            for (int index = 0; index < lines.Length; index++)
            {
                if (index > 0) target.Inlines.Add(new LineBreak());
                target.Inlines.Add(new Run(lines[index].Trim()));
            }
        }

        /// <summary>
        /// The fetch and its continuation both run on the thread pool; only the text update is sent
        /// to the dispatcher, because TextBlocks may only be touched on the UI thread.
        /// </summary>
        private void LoadRemoteWelcomeCopy()
        {
            Task.Factory.StartNew(TryLoadRemoteWelcomeCopy, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(task =>
                {
                    // IsFaulted is checked first because reading Result on a faulted task would
                    // throw; fewer than three entries keep the current text.
                    if (task.IsFaulted || task.Result == null || task.Result.Length < 3) return;
                    string[] words = task.Result;
                    // Skips the update once the window's dispatcher is shutting down, since the
                    // window may already be gone.
                    if (window.Dispatcher.HasShutdownStarted) return;
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetTextWithBreaks(Find<TextBlock>("WelcomeTitle"), words[0]);
                        SetTextWithBreaks(Find<TextBlock>("WelcomeSubtitle"), words[1]);
                        SetTextWithBreaks(Find<TextBlock>("WelcomeContent"), words[2]);
                    }));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Returns exactly three non-blank strings or null. The response must be a JSON object
        /// whose "data" object has an "installer_words" string that itself holds a JSON array, for
        /// example {"data":{"installer_words":"[\"T\",\"S\",\"C\"]"}}, which yields T, S and C;
        /// entries past the third are ignored.
        /// </summary>
        private static string[] TryLoadRemoteWelcomeCopy()
        {
            try
            {
                // ORs TLS 1.2 into the process-wide ServicePointManager setting, which affects
                // every later request in this process too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.setup-vendor.example/api/v1/client/user-system-settings?keys=installer_words");
                request.Method = "GET";
                request.Accept = "application/json";
                // Keeps the wait short so the welcome text is replaced soon after the window
                // opens, or not at all.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    object data;
                    if (result == null || !result.TryGetValue("data", out data)) return null;
                    Dictionary<string, object> values = data as Dictionary<string, object>;
                    object rawWords;
                    if (values == null || !values.TryGetValue("installer_words", out rawWords) || rawWords == null) return null;
                    // The value is parsed a second time as JSON, so only a string holding an array
                    // gets past the next steps; any other shape fails to parse and ends in the
                    // catch.
                    string wordValue = Convert.ToString(rawWords);
                    if (string.IsNullOrWhiteSpace(wordValue)) return null;
                    List<string> words = new JavaScriptSerializer().Deserialize<List<string>>(wordValue);
                    if (words == null || words.Count < 3) return null;
                    for (int index = 0; index < 3; index++)
                    {
                        if (string.IsNullOrWhiteSpace(words[index])) return null;
                    }
                    return new[] { words[0], words[1], words[2] };
                }
            }
            catch
            {
                // Any network, timeout or parse failure gives null, and the caller keeps the XAML
                // text.
                return null;
            }
        }

        /// <summary>
        /// Takes the window as a parameter instead of using the field, so it works on any window
        /// that has MinimizeButton and CloseButton elements.
        /// </summary>
        internal static void ConfigureWindowButtonVisuals(Window targetWindow)
        {
            Button minimizeButton = (Button)targetWindow.FindName("MinimizeButton");
            Button closeButton = (Button)targetWindow.FindName("CloseButton");
            minimizeButton.Template = CreateHoverButtonTemplate("#D8F0E2", "#C6E7D4", 4);
            closeButton.Template = CreateHoverButtonTemplate("#F7DEDE", "#F0CACA", 4);
            minimizeButton.Focusable = false;
            closeButton.Focusable = false;
            minimizeButton.Cursor = Cursors.Hand;
            closeButton.Cursor = Cursors.Hand;
            minimizeButton.Content = CreateWindowGlyph(false);
            closeButton.Content = CreateWindowGlyph(true);
        }

        /// <summary>
        /// Builds the template by replacing placeholders in XAML text and parsing it at run time,
        /// so the colours must be valid brush strings. The radius uses the invariant culture so 4.5
        /// is written "4.5" and not "4,5" under cultures that use a comma.
        /// </summary>
        private static ControlTemplate CreateHoverButtonTemplate(string hoverColor, string pressedColor, double radius)
        {
            string xaml = @"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
  <Border x:Name=""HoverBackground"" Background=""Transparent"" CornerRadius=""__RADIUS__"" Padding=""{TemplateBinding Padding}""><ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""HoverBackground"" Property=""Background"" Value=""__HOVER__""/></Trigger>
    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""HoverBackground"" Property=""Background"" Value=""__PRESSED__""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
            xaml = xaml.Replace("__HOVER__", hoverColor).Replace("__PRESSED__", pressedColor).Replace("__RADIUS__", radius.ToString(CultureInfo.InvariantCulture));
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Draws a 12 by 12 stroke glyph: two crossing diagonals for close, one horizontal line for
        /// minimize.
        /// </summary>
        private static System.Windows.Shapes.Path CreateWindowGlyph(bool close)
        {
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(close ? "M 2,2 L 10,10 M 10,2 L 2,10" : "M 1,6 L 11,6"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x70, 0x84, 0x7A)),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12,
                Height = 12
            };
        }

        /// <summary>
        /// Clips the surface to a rectangle with 7 px rounded corners matching its current size;
        /// Math.Max keeps the rectangle from having a negative size.
        /// </summary>
        private void UpdateWindowClip()
        {
            windowSurface.Clip = new RectangleGeometry(
                new Rect(0, 0, Math.Max(0, windowSurface.ActualWidth), Math.Max(0, windowSurface.ActualHeight)),
                7,
                7);
        }

        /// <summary>
        /// For an .exe the associated icon is rendered at 256 by 256; any other file is decoded and
        /// its widest frame used. One frozen image is shared by all four Image elements and the
        /// window icon, and any failure leaves the XAML's images in place.
        /// </summary>
        private void LoadIcon()
        {
            try
            {
                if (!File.Exists(iconPath)) return;
                if (string.Equals(Path.GetExtension(iconPath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(iconPath))
                    {
                        if (icon == null) return;
                        BitmapSource iconBitmap = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(256, 256));
                        iconBitmap.Freeze();
                        Find<Image>("AppIcon").Source = iconBitmap;
                        Find<Image>("BrandIcon").Source = iconBitmap;
                        Find<Image>("ProgressIcon").Source = iconBitmap;
                        Find<Image>("CompleteIcon").Source = iconBitmap;
                        window.Icon = iconBitmap;
                        return;
                    }
                }
                // The Uri must be absolute, so a relative icon path throws here and is swallowed
                // by the catch.
                BitmapDecoder decoder = BitmapDecoder.Create(new Uri(iconPath, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame frame = decoder.Frames[0];
                // Keeps the first frame with the largest PixelWidth; frames of equal width do not
                // replace it.
                foreach (BitmapFrame candidate in decoder.Frames) if (candidate.PixelWidth > frame.PixelWidth) frame = candidate;
                Find<Image>("AppIcon").Source = frame;
                Find<Image>("BrandIcon").Source = frame;
                Find<Image>("ProgressIcon").Source = frame;
                Find<Image>("CompleteIcon").Source = frame;
                window.Icon = frame;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts at the current path if that folder exists, otherwise at Program Files, and
        /// appends a fixed application folder name to the choice; picking D:\Apps gives D:\Apps
        /// followed by that folder name.
        /// </summary>
        private void Browse(object sender, RoutedEventArgs eventArgs)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择 TaldaNo 安装位置";
                dialog.SelectedPath = Directory.Exists(installPathText.Text) ? installPathText.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (dialog.ShowDialog() == Forms.DialogResult.OK) installPathText.Text = Path.Combine(dialog.SelectedPath, "TaldaNo");
            }
        }

        /// <summary>
        /// Flips the panel between shown and collapsed and resizes the window to match; the arrow
        /// content is rebuilt because it is a new object for each state.
        /// </summary>
        private void ToggleCustomInstall()
        {
            bool expanded = customInstallPanel.Visibility != Visibility.Visible;
            customInstallPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            customInstallButton.Content = CreateCustomInstallContent(expanded);
            window.Height = expanded ? 480 : 420;
        }

        /// <summary>
        /// Uses shell execute so the URL opens in the system's default handler; any failure is
        /// ignored.
        /// </summary>
        private static void OpenExternal(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The arrow's points give an upward chevron when expanded and a downward one when
        /// collapsed.
        /// </summary>
        private object CreateCustomInstallContent(bool expanded)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock text = new TextBlock { Text = "自定义安装", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Shapes.Path arrow = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(expanded ? "M 1,8 L 6,3 L 11,8" : "M 1,3 L 6,8 L 11,3"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x73, 0x82, 0x7A)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 12,
                Height = 12,
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(text);
            panel.Children.Add(arrow);
            return panel;
        }

        /// <summary>
        /// Fixed green button with darker hover and pressed backgrounds; the colours are part of
        /// the XAML text.
        /// </summary>
        private ControlTemplate CreateBrowseButtonTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
  <Border x:Name=""ButtonBackground"" Background=""#16BE70"" CornerRadius=""5"" Padding=""8,0"">
    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""ButtonBackground"" Property=""Background"" Value=""#0EAC62""/></Trigger>
    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""ButtonBackground"" Property=""Background"" Value=""#098D50""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>");
        }

        /// <summary>
        /// Rebuilds the panel's grid as label, 12 px gap, stretching path field, 10 px gap and a 68
        /// px browse button. The existing children are detached first so the text box can be placed
        /// inside a new Border, since a WPF element can have only one logical parent.
        /// </summary>
        private void ConfigureCustomInstallRow(Button browseButton)
        {
            Grid panel = (Grid)customInstallPanel.Child;
            panel.Children.Remove(installPathText);
            panel.Children.Remove(browseButton);
            panel.Children.Clear();
            panel.ColumnDefinitions.Clear();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });

            TextBlock label = new TextBlock { Text = "安装位置", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x6B, 0x63)), VerticalAlignment = VerticalAlignment.Center };
            // Rounded grey field around the text box, 36 px high to line up with the browse
            // button.
            Border field = new Border { Height = 36, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF5)) };
            installPathText.Margin = new Thickness(0);
            installPathText.Padding = new Thickness(11, 0, 11, 0);
            installPathText.FontSize = 13;
            field.Child = installPathText;
            browseButton.Width = 68;
            browseButton.Height = 36;
            browseButton.FontSize = 13;
            browseButton.Foreground = Brushes.White;
            Grid.SetColumn(label, 0);
            Grid.SetColumn(field, 2);
            Grid.SetColumn(browseButton, 4);
            panel.Children.Add(label);
            panel.Children.Add(field);
            panel.Children.Add(browseButton);
            // The panel's own background and padding are dropped so the rebuilt row sets the look.
            customInstallPanel.Background = Brushes.Transparent;
            customInstallPanel.Padding = new Thickness(0);
        }

        private void BeginInstall()
        {
            string target;
            // GetFullPath throws on an empty path or invalid characters, so such input shows the
            // error page rather than starting.
            try { target = Path.GetFullPath(installPathText.Text.Trim()); }
            catch { ShowError("无法使用该安装位置，请重新选择。"); return; }
            if (string.IsNullOrWhiteSpace(target)) { ShowError("请先选择安装位置。"); return; }
            installPath = target;
            installing = true;
            // The progress page uses the short height whether or not the custom panel was open.
            window.Height = 420;
            closeButton.Opacity = 0.35;
            closeButton.IsEnabled = false;
            ShowPage(progressPage);
            progressValue = 0;
            minimumInstallProgress = 0;
            // The step-0 ceiling of 4 lets the bar creep to 4% before the host reports any step.
            targetInstallProgress = GetInstallProgressCeiling(0);
            installCompletionPending = false;
            currentInstallStep = 0;
            lastInstallProgressTickUtc = DateTime.UtcNow;
            // MinValue makes the first tick read the control file at once.
            nextInstallStatePollUtc = DateTime.MinValue;
            UpdateProgress();
            progressTimer.Start();
            if (preview)
            {
                Task.Factory.StartNew(() => 0, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                    .ContinueWith(InstallFinished, TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            Task.Factory.StartNew(RunHostedInstaller, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(InstallFinished, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs on the thread pool and returns the host's result code, or -1 when the host cannot
        /// be found or exits without writing one. The path is written before the action, so the
        /// action line appears only once the path is already in the file.
        /// </summary>
        private int RunHostedInstaller()
        {
            // Set before writing so a later SignalHostedCancel never replaces the install request.
            installRequestSent = true;
            WritePrivateProfileString("request", "path", installPath, installControlPath);
            WritePrivateProfileString("request", "action", "install", installControlPath);
            Process hostProcess = null;
            try
            {
                // A host process that is already gone makes GetProcessById throw, which ends the
                // install with -1.
                if (installHostProcessId > 0) hostProcess = Process.GetProcessById(installHostProcessId);
            }
            catch
            {
                TryDeleteInstallControl();
                return -1;
            }
            // using accepts a null process; with no host to watch, polling lasts until a code
            // appears.
            using (hostProcess)
            while (true)
            {
                // A 32-character buffer is enough for any integer code; a longer value is cut off
                // and then fails to parse.
                StringBuilder buffer = new StringBuilder(32);
                GetPrivateProfileString("result", "code", string.Empty, buffer, (uint)buffer.Capacity, installControlPath);
                int code;
                // Any integer ends the wait; 0 means success and anything else is shown on the
                // error page with its number.
                if (int.TryParse(buffer.ToString(), out code)) return code;
                if (hostProcess != null)
                {
                    try
                    {
                        // Exit without a result counts as failure; the control file is deleted so
                        // no stale request remains.
                        if (hostProcess.HasExited)
                        {
                            TryDeleteInstallControl();
                            return -1;
                        }
                    }
                    catch
                    {
                        TryDeleteInstallControl();
                        return -1;
                    }
                }
                // Polls about five times a second.
                Thread.Sleep(180);
            }
        }

        /// <summary>
        /// Writes a cancel request only if a control file is configured and no request has been
        /// sent, so the host sees at most one action.
        /// </summary>
        private void SignalHostedCancel()
        {
            if (string.IsNullOrWhiteSpace(installControlPath) || installRequestSent) return;
            try
            {
                WritePrivateProfileString("request", "action", "cancel", installControlPath);
                installRequestSent = true;
            }
            catch
            {
            }
        }

        private void TryDeleteInstallControl()
        {
            try
            {
                if (File.Exists(installControlPath)) File.Delete(installControlPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. Success does not switch pages here; it sets the floor and
        /// ceiling to 100 and lets AdvanceProgress finish the animation and call CompleteInstall.
        /// </summary>
        private void InstallFinished(Task<int> task)
        {
            if (task.IsFaulted) { ShowError("无法启动安装程序，请重试。"); return; }
            if (task.Result != 0) { ShowError("安装未能完成（错误代码 " + task.Result + "）。请检查磁盘空间或系统权限后重试。"); return; }
            minimumInstallProgress = 100;
            targetInstallProgress = 100;
            installCompletionPending = true;
            UpdateProgress();
        }

        /// <summary>
        /// Stops the timer, shows the finished texts and deletes the control file before showing
        /// the complete page.
        /// </summary>
        private void CompleteInstall()
        {
            progressTimer.Stop();
            installing = false;
            closeButton.Opacity = 1.0;
            closeButton.IsEnabled = true;
            currentInstallStep = 7;
            progressValue = 100;
            UpdateProgress();
            TryDeleteInstallControl();
            ShowPage(completePage);
            if (!string.IsNullOrWhiteSpace(snapshotDirectory))
            {
                Capture("installer-complete.png");
                window.Close();
            }
        }

        /// <summary>
        /// Win32 call that writes one key into the INI-style file, creating the file or section as
        /// needed; its return value is not checked here.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// Win32 call that copies the key's value, or the default when it is absent, into the
        /// buffer, truncating to the size given.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, uint size, string filePath);

        /// <summary>
        /// Shared by path validation on the welcome page and install failures: it stops the timer,
        /// deletes the control file, unlocks closing and shows the message with retry and close
        /// buttons.
        /// </summary>
        private void ShowError(string message)
        {
            progressTimer.Stop();
            TryDeleteInstallControl();
            installing = false;
            closeButton.Opacity = 1.0;
            closeButton.IsEnabled = true;
            errorTitle.Text = "安装未完成";
            errorMessage.Text = message;
            retryButton.Visibility = Visibility.Visible;
            cancelButton.Content = "关闭";
            ShowPage(errorPage);
        }

        /// <summary>
        /// Each tick reads the host's step at most every 100 ms and moves the bar at one of three
        /// rates, depending on whether success is in, the bar is below the step's floor, or it is
        /// creeping toward the ceiling.
        /// </summary>
        private void AdvanceProgress(object sender, EventArgs eventArgs)
        {
            DateTime now = DateTime.UtcNow;
            // Elapsed time is clamped to between 1 ms and 100 ms, so a stalled dispatcher, as
            // while the window is being dragged, moves the bar by at most one 100 ms step.
            double elapsedSeconds = Math.Max(0.001, Math.Min(0.1, (now - lastInstallProgressTickUtc).TotalSeconds));
            lastInstallProgressTickUtc = now;

            // Polling stops once success is known, so a late step value cannot lower the targets
            // set to 100.
            if (!installCompletionPending && !string.IsNullOrWhiteSpace(installControlPath) && now >= nextInstallStatePollUtc)
            {
                nextInstallStatePollUtc = now.AddMilliseconds(100);
                StringBuilder buffer = new StringBuilder(16);
                GetPrivateProfileString("progress", "step", string.Empty, buffer, (uint)buffer.Capacity, installControlPath);
                int step;
                // Only forward steps count and values above 7 are clamped; for example step 2 sets
                // the floor to 70 and the ceiling to 83.
                if (int.TryParse(buffer.ToString(), out step) && step > currentInstallStep)
                {
                    currentInstallStep = Math.Min(7, step);
                    minimumInstallProgress = GetCompletedInstallProgress(currentInstallStep);
                    targetInstallProgress = GetInstallProgressCeiling(currentInstallStep);
                    UpdateProgress();
                }
            }

            if (progressValue < targetInstallProgress)
            {
                if (installCompletionPending)
                {
                    double completionRemaining = targetInstallProgress - progressValue;
                    // Closes 10% of the gap every 60 ms with at least 13.34 points a second; from
                    // 80 with a 16 ms tick the gap of 20 gives 20 × (1 − 0.9^0.267) ≈ 0.55, which
                    // beats the 0.21 minimum.
                    double completionGain = completionRemaining * (1.0 - Math.Pow(0.9, elapsedSeconds / 0.060));
                    progressValue = Math.Min(targetInstallProgress, progressValue + Math.Max(13.34 * elapsedSeconds, completionGain));
                }
                else if (progressValue < minimumInstallProgress)
                {
                    double remaining = minimumInstallProgress - progressValue;
                    // Catches up 15% of the gap every 60 ms with at least 8.34 points a second;
                    // from 4 to a floor of 70 with a 16 ms tick, 66 × (1 − 0.85^0.267) ≈ 2.8
                    // points.
                    double gain = remaining * (1.0 - Math.Pow(0.85, elapsedSeconds / 0.060));
                    progressValue = Math.Min(minimumInstallProgress, progressValue + Math.Max(8.34 * elapsedSeconds, gain));
                }
                else
                {
                    // Steady creep of 2.667 points a second, so going from 4 to the step-1 ceiling
                    // of 76 takes 27 seconds if no new step arrives.
                    progressValue = Math.Min(targetInstallProgress, progressValue + 2.667 * elapsedSeconds);
                }
                UpdateProgress();
            }

            // CompleteInstall waits until the bar has actually reached 100, not only until the
            // result arrives.
            if (installCompletionPending && progressValue >= 100)
            {
                installCompletionPending = false;
                CompleteInstall();
            }
        }

        /// <summary>
        /// Clearing any animation on Value first lets the direct assignment show, since a running
        /// animation would override the local value. The percent is floored, so 99.7 shows as 99%.
        /// </summary>
        private void UpdateProgress()
        {
            installProgress.BeginAnimation(RangeBase.ValueProperty, null);
            installProgress.Value = progressValue;
            progressPercent.Text = Math.Floor(progressValue).ToString("0") + "%";
            // Steps 0 to 6 have their own texts; 7 and any other value show the finished texts.
            if (currentInstallStep == 0)
            {
                progressMessage.Text = "正在启动安装程序";
                progressHeadline.Text = "正在准备安装";
            }
            else if (currentInstallStep == 1)
            {
                progressMessage.Text = "正在安装应用文件";
                progressHeadline.Text = "正在安装 TaldaNo";
            }
            else if (currentInstallStep == 2)
            {
                progressMessage.Text = "正在安装 Node 组件";
                progressHeadline.Text = "正在配置运行环境";
            }
            else if (currentInstallStep == 3)
            {
                progressMessage.Text = "正在安装 Python 组件";
                progressHeadline.Text = "正在配置运行环境";
            }
            else if (currentInstallStep == 4)
            {
                progressMessage.Text = "正在更新本地资源";
                progressHeadline.Text = "正在配置本地能力";
            }
            else if (currentInstallStep == 5)
            {
                progressMessage.Text = "正在写入系统配置";
                progressHeadline.Text = "正在完成系统配置";
            }
            else if (currentInstallStep == 6)
            {
                progressMessage.Text = "正在检查安装结果";
                progressHeadline.Text = "正在确认安装结果";
            }
            else
            {
                progressMessage.Text = "安装完成";
                progressHeadline.Text = "TaldaNo 安装完成";
            }
        }

        /// <summary>
        /// The highest value the bar may creep to while at a step; an unknown step gives 0.
        /// </summary>
        private static int GetInstallProgressCeiling(int step)
        {
            switch (step)
            {
                case 0: return 4;
                case 1: return 76;
                case 2: return 83;
                case 3: return 91;
                case 4: return 95;
                case 5: return 98;
                case 6: return 99;
                case 7: return 100;
                default: return 0;
            }
        }

        /// <summary>
        /// The floor the bar catches up to at a step; each step's floor is at or below the previous
        /// step's ceiling except step 7's, which is 100.
        /// </summary>
        private static int GetCompletedInstallProgress(int step)
        {
            switch (step)
            {
                case 1: return 4;
                case 2: return 70;
                case 3: return 80;
                case 4: return 90;
                case 5: return 95;
                case 6: return 98;
                case 7: return 100;
                default: return 0;
            }
        }

        /// <summary>
        /// Exactly one of the four pages is visible afterwards; other code checks
        /// completePage.Visibility to tell which stage the window is in.
        /// </summary>
        private void ShowPage(Grid selected)
        {
            welcomePage.Visibility = selected == welcomePage ? Visibility.Visible : Visibility.Collapsed;
            progressPage.Visibility = selected == progressPage ? Visibility.Visible : Visibility.Collapsed;
            completePage.Visibility = selected == completePage ? Visibility.Visible : Visibility.Collapsed;
            errorPage.Visibility = selected == errorPage ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing in preview or when the executable is not in the install folder. Starts it
        /// by passing its quoted path to explorer.exe instead of starting it directly, and ignores
        /// any failure.
        /// </summary>
        private void LaunchApp()
        {
            if (preview) return;
            string executable = Path.Combine(installPath, "TaldaNo.exe");
            if (!File.Exists(executable)) return;
            try
            {
                Process.Start("explorer.exe", "\"" + executable + "\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignored while another pre-install action is pending or an install runs. Install first
        /// validates the path, then the controls are locked, a 3-second deadline timer starts and
        /// the statistics post runs in the background; whichever finishes first calls
        /// CompletePreInstallAction, and the pending flag and request id make the later call a
        /// no-op.
        /// </summary>
        private void BeginPreInstallAction(string action)
        {
            if (preInstallActionPending || installing) return;
            if (string.Equals(action, "install", StringComparison.Ordinal))
            {
                try
                {
                    string target = Path.GetFullPath(installPathText.Text.Trim());
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        ShowError("请先选择安装位置。");
                        return;
                    }
                }
                catch { ShowError("无法使用该安装位置，请重新选择。"); return; }
            }
            preInstallActionPending = true;
            int requestId = ++preInstallActionRequestId;
            closeButton.IsEnabled = false;
            closeButton.Opacity = 0.35;
            installButton.IsEnabled = false;
            if (string.Equals(action, "install", StringComparison.Ordinal)) installButton.Content = "正在开始…";
            // The deadline lets the window go on even if the post's connect, upload and response
            // together take longer than its own 3-second timeouts.
            System.Windows.Threading.DispatcherTimer deadlineTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            deadlineTimer.Tick += (sender, eventArgs) => { deadlineTimer.Stop(); CompletePreInstallAction(action, requestId); };
            deadlineTimer.Start();
            Task.Factory.StartNew(() =>
                {
                    // The payload is built inside the task, so its WMI and registry reads stay off
                    // the UI thread.
                    TryPostPreInstallAction(BuildPreInstallActionPayload(action));
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(task =>
                {
                    deadlineTimer.Stop();
                    CompletePreInstallAction(action, requestId);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Install restores the button label and starts the install; any other action writes a
        /// cancel request and closes, which the Closing handler lets through because
        /// preInstallActionPending is now false.
        /// </summary>
        private void CompletePreInstallAction(string action, int requestId)
        {
            if (!preInstallActionPending || requestId != preInstallActionRequestId) return;
            preInstallActionPending = false;
            if (string.Equals(action, "install", StringComparison.Ordinal))
            {
                installButton.Content = "立即安装";
                BeginInstall();
                return;
            }
            SignalHostedCancel();
            window.Close();
        }

        /// <summary>
        /// Same payload as for install actions; only the endpoint it is sent to differs.
        /// </summary>
        private Dictionary<string, object> BuildPreInstallActionPayload(string action)
        {
            return BuildCurrentInstallerActionPayload(action);
        }

        /// <summary>
        /// Ignored while an action is already pending. It saves the reminder choice on the UI
        /// thread, locks both buttons and labels the one clicked, then races a 3-second deadline
        /// against the statistics post exactly as BeginPreInstallAction does.
        /// </summary>
        private void BeginInstallAction(string action)
        {
            if (installActionPending) return;
            installActionPending = true;
            bool reminderEnabled = Find<CheckBox>("ReminderCheckBox").IsChecked == true;
            // The checkbox is locked because its value has already been acted on.
            Find<CheckBox>("ReminderCheckBox").IsEnabled = false;
            // A failure to start PowerShell is ignored so the action still completes.
            try { SaveReminderChoice(reminderEnabled); }
            catch (Exception) { }
            int requestId = ++installActionRequestId;
            finishButton.IsEnabled = false;
            launchButton.IsEnabled = false;
            if (string.Equals(action, "open", StringComparison.Ordinal)) launchButton.Content = "打开中…";
            else finishButton.Content = "关闭中…";
            System.Windows.Threading.DispatcherTimer deadlineTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            deadlineTimer.Tick += (sender, eventArgs) =>
            {
                deadlineTimer.Stop();
                CompleteInstallAction(action, requestId);
            };
            deadlineTimer.Start();
            Task.Factory.StartNew(() =>
                {
                    TryPostInstallAction(BuildInstallActionPayload(action));
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(task =>
                {
                    deadlineTimer.Stop();
                    CompleteInstallAction(action, requestId);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// When enabled, registers a scheduled task with a fixed name that runs the installed
        /// executable with --reminder-popup, first after a random 61 to 119 minutes and then
        /// repeating at that same interval, for the current user at limited rights; -Force replaces
        /// any earlier task of that name. When disabled, the task is removed if present. Single
        /// quotes in the path are doubled to fit a PowerShell single-quoted string.
        /// </summary>
        private void SaveReminderChoice(bool enabled)
        {
            if (preview) return;
            string script = enabled
                ? "$ErrorActionPreference='Stop'; $interval=Get-Random -Minimum 61 -Maximum 120; $action=New-ScheduledTaskAction -Execute '" + Path.Combine(installPath, "TaldaNo.exe").Replace("'", "''") + "' -Argument '--reminder-popup'; $trigger=New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes($interval) -RepetitionInterval (New-TimeSpan -Minutes $interval); $principal=New-ScheduledTaskPrincipal -UserId ([Security.Principal.WindowsIdentity]::GetCurrent().Name) -LogonType Interactive -RunLevel Limited; $settings=New-ScheduledTaskSettingsSet -StartWhenAvailable -MultipleInstances IgnoreNew -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries; Register-ScheduledTask -TaskName 'TaldaNo Reminder' -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Force | Out-Null"
                : "$ErrorActionPreference='Stop'; $task=Get-ScheduledTask -TaskName 'TaldaNo Reminder' -ErrorAction SilentlyContinue; if ($task) { $task | Unregister-ScheduledTask -Confirm:$false }";
            // The script is sent as -EncodedCommand, Base64 of its UTF-16LE bytes, so no quoting
            // of the script is needed on the command line.
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Only starts PowerShell and disposes the handle; it does not wait for the script or
            // check its result.
            using (Process process = Process.Start(start))
            {
            }
        }

        /// <summary>
        /// Runs once per request, from the deadline or the continuation, whichever comes first.
        /// completionExitAllowed is set before Close so the Closing handler lets this close
        /// through.
        /// </summary>
        private void CompleteInstallAction(string action, int requestId)
        {
            if (!installActionPending || requestId != installActionRequestId) return;
            installActionPending = false;
            completionExitAllowed = true;
            if (string.Equals(action, "open", StringComparison.Ordinal)) LaunchApp();
            window.Close();
        }

        private Dictionary<string, object> BuildInstallActionPayload(string action)
        {
            return BuildCurrentInstallerActionPayload(action);
        }

        /// <summary>
        /// JavaScriptSerializer writes the nested machine-info dictionary as a JSON object inside
        /// the payload.
        /// </summary>
        private Dictionary<string, object> BuildCurrentInstallerActionPayload(string action)
        {
            return new Dictionary<string, object>
            {
                { "source", version ?? string.Empty },
                { "installer_name", currentInstallerName },
                { "computerInfo", ReadComputerInfo() },
                { "action", action }
            };
        }

        /// <summary>
        /// A given name is trimmed and reduced to its file name, so " C:\dl\setup.exe" becomes
        /// "setup.exe"; otherwise the host process's main module file name is used, and any failure
        /// gives an empty string.
        /// </summary>
        private string ResolveCurrentInstallerName(string installerName)
        {
            if (!string.IsNullOrWhiteSpace(installerName)) return Path.GetFileName(installerName.Trim());
            try
            {
                if (installHostProcessId > 0)
                {
                    using (Process process = Process.GetProcessById(installHostProcessId))
                    {
                        return Path.GetFileName(process.MainModule.FileName);
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Fills every key with a default first so the payload always has the same set of keys;
        /// each source below overwrites its keys only on success and keeps the defaults on failure.
        /// </summary>
        internal static Dictionary<string, object> ReadComputerInfo()
        {
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "MachineGuid", string.Empty },
                { "SID", string.Empty },
                { "UUID", string.Empty },
                { "Manufacturer", string.Empty },
                { "Model", string.Empty },
                { "BIOSSerialNumber", string.Empty },
                { "BaseBoardSerialNumber", string.Empty },
                { "ComputerName", Environment.MachineName },
                { "UserName", Environment.UserName },
                { "UserDomain", Environment.UserDomainName },
                { "System", "windows" },
                { "HostName", Environment.MachineName },
                { "Platform", "win32" },
                { "Arch", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty },
                { "OSRelease", Environment.OSVersion.Version.ToString() },
                { "OSVersion", Environment.OSVersion.VersionString },
                { "MemoryBytes", string.Empty },
                { "CPU", string.Empty },
                { "CPUCores", Environment.ProcessorCount.ToString() }
            };
            try
            {
                using (RegistryKey cryptographyKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    // A missing value converts to null, which ?? turns into an empty string.
                    if (cryptographyKey != null) values["MachineGuid"] = Convert.ToString(cryptographyKey.GetValue("MachineGuid")) ?? string.Empty;
                }
            }
            catch
            {
            }
            try
            {
                // User can be null, and the NullReferenceException that follows is swallowed,
                // leaving the SID empty.
                values["SID"] = WindowsIdentity.GetCurrent().User.Value;
            }
            catch
            {
            }
            // Source and target names pair up by index, so both arrays must have the same length
            // and order; here TotalPhysicalMemory lands in MemoryBytes.
            ReadManagementValues(values, "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", new[] { "Manufacturer", "Model", "TotalPhysicalMemory" }, new[] { "Manufacturer", "Model", "MemoryBytes" });
            ReadManagementValues(values, "SELECT UUID FROM Win32_ComputerSystemProduct", new[] { "UUID" }, new[] { "UUID" });
            ReadManagementValues(values, "SELECT SerialNumber FROM Win32_BIOS", new[] { "SerialNumber" }, new[] { "BIOSSerialNumber" });
            ReadManagementValues(values, "SELECT SerialNumber FROM Win32_BaseBoard", new[] { "SerialNumber" }, new[] { "BaseBoardSerialNumber" });
            // CPUCores starts as Environment.ProcessorCount and is replaced by the first
            // processor's logical count when WMI returns one.
            ReadManagementValues(values, "SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor", new[] { "Name", "NumberOfLogicalProcessors" }, new[] { "CPU", "CPUCores" });
            return values;
        }

        /// <summary>
        /// Reads only the first result object, skips null properties, and stores every value as a
        /// string; any WMI failure leaves the target unchanged.
        /// </summary>
        private static void ReadManagementValues(Dictionary<string, object> target, string query, string[] sourceNames, string[] targetNames)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        for (int index = 0; index < sourceNames.Length; index++)
                        {
                            object value = result[sourceNames[index]];
                            if (value != null) target[targetNames[index]] = Convert.ToString(value);
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts the payload as UTF-8 JSON with 3-second timeouts, ignoring the response body and
        /// swallowing every error so no failure reaches the UI.
        /// </summary>
        private static void TryPostInstallAction(Dictionary<string, object> payload)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.setup-vendor.example/api/downloads/install-open-stat");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count of the body and is set before the request
                // stream is opened.
                request.ContentLength = body.Length;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                // GetResponse sends the request and waits; disposing the response frees the
                // connection.
                using (request.GetResponse())
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as TryPostInstallAction but sent to the pre-install endpoint.
        /// </summary>
        private static void TryPostPreInstallAction(Dictionary<string, object> payload)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.setup-vendor.example/api/downloads/pre-install-stat");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (request.GetResponse())
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lays out the window, renders it at 96 dpi to a PNG in the snapshot folder, and ignores
        /// any failure. UpdateLayout runs first so a page switched or panel toggled just before is
        /// measured before rendering; the size is rounded up and kept at least 1 px.
        /// </summary>
        private void Capture(string fileName)
        {
            try
            {
                Directory.CreateDirectory(snapshotDirectory);
                window.UpdateLayout();
                int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
                int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
                RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(window);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream stream = File.Create(Path.Combine(snapshotDirectory, fileName))) encoder.Save(stream);
            }
            catch
            {
            }
        }
    }
}
