/*
 * Runs a WPF installer window that moves between four pages (welcome, progress, complete and
 * error) and hands the actual installation to a separate host process through a shared INI control
 * file. On install, the controller writes the path and an install request to that file. A
 * background task then polls the file for a result code. Meanwhile a 16 ms dispatcher timer polls
 * a step value and animates the progress bar toward per-step floors and ceilings. Clicks on close,
 * install, finish and open first post a JSON record of machine details to a web endpoint, waiting
 * at most three seconds before acting. When a snapshot directory is set, the window steps itself
 * through its pages and saves PNG captures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace LormeTia
{
    /// <summary>
    /// All members run on the UI thread except RunHostedInstaller and the two HTTP posts, which run
    /// on thread-pool tasks whose continuations return to the UI thread.
    /// </summary>
    internal sealed class InstallerController
    {
        #region Win32 INI API

        /// <summary>
        /// Writes one key into one section of an INI file. The section is created if missing. The
        /// controller writes only the "request" section, and ignores the return value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// Copies a key's value into the buffer, or the default (empty here) when the key or file
        /// is missing. The size passed is the buffer capacity, so longer values are cut to fit.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue, System.Text.StringBuilder value, uint size, string filePath);

        #endregion
        private readonly Window window;
        private readonly string iconPath;
        private readonly string version;
        private readonly bool preview;
        private readonly string snapshotDirectory;
        /// <summary>
        /// Path of the INI file shared with the host. When it is blank, step polling in
        /// AdvanceProgress and the cancel write in SignalHostedCancel are both skipped.
        /// </summary>
        private readonly string installControlPath;
        /// <summary>
        /// Id of the host process that performs the install. Zero or less means no host is watched
        /// while waiting for a result.
        /// </summary>
        private readonly int installHostProcessId;
        private readonly string currentInstallerName;
        /// <summary>
        /// Set once an install or cancel request has been written. After that, SignalHostedCancel
        /// does nothing, so a cancel is never written over an install request already sent.
        /// </summary>
        private bool installRequestSent;
        /// <summary>
        /// True from BeginInstall until CompleteInstall, ShowError or ShowAlreadyInstalled. While
        /// true, it blocks closing the window and starting a pre-install action.
        /// </summary>
        private bool installing;
        private bool installActionPending;
        private bool preInstallActionPending;
        /// <summary>
        /// Incremented for each finish/open request. A late deadline tick or task continuation
        /// carrying an older id is ignored in CompleteInstallAction.
        /// </summary>
        private int installActionRequestId;
        private int preInstallActionRequestId;
        /// <summary>
        /// Starts as the constructor value. BeginInstall replaces it with the resolved full path,
        /// which LaunchApp later combines with the executable name.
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
        private readonly DispatcherTimer progressTimer;
        /// <summary>
        /// Displayed progress as a double in the 0–100 range, advanced fractionally on each timer
        /// tick.
        /// </summary>
        private double progressValue;
        /// <summary>
        /// Floor for the current step. The bar is pulled up to it quickly when it lags behind.
        /// </summary>
        private int minimumInstallProgress;
        /// <summary>
        /// Ceiling for the current step. The bar creeps toward it slowly and never passes it until
        /// a later step or the final result raises it.
        /// </summary>
        private int targetInstallProgress;
        /// <summary>
        /// Set when the host reports success. It stops step polling, and it makes AdvanceProgress
        /// call CompleteInstall once the bar reaches 100.
        /// </summary>
        private bool installCompletionPending;
        /// <summary>
        /// Step last read from the control file, kept in the 0–7 range. It picks the floor, the
        /// ceiling and the texts that UpdateProgress shows.
        /// </summary>
        private int currentInstallStep;
        private DateTime lastInstallProgressTickUtc;
        /// <summary>
        /// Set to DateTime.MinValue on install start, so the first timer tick polls the control
        /// file at once.
        /// </summary>
        private DateTime nextInstallStatePollUtc;

        /// <summary>
        /// The named elements must be looked up before any event is wired. Find casts directly, so
        /// an element of the wrong type throws here, and a missing name yields null, which fails at
        /// first use.
        /// </summary>
        internal InstallerController(
            Window window,
            string installPath,
            string iconPath,
            string version,
            bool preview,
            string snapshotDirectory,
            string installControlPath,
            int installHostProcessId,
            string installerName)
        {
            this.window = window;
            this.installPath = installPath;
            this.iconPath = iconPath;
            this.version = version;
            this.preview = preview;
            this.snapshotDirectory = snapshotDirectory;
            this.installControlPath = installControlPath;
            this.installHostProcessId = installHostProcessId;
            // Uses installHostProcessId to read the host's module name, so that field must be
            // assigned before this call.
            currentInstallerName = ResolveCurrentInstallerName(installerName);
            welcomePage = Find<Grid>("WelcomePage");
            progressPage = Find<Grid>("ProgressPage");
            completePage = Find<Grid>("CompletePage");
            errorPage = Find<Grid>("ErrorPage");
            installPathText = Find<TextBox>("InstallPathText");
            errorMessage = Find<TextBlock>("ErrorMessage");
            // The error title is reached by position: the first child of the StackPanel that is
            // the error page's first child. Changing that layout in the markup breaks this cast.
            errorTitle = (TextBlock)((StackPanel)errorPage.Children[0]).Children[0];
            closeButton = Find<Button>("CloseButton");
            retryButton = Find<Button>("RetryButton");
            cancelButton = Find<Button>("CancelButton");
            finishButton = Find<Button>("FinishButton");
            launchButton = Find<Button>("LaunchButton");
            windowSurface = Find<Grid>("WindowSurface");
            installButton = Find<Button>("InstallButton");
            customInstallButton = Find<Button>("CustomInstallButton");
            customInstallButton.Focusable = false;
            customInstallButton.FocusVisualStyle = null;
            customInstallButton.Height = 32;
            customInstallButton.Padding = new Thickness(9, 0, 9, 0);
            // The hover colour is used while the mouse is over the button, and the pressed colour
            // while it is held down. The corners are rounded by 6.
            customInstallButton.Template = CreateHoverButtonTemplate("#EAF6EF", "#DCEFE5", 6);
            customInstallButton.Content = CreateCustomInstallContent(false);
            agreementCheckBox = Find<CheckBox>("AgreementCheckBox");
            customInstallPanel = Find<Border>("CustomInstallPanel");
            Button browseButton = Find<Button>("BrowseButton");
            browseButton.Template = CreateBrowseButtonTemplate();
            // Rebuilds the custom-install row around the text box and browse button. It therefore
            // needs installPathText and customInstallPanel to be found first.
            ConfigureCustomInstallRow(browseButton);
            installProgress = Find<ProgressBar>("InstallProgress");
            progressPercent = Find<TextBlock>("ProgressPercent");
            progressMessage = Find<TextBlock>("ProgressMessage");
            progressHeadline = Find<TextBlock>("ProgressHeadline");
            progressTimer = new DispatcherTimer();
            // 16 ms gives about 60 ticks a second. AdvanceProgress measures the real elapsed time,
            // so a slower tick rate only makes the steps coarser.
            progressTimer.Interval = TimeSpan.FromMilliseconds(16);
            progressTimer.Tick += AdvanceProgress;
            // The rounded clip is a fixed rectangle, so it must be rebuilt whenever the surface
            // changes size, for example when the window grows from 420 to 480.
            windowSurface.SizeChanged += delegate { UpdateWindowClip(); };

            installPathText.Text = installPath;
            // A version of "1.2" shows as "v1.2". A blank version leaves the text empty.
            Find<TextBlock>("VersionText").Text = string.IsNullOrWhiteSpace(version) ? string.Empty : "v" + version;
            // Each text is read back from the markup and rewritten so that any line-break tags or
            // newlines in it become real line breaks.
            SetTextWithBreaks(Find<TextBlock>("WelcomeTitle"), Find<TextBlock>("WelcomeTitle").Text);
            SetTextWithBreaks(Find<TextBlock>("WelcomeSubtitle"), Find<TextBlock>("WelcomeSubtitle").Text);
            SetTextWithBreaks(Find<TextBlock>("WelcomeContent"), Find<TextBlock>("WelcomeContent").Text);
            LoadIcon();
            ConfigureWindowButtonVisuals(window);

            Find<Border>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs eventArgs)
            {
                // DragMove requires the left button to be held, so the call is limited to the
                // pressed state.
                if (eventArgs.ButtonState == MouseButtonState.Pressed) window.DragMove();
            };
            Find<Button>("MinimizeButton").Click += delegate { window.WindowState = WindowState.Minimized; };
            // Ignored while installing. Otherwise, closing goes through the pre-install action,
            // which posts the record before closing.
            closeButton.Click += delegate { if (!installing) BeginPreInstallAction("close"); };
            browseButton.Click += Browse;
            installButton.Click += delegate { BeginPreInstallAction("install"); };
            // The install button follows the agreement checkbox, so an install can only start once
            // the box is ticked.
            agreementCheckBox.Checked += delegate { installButton.IsEnabled = true; };
            agreementCheckBox.Unchecked += delegate { installButton.IsEnabled = false; };
            ((Hyperlink)window.FindName("UserAgreementLink")).Click += delegate { OpenExternal("https://www.installer.example/terms.html"); };
            ((Hyperlink)window.FindName("PrivacyPolicyLink")).Click += delegate { OpenExternal("https://www.installer.example/privacy.html"); };
            customInstallButton.Click += delegate { ToggleCustomInstall(); };
            retryButton.Click += delegate
            {
                // Restores the welcome-page height that matches the panel state: 480 with the
                // custom panel open, 420 without. These are the same values ToggleCustomInstall
                // uses.
                window.Height = customInstallPanel.Visibility == Visibility.Visible ? 480 : 420;
                installButton.IsEnabled = agreementCheckBox.IsChecked == true;
                ShowPage(welcomePage);
            };
            // Writes a cancel request (only if nothing was sent yet) and closes. The Closing
            // handler then calls SignalHostedCancel again, which returns at once because the flag
            // is now set.
            cancelButton.Click += delegate { SignalHostedCancel(); window.Close(); };
            finishButton.Click += delegate { BeginInstallAction("close"); };
            launchButton.Click += delegate { BeginInstallAction("open"); };
            window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs eventArgs)
            {
                // Every close is vetoed while an install or an action is pending, including
                // system-menu closes and early window.Close calls. The Complete*Action methods
                // clear their pending flag before calling Close so that their own close passes.
                if (installing || installActionPending || preInstallActionPending)
                {
                    eventArgs.Cancel = true;
                    return;
                }
                // Any close that is allowed, by whatever route, writes a cancel request unless a
                // request has already been sent.
                SignalHostedCancel();
            };
            window.ContentRendered += delegate
            {
                // Snapshot mode runs only when a snapshot directory is given. It captures the
                // welcome page, the expanded custom panel and the progress page.
                if (string.IsNullOrWhiteSpace(this.snapshotDirectory)) return;
                Capture("installer-welcome.png");
                ToggleCustomInstall();
                Capture("installer-custom.png");
                ToggleCustomInstall();
                agreementCheckBox.IsChecked = true;
                // Calls BeginInstall directly, which skips the pre-install post and its
                // three-second wait.
                BeginInstall();
                Capture("installer-progress.png");
            };
        }

        /// <summary>
        /// Looks up an element by its markup name in the window's name scope and casts it to the
        /// requested type.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement
        {
            return (T)window.FindName(name);
        }

        /// <summary>
        /// Decodes HTML entities, turns br tags and CR/LF variants into newlines, then emits one
        /// trimmed Run per line with a LineBreak between lines. For example, "A&amp;lt;br/&amp;gt;
        /// B" decodes to "A&lt;br/&gt; B", becomes "A\n B", and renders as "A", a break, then "B".
        /// Null text yields a single empty Run.
        /// </summary>
        private static void SetTextWithBreaks(TextBlock target, string text)
        {
            string normalized = Regex.Replace(WebUtility.HtmlDecode(text ?? string.Empty), @"<br\s*/?>", "\n", RegexOptions.IgnoreCase)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
            string[] lines = normalized.Split(new[] { '\n' }, StringSplitOptions.None);
            target.Inlines.Clear();
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) target.Inlines.Add(new LineBreak());
                target.Inlines.Add(new Run(lines[i].Trim()));
            }
        }

        /// <summary>
        /// Static, so any window whose markup names a MinimizeButton and a CloseButton can reuse
        /// it. Both buttons get hover templates and drawn glyphs in place of text, and are made
        /// non-focusable.
        /// </summary>
        internal static void ConfigureWindowButtonVisuals(Window targetWindow)
        {
            Button minimize = (Button)targetWindow.FindName("MinimizeButton");
            Button close = (Button)targetWindow.FindName("CloseButton");
            minimize.Template = CreateHoverButtonTemplate("#D8F0E2", "#C6E7D4", 4);
            close.Template = CreateHoverButtonTemplate("#F7DEDE", "#F0CACA", 4);
            minimize.Focusable = false;
            close.Focusable = false;
            minimize.Cursor = Cursors.Hand;
            close.Cursor = Cursors.Hand;
            minimize.Content = CreateWindowGlyph(false);
            close.Content = CreateWindowGlyph(true);
        }

        /// <summary>
        /// Builds the template as XAML text and parses it at run time. The radius is formatted with
        /// the invariant culture so a value like 4.5 stays "4.5" under cultures that use a comma.
        /// The colours are spliced in as given, so each must be a valid brush string. The pressed
        /// trigger comes after the hover trigger, and since later triggers win, it takes over while
        /// both are true.
        /// </summary>
        private static ControlTemplate CreateHoverButtonTemplate(string hoverColor, string pressedColor, double radius)
        {
            string xaml = @"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""Button"">
  <Border x:Name=""HoverBackground"" Background=""Transparent"" CornerRadius=""" + radius.ToString(CultureInfo.InvariantCulture) + "\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>\n  <ControlTemplate.Triggers>\n    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"HoverBackground\" Property=\"Background\" Value=\"" + hoverColor + "\"/></Trigger>\n    <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"HoverBackground\" Property=\"Background\" Value=\"" + pressedColor + "\"/></Trigger>\n  </ControlTemplate.Triggers>\n</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Draws a 12×12 glyph: two crossing diagonals for close, or one horizontal bar for
        /// minimize, in the same grey with round caps.
        /// </summary>
        private static System.Windows.Shapes.Path CreateWindowGlyph(bool close)
        {
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(close ? "M 2,2 L 10,10 M 10,2 L 2,10" : "M 1,6 L 11,6"),
                Stroke = new SolidColorBrush(Color.FromRgb(112, 132, 122)),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12,
                Height = 12
            };
        }

        private void UpdateWindowClip()
        {
            // Clips the surface to a rectangle with 7-pixel rounded corners, matching its current
            // actual size.
            windowSurface.Clip = new RectangleGeometry(
                new Rect(0, 0, Math.Max(0, windowSurface.ActualWidth), Math.Max(0, windowSurface.ActualHeight)),
                7, 7);
        }

        /// <summary>
        /// For an .exe, it extracts the file's associated icon as a 256×256 bitmap. For other
        /// files, it decodes the image and uses its widest frame. The result goes to the four icon
        /// images and the window icon. Any failure, or a missing file, silently leaves the markup's
        /// icons in place.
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
                        BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(256, 256));
                        // Freezing makes the bitmap immutable, so the same instance can be
                        // assigned to several images and the window.
                        source.Freeze();
                        Find<System.Windows.Controls.Image>("AppIcon").Source = source;
                        Find<System.Windows.Controls.Image>("BrandIcon").Source = source;
                        Find<System.Windows.Controls.Image>("ProgressIcon").Source = source;
                        Find<System.Windows.Controls.Image>("CompleteIcon").Source = source;
                        window.Icon = source;
                    }
                    return;
                }
                BitmapDecoder decoder = BitmapDecoder.Create(new Uri(iconPath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame best = decoder.Frames[0];
                // Keeps the first frame with the largest width. An icon holding 16, 32 and 256
                // pixel frames yields the 256 frame.
                foreach (BitmapFrame frame in decoder.Frames) if (frame.PixelWidth > best.PixelWidth) best = frame;
                Find<System.Windows.Controls.Image>("AppIcon").Source = best;
                Find<System.Windows.Controls.Image>("BrandIcon").Source = best;
                Find<System.Windows.Controls.Image>("ProgressIcon").Source = best;
                Find<System.Windows.Controls.Image>("CompleteIcon").Source = best;
                window.Icon = best;
            }
            catch { }
        }

        /// <summary>
        /// Opens the folder picker at the current text path if that folder exists, or at Program
        /// Files otherwise.
        /// </summary>
        private void Browse(object sender, RoutedEventArgs eventArgs)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = "选择 TaldaNo 安装位置";
                dialog.SelectedPath = Directory.Exists(installPathText.Text) ? installPathText.Text : System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // A fixed subfolder is always appended to the chosen folder, so picking "D:\Apps"
                // installs to "D:\Apps\TaldaNo".
                if (dialog.ShowDialog() == WinForms.DialogResult.OK) installPathText.Text = Path.Combine(dialog.SelectedPath, "TaldaNo");
            }
        }

        /// <summary>
        /// Flips the custom-install panel. It swaps the button's arrow and resizes the window to
        /// 480 when open, or 420 when closed.
        /// </summary>
        private void ToggleCustomInstall()
        {
            bool opening = customInstallPanel.Visibility != Visibility.Visible;
            customInstallPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            customInstallButton.Content = CreateCustomInstallContent(opening);
            window.Height = opening ? 480 : 420;
        }

        /// <summary>
        /// Shell execution opens the URL with the default handler. Any failure is ignored.
        /// </summary>
        private static void OpenExternal(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Builds a label and a chevron side by side. The chevron points up when the panel is
        /// expanded and down when it is collapsed.
        /// </summary>
        private object CreateCustomInstallContent(bool expanded)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            TextBlock label = new TextBlock();
            label.Text = "自定义安装";
            label.FontSize = 13;
            label.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Shapes.Path arrow = new System.Windows.Shapes.Path();
            arrow.Data = Geometry.Parse(expanded ? "M 1,8 L 6,3 L 11,8" : "M 1,3 L 6,8 L 11,3");
            arrow.Stroke = new SolidColorBrush(Color.FromRgb(115, 130, 122));
            arrow.StrokeThickness = 2;
            arrow.StrokeStartLineCap = PenLineCap.Round;
            arrow.StrokeEndLineCap = PenLineCap.Round;
            arrow.Width = 12;
            arrow.Height = 12;
            arrow.Margin = new Thickness(8, 1, 0, 0);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(label);
            panel.Children.Add(arrow);
            return panel;
        }

        private ControlTemplate CreateBrowseButtonTemplate()
        {
            string xaml = "\n<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n  <Border x:Name=\"ButtonBackground\" Background=\"#16BE70\" CornerRadius=\"5\" Padding=\"8,0\">\n    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>\n  </Border>\n  <ControlTemplate.Triggers>\n    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"ButtonBackground\" Property=\"Background\" Value=\"#0EAC62\"/></Trigger>\n    <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"ButtonBackground\" Property=\"Background\" Value=\"#098D50\"/></Trigger>\n  </ControlTemplate.Triggers>\n</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Replaces the panel's grid with five columns: label (auto), 12-pixel gap, path box
        /// (star), 10-pixel gap, and a 68-pixel browse button. The text box and button are detached
        /// from the grid first, because an element can have only one parent and each is placed
        /// again below.
        /// </summary>
        private void ConfigureCustomInstallRow(Button browseButton)
        {
            Grid grid = (Grid)customInstallPanel.Child;
            grid.Children.Remove(installPathText);
            grid.Children.Remove(browseButton);
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });

            TextBlock label = new TextBlock();
            label.Text = "安装位置";
            label.FontSize = 13;
            label.Foreground = new SolidColorBrush(Color.FromRgb(92, 107, 99));
            label.VerticalAlignment = VerticalAlignment.Center;

            Border inputSurface = new Border();
            inputSurface.Height = 36;
            inputSurface.CornerRadius = new CornerRadius(5);
            inputSurface.Background = new SolidColorBrush(Color.FromRgb(244, 246, 245));

            installPathText.Margin = new Thickness(0);
            installPathText.Padding = new Thickness(11, 0, 11, 0);
            installPathText.FontSize = 13;
            // The text box moves into a rounded grey Border, which then fills the star column.
            inputSurface.Child = installPathText;

            browseButton.Width = 68;
            browseButton.Height = 36;
            browseButton.FontSize = 13;
            browseButton.Foreground = Brushes.White;

            Grid.SetColumn(label, 0);
            Grid.SetColumn(inputSurface, 2);
            Grid.SetColumn(browseButton, 4);
            grid.Children.Add(label);
            grid.Children.Add(inputSurface);
            grid.Children.Add(browseButton);

            customInstallPanel.Background = Brushes.Transparent;
            customInstallPanel.Padding = new Thickness(0);
        }

        /// <summary>
        /// GetFullPath throws on empty or invalid text, and any such failure shows an error instead
        /// of starting. A relative entry such as "Apps" resolves against the current directory. The
        /// path is checked again here even though BeginPreInstallAction checked it, because
        /// snapshot mode calls this directly.
        /// </summary>
        private void BeginInstall()
        {
            string resolvedPath;
            try
            {
                resolvedPath = Path.GetFullPath(installPathText.Text.Trim());
            }
            catch
            {
                ShowError("无法使用该安装位置，请重新选择。");
                return;
            }
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                ShowError("请先选择安装位置。");
                return;
            }

            installPath = resolvedPath;
            installing = true;
            // The progress page always uses the short window height, whether or not the custom
            // panel was open.
            window.Height = 420;
            closeButton.Opacity = 0.35;
            closeButton.IsEnabled = false;
            ShowPage(progressPage);
            progressValue = 0;
            minimumInstallProgress = 0;
            // Step 0 has a ceiling of 4, so the bar creeps only to 4% until the host reports step
            // 1.
            targetInstallProgress = GetInstallProgressCeiling(0);
            installCompletionPending = false;
            currentInstallStep = 0;
            lastInstallProgressTickUtc = DateTime.UtcNow;
            nextInstallStatePollUtc = DateTime.MinValue;
            UpdateProgress();
            progressTimer.Start();
            // Preview mode never contacts a host. A task returning 0 is treated as success, so the
            // bar animates to 100 and the complete page appears.
            if (preview)
            {
                Task.Factory.StartNew(() => 0).ContinueWith(InstallFinished, TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            // FromCurrentSynchronizationContext needs the UI thread's context, so this must be
            // called on the UI thread. InstallFinished then runs there as well.
            Task.Factory.StartNew(RunHostedInstaller).ContinueWith(InstallFinished, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs on a thread-pool thread. It writes the path before the action into the request
        /// section, then waits for the host's result code. The wait returns −1 when the host cannot
        /// be found or watched.
        /// </summary>
        private int RunHostedInstaller()
        {
            installRequestSent = true;
            WritePrivateProfileString("request", "path", installPath, installControlPath);
            WritePrivateProfileString("request", "action", "install", installControlPath);
            Process host = null;
            try
            {
                // GetProcessById throws when no process has that id. The install then fails at
                // once with −1, which appears as an error code on the error page.
                if (installHostProcessId > 0) host = Process.GetProcessById(installHostProcessId);
            }
            catch { TryDeleteInstallControl(); return -1; }
            // This polls the shared INI file every 180 ms until the host writes an integer to
            // [result] code. Like a host that cannot be found above, a host that has exited or
            // cannot be queried ends the loop with −1. If no host id was given, the loop never ends
            // unless a result appears.
            using (host)
            while (true)
            {
                StringBuilder buffer = new StringBuilder(32);
                // Reads at most what fits in a 32-character buffer. An empty or non-numeric value
                // fails TryParse, and the loop keeps waiting.
                GetPrivateProfileString("result", "code", string.Empty, buffer, (uint)buffer.Capacity, installControlPath);
                int result;
                if (int.TryParse(buffer.ToString(), out result))
                {
                    return result;
                }
                if (host != null)
                {
                    try
                    {
                        if (host.HasExited)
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
                System.Threading.Thread.Sleep(180);
            }
        }

        /// <summary>
        /// Writes only the action key, and only once. It does nothing when there is no control file
        /// or when an install or cancel request has already gone out.
        /// </summary>
        private void SignalHostedCancel()
        {
            if (string.IsNullOrWhiteSpace(installControlPath) || installRequestSent) return;
            try
            {
                WritePrivateProfileString("request", "action", "cancel", installControlPath);
                installRequestSent = true;
            }
            catch { }
        }

        /// <summary>
        /// Removes the control file. Every path that ends an install (success, error, already
        /// installed, or host lost) calls this.
        /// </summary>
        private void TryDeleteInstallControl()
        {
            try { if (File.Exists(installControlPath)) File.Delete(installControlPath); }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread. The fault check comes first because reading Result on a faulted
        /// task throws. Result 1638 goes to the already-installed page, and any other nonzero code
        /// to the error page with that code. Zero only raises the floor and ceiling to 100; the
        /// timer animates the bar there and then calls CompleteInstall.
        /// </summary>
        private void InstallFinished(Task<int> task)
        {
            if (task.IsFaulted) { ShowError("无法启动安装程序，请重试。"); return; }
            if (task.Result == 1638) { ShowAlreadyInstalled(); return; }
            if (task.Result != 0) { ShowError("安装未能完成（错误代码 " + task.Result + "）。请检查磁盘空间或系统权限后重试。"); return; }
            minimumInstallProgress = 100;
            targetInstallProgress = 100;
            installCompletionPending = true;
            UpdateProgress();
        }

        /// <summary>
        /// The close button stays disabled on the complete page, so the window is left through
        /// finish or open. Step 7 selects the completion texts in UpdateProgress.
        /// </summary>
        private void CompleteInstall()
        {
            progressTimer.Stop();
            installing = false;
            closeButton.Opacity = 0.35;
            closeButton.IsEnabled = false;
            currentInstallStep = 7;
            progressValue = 100;
            UpdateProgress();
            TryDeleteInstallControl();
            ShowPage(completePage);
            if (!string.IsNullOrWhiteSpace(snapshotDirectory))
            {
                Capture("installer-complete.png");
                // Both installing and the action flags are false here, so the Closing handler
                // allows this close.
                window.Close();
            }
        }

        /// <summary>
        /// Stops the animation, removes the control file and re-enables closing. It shows the error
        /// page with retry visible, and the cancel button labelled to close.
        /// </summary>
        private void ShowError(string message)
        {
            progressTimer.Stop();
            TryDeleteInstallControl();
            installing = false;
            closeButton.Opacity = 1;
            closeButton.IsEnabled = true;
            errorTitle.Text = "安装未完成";
            errorMessage.Text = message;
            retryButton.Visibility = Visibility.Visible;
            cancelButton.Content = "关闭";
            ShowPage(errorPage);
        }

        /// <summary>
        /// Uses the same error page as ShowError but hides retry. The version is inserted only when
        /// it is not blank.
        /// </summary>
        private void ShowAlreadyInstalled()
        {
            progressTimer.Stop();
            TryDeleteInstallControl();
            installing = false;
            closeButton.Opacity = 1;
            closeButton.IsEnabled = true;
            errorTitle.Text = "当前版本已安装";
            errorMessage.Text = "此电脑已安装 TaldaNo " + (string.IsNullOrWhiteSpace(version) ? string.Empty : "v" + version + "，") + "无需重复安装。";
            retryButton.Visibility = Visibility.Collapsed;
            cancelButton.Content = "我知道了";
            ShowPage(errorPage);
        }

        /// <summary>
        /// Each tick may poll the step (at most every 100 ms), move the bar, and finish the install
        /// once the bar reaches 100.
        /// </summary>
        private void AdvanceProgress(object sender, EventArgs eventArgs)
        {
            DateTime now = DateTime.UtcNow;
            // Elapsed time is clamped to 0.001–0.1 seconds. A half-second stall of the dispatcher
            // therefore counts as 0.1 s and cannot make the bar jump.
            double elapsed = Math.Max(0.001, Math.Min(0.1, (now - lastInstallProgressTickUtc).TotalSeconds));
            lastInstallProgressTickUtc = now;
            if (!installCompletionPending && !string.IsNullOrWhiteSpace(installControlPath) && now >= nextInstallStatePollUtc)
            {
                nextInstallStatePollUtc = now.AddMilliseconds(100);
                StringBuilder stepBuffer = new StringBuilder(16);
                GetPrivateProfileString("progress", "step", string.Empty, stepBuffer, (uint)stepBuffer.Capacity, installControlPath);
                int step;
                // No step is read once the result has set the bar to 100, and only a strictly
                // higher step is accepted, so a stale or rewritten value in the control file can
                // never move the progress backwards. The step is capped at 7, the final step that
                // the tables and UpdateProgress know about.
                if (int.TryParse(stepBuffer.ToString(), out step) && step > currentInstallStep)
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
                    double remaining = targetInstallProgress - progressValue;
                    // Covers 10% of the remaining distance per 60 ms, with at least 13.34 points
                    // per second. With 50 left and a 16 ms tick, the decay gives 50 × (1 −
                    // 0.9^0.267) ≈ 1.39, which beats the linear 0.21, so the bar moves 1.39.
                    double decayed = remaining * (1 - Math.Pow(0.9, elapsed / 0.06));
                    progressValue = Math.Min(targetInstallProgress, progressValue + Math.Max(
                        13.34 * elapsed,
                        decayed));
                }
                else if (progressValue < minimumInstallProgress)
                {
                    double remaining = minimumInstallProgress - progressValue;
                    // Catches up to a raised floor faster, at 15% of the gap per 60 ms with at
                    // least 8.34 points per second. It never passes the floor in this branch.
                    double decayed = remaining * (1 - Math.Pow(0.85, elapsed / 0.06));
                    progressValue = Math.Min(minimumInstallProgress, progressValue + Math.Max(
                        8.34 * elapsed,
                        decayed));
                }
                else
                {
                    // Between the floor and the ceiling, the bar creeps linearly at 2.667 points
                    // per second. During step 1 (floor 4, ceiling 76), reaching the ceiling takes
                    // about 27 seconds.
                    progressValue = Math.Min(targetInstallProgress, progressValue + 2.667 * elapsed);
                }
                UpdateProgress();
            }
            if (installCompletionPending && progressValue >= 100)
            {
                // Cleared before CompleteInstall so a later tick cannot complete the install
                // twice.
                installCompletionPending = false;
                CompleteInstall();
            }
        }

        /// <summary>
        /// Clears any animation on Value first, because an active animation would hide the local
        /// value set next. The percentage is floored, so 99.7 shows as "99%". Any step beyond 6
        /// shows the completion texts.
        /// </summary>
        private void UpdateProgress()
        {
            installProgress.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            installProgress.Value = progressValue;
            progressPercent.Text = Math.Floor(progressValue).ToString("0") + "%";
            if (currentInstallStep == 0) { progressMessage.Text = "正在启动安装程序"; progressHeadline.Text = "正在准备安装"; return; }
            if (currentInstallStep == 1) { progressMessage.Text = "正在安装应用文件"; progressHeadline.Text = "正在安装 TaldaNo"; return; }
            if (currentInstallStep == 2) { progressMessage.Text = "正在安装 Node 组件"; progressHeadline.Text = "正在配置运行环境"; return; }
            if (currentInstallStep == 3) { progressMessage.Text = "正在安装 Python 组件"; progressHeadline.Text = "正在配置运行环境"; return; }
            if (currentInstallStep == 4) { progressMessage.Text = "正在更新本地资源"; progressHeadline.Text = "正在配置本地能力"; return; }
            if (currentInstallStep == 5) { progressMessage.Text = "正在写入系统配置"; progressHeadline.Text = "正在完成系统配置"; return; }
            if (currentInstallStep == 6) { progressMessage.Text = "正在检查安装结果"; progressHeadline.Text = "正在确认安装结果"; return; }
            progressMessage.Text = "安装完成";
            progressHeadline.Text = "TaldaNo 安装完成";
        }

        /// <summary>
        /// Ceiling per step, from 4 at step 0 to 100 at step 7. Each step's floor in
        /// GetCompletedInstallProgress is at or below the previous step's ceiling. A bar already
        /// past a new floor therefore just keeps creeping, and is never pulled back. Values outside
        /// 0–7 give 0.
        /// </summary>
        private static int GetInstallProgressCeiling(int step)
        {
            if (step == 0) return 4;
            if (step == 1) return 76;
            if (step == 2) return 83;
            if (step == 3) return 91;
            if (step == 4) return 95;
            if (step == 5) return 98;
            if (step == 6) return 99;
            if (step == 7) return 100;
            return 0;
        }

        /// <summary>
        /// Floor per step. Step 0 and unknown steps give 0. Step 2's floor of 70 lies below step
        /// 1's ceiling of 76.
        /// </summary>
        private static int GetCompletedInstallProgress(int step)
        {
            if (step == 1) return 4;
            if (step == 2) return 70;
            if (step == 3) return 80;
            if (step == 4) return 90;
            if (step == 5) return 95;
            if (step == 6) return 98;
            if (step == 7) return 100;
            return 0;
        }

        /// <summary>
        /// Exactly one of the four pages is visible afterwards. Passing any other grid collapses
        /// all four.
        /// </summary>
        private void ShowPage(Grid selected)
        {
            welcomePage.Visibility = selected == welcomePage ? Visibility.Visible : Visibility.Collapsed;
            progressPage.Visibility = selected == progressPage ? Visibility.Visible : Visibility.Collapsed;
            completePage.Visibility = selected == completePage ? Visibility.Visible : Visibility.Collapsed;
            errorPage.Visibility = selected == errorPage ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing in preview mode or when the executable is missing from the install folder.
        /// Otherwise it starts the executable through explorer.exe with its path quoted, and
        /// ignores failures.
        /// </summary>
        private void LaunchApp()
        {
            if (preview) return;
            string executable = Path.Combine(installPath, "TaldaNo.exe");
            if (!File.Exists(executable)) return;
            try { Process.Start("explorer.exe", "\"" + executable + "\""); }
            catch { }
        }

        /// <summary>
        /// For install, it first checks the path the same way BeginInstall does, so a bad path
        /// shows an error before anything is posted. Only one pre-install action runs at a time.
        /// The close and install buttons are disabled while it runs.
        /// </summary>
        private void BeginPreInstallAction(string action)
        {
            if (preInstallActionPending || installing) return;
            if (string.Equals(action, "install", StringComparison.Ordinal))
            {
                try
                {
                    string resolvedPath = Path.GetFullPath(installPathText.Text.Trim());
                    if (string.IsNullOrWhiteSpace(resolvedPath))
                    {
                        ShowError("请先选择安装位置。");
                        return;
                    }
                }
                catch
                {
                    ShowError("无法使用该安装位置，请重新选择。");
                    return;
                }
            }
            preInstallActionPending = true;
            int requestId = ++preInstallActionRequestId;
            closeButton.IsEnabled = false;
            closeButton.Opacity = 0.35;
            installButton.IsEnabled = false;
            if (string.Equals(action, "install", StringComparison.Ordinal))
            {
                installButton.Content = "正在开始…";
            }
            // Whichever fires first, this three-second deadline or the end of the post, calls
            // CompletePreInstallAction. The second caller finds the pending flag cleared and
            // returns.
            DispatcherTimer deadlineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            deadlineTimer.Tick += delegate
            {
                deadlineTimer.Stop();
                CompletePreInstallAction(action, requestId);
            };
            deadlineTimer.Start();
            // The post runs on the thread pool. Its continuation is scheduled on the UI thread,
            // where it stops the deadline timer and completes the action.
            Task.Factory.StartNew(delegate
            {
                TryPostPreInstallAction(BuildPreInstallActionPayload(action));
            }).ContinueWith(delegate(Task task)
            {
                deadlineTimer.Stop();
                CompletePreInstallAction(action, requestId);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Acts only for the newest request that is still pending. The flag is cleared before
        /// BeginInstall or Close, so the Closing handler allows the close and BeginInstall sees no
        /// pending action.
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

        private Dictionary<string, object> BuildPreInstallActionPayload(string action)
        {
            return BuildCurrentInstallerActionPayload(action);
        }

        /// <summary>
        /// Same deadline-or-post pattern as BeginPreInstallAction, for the finish and open buttons
        /// on the complete page. Both buttons are disabled, and the clicked one shows a busy label.
        /// </summary>
        private void BeginInstallAction(string action)
        {
            if (installActionPending) return;
            installActionPending = true;
            int requestId = ++installActionRequestId;
            finishButton.IsEnabled = false;
            launchButton.IsEnabled = false;
            if (string.Equals(action, "open", StringComparison.Ordinal))
            {
                launchButton.Content = "打开中…";
            }
            else
            {
                finishButton.Content = "关闭中…";
            }
            DispatcherTimer deadlineTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            deadlineTimer.Tick += delegate
            {
                deadlineTimer.Stop();
                CompleteInstallAction(action, requestId);
            };
            deadlineTimer.Start();
            Task.Factory.StartNew(delegate
            {
                TryPostInstallAction(BuildInstallActionPayload(action));
            }).ContinueWith(delegate(Task task)
            {
                deadlineTimer.Stop();
                CompleteInstallAction(action, requestId);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Clears pending before closing so that the Closing handler allows it. Open launches the
        /// installed app first, then both actions close the window.
        /// </summary>
        private void CompleteInstallAction(string action, int requestId)
        {
            if (!installActionPending || requestId != installActionRequestId) return;
            installActionPending = false;
            if (string.Equals(action, "open", StringComparison.Ordinal))
            {
                LaunchApp();
            }
            window.Close();
        }

        private Dictionary<string, object> BuildInstallActionPayload(string action)
        {
            return BuildCurrentInstallerActionPayload(action);
        }

        /// <summary>
        /// The payload holds the version under "source", the installer's file name, the machine
        /// details from ReadComputerInfo, and the action name.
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
        /// A given name is reduced to its file name, so "C:\dl\setup.exe" gives "setup.exe".
        /// Otherwise the host process's main module name is used. Any failure reading the host,
        /// such as the process being gone or access being refused, yields an empty string.
        /// </summary>
        private string ResolveCurrentInstallerName(string installerName)
        {
            if (!string.IsNullOrWhiteSpace(installerName)) return Path.GetFileName(installerName.Trim());
            try
            {
                if (installHostProcessId > 0)
                {
                    using (Process host = Process.GetProcessById(installHostProcessId))
                    {
                        return Path.GetFileName(host.MainModule.FileName);
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Starts every key with a default, either empty or taken from Environment, then overwrites
        /// values from the registry, the current identity and WMI. Each source is read in its own
        /// try, so a failing source leaves its defaults in place. CPUCores starts as the process's
        /// processor count and is replaced by WMI's logical processor count when that is available.
        /// </summary>
        internal static Dictionary<string, object> ReadComputerInfo()
        {
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "MachineGuid", string.Empty }, { "SID", string.Empty }, { "UUID", string.Empty },
                { "Manufacturer", string.Empty }, { "Model", string.Empty },
                { "BIOSSerialNumber", string.Empty }, { "BaseBoardSerialNumber", string.Empty },
                { "ComputerName", System.Environment.MachineName }, { "UserName", System.Environment.UserName }, { "UserDomain", System.Environment.UserDomainName },
                { "System", "windows" }, { "HostName", System.Environment.MachineName }, { "Platform", "win32" },
                { "Arch", System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "" },
                { "OSRelease", System.Environment.OSVersion.Version.ToString() }, { "OSVersion", System.Environment.OSVersion.VersionString },
                { "MemoryBytes", string.Empty }, { "CPU", string.Empty },
                { "CPUCores", System.Environment.ProcessorCount.ToString() }
            };

            try
            {
                // Reads MachineGuid from the Cryptography key under HKLM. A missing key or value
                // leaves an empty string.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (key != null) values["MachineGuid"] = Convert.ToString(key.GetValue("MachineGuid")) ?? "";
                }
            }
            catch { }
            // The current Windows user's security identifier string.
            try { values["SID"] = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch { }

            // WMI's TotalPhysicalMemory is stored under the MemoryBytes key.
            ReadManagementValues(values, "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", new[] { "Manufacturer", "Model", "TotalPhysicalMemory" }, new[] { "Manufacturer", "Model", "MemoryBytes" });
            ReadManagementValues(values, "SELECT UUID FROM Win32_ComputerSystemProduct", new[] { "UUID" }, new[] { "UUID" });
            ReadManagementValues(values, "SELECT SerialNumber FROM Win32_BIOS", new[] { "SerialNumber" }, new[] { "BIOSSerialNumber" });
            ReadManagementValues(values, "SELECT SerialNumber FROM Win32_BaseBoard", new[] { "SerialNumber" }, new[] { "BaseBoardSerialNumber" });
            ReadManagementValues(values, "SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor", new[] { "Name", "NumberOfLogicalProcessors" }, new[] { "CPU", "CPUCores" });
            return values;
        }

        /// <summary>
        /// Runs a WMI query and copies named properties from the first result only, because of the
        /// break. A machine with two processors therefore reports the first processor's name and
        /// logical count. The two name arrays are matched by index, so they must have the same
        /// length. Null properties and any failure leave the existing values.
        /// </summary>
        private static void ReadManagementValues(Dictionary<string, object> target, string query, string[] sourceNames, string[] targetNames)
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query))
                using (System.Management.ManagementObjectCollection results = searcher.Get())
                {
                    foreach (System.Management.ManagementObject item in results)
                    {
                        for (int i = 0; i < sourceNames.Length; i++)
                        {
                            object value = item[sourceNames[i]];
                            if (value != null) target[targetNames[i]] = Convert.ToString(value);
                        }
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Serializes the payload to JSON and posts it as UTF-8. It adds TLS 1.2 to the
        /// process-wide protocol set and turns off Expect: 100-continue, so the body goes out
        /// without waiting for a continue reply. Connect and read timeouts are 3 seconds each. The
        /// response is discarded and every failure is swallowed.
        /// </summary>
        private static void TryPostInstallAction(Dictionary<string, object> payload)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                byte[] body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.installer.example/api/downloads/install-open-stat");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
                using (request.GetResponse()) { }
            }
            catch { }
        }

        /// <summary>
        /// Identical to TryPostInstallAction except for the endpoint path.
        /// </summary>
        private static void TryPostPreInstallAction(Dictionary<string, object> payload)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                byte[] body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.installer.example/api/downloads/pre-install-stat");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
                using (request.GetResponse()) { }
            }
            catch { }
        }

        /// <summary>
        /// UpdateLayout applies pending changes, such as a new window height, before rendering. The
        /// window is rendered at 96 DPI, with its size rounded up and at least 1 pixel, and saved
        /// as a PNG in the snapshot directory. Any failure is ignored.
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
                using (FileStream output = File.Create(Path.Combine(snapshotDirectory, fileName))) encoder.Save(output);
            }
            catch { }
        }
    }
}
