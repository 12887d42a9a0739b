/*
 * Starts the installer's window from command-line arguments, in either a hosted install mode or a
 * preview mode chosen by the first argument. Run returns at once for any other first argument or
 * when there are too few arguments. Otherwise it reads the remaining values by position, creates a
 * WPF Application, and parses a Window from InstallerLayout.Xaml. It then raises every small font
 * in the window's content to 13 and passes the window and the values to an InstallerController.
 * Finally it runs the application's message loop until the window's application shuts down.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace LormeTia.Installation
{
    /// <summary>
    /// Static holder for the installer's entry logic and its font walk over the visual tree; it
    /// keeps no state between calls.
    /// </summary>
    internal static class Program
    {
        private const string Layout = @"
<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
        xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        Title=""安装 TaldaNo"" Width=""760"" Height=""530""
        WindowStartupLocation=""CenterScreen"" WindowStyle=""None""
        ResizeMode=""NoResize"" AllowsTransparency=""True"" Background=""Transparent""
        FontFamily=""Microsoft YaHei UI"" Foreground=""#253044"">
  <Window.Resources>
    <Style x:Key=""PrimaryButton"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""42""/><Setter Property=""MinWidth"" Value=""142""/>
      <Setter Property=""Padding"" Value=""24,0""/><Setter Property=""Foreground"" Value=""White""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/><Setter Property=""FontSize"" Value=""14""/>
      <Setter Property=""Cursor"" Value=""Hand""/><Setter Property=""BorderThickness"" Value=""0""/>
      <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""Button"">
        <Border x:Name=""ButtonBorder"" CornerRadius=""10"" Padding=""{TemplateBinding Padding}"">
          <Border.Background><LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1""><GradientStop Color=""#FF875F""/><GradientStop Color=""#EE5D39"" Offset=""1""/></LinearGradientBrush></Border.Background>
          <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
        </Border>
        <ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""ButtonBorder"" Property=""Opacity"" Value=""0.9""/></Trigger></ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key=""SoftButton"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""38""/><Setter Property=""Padding"" Value=""18,0""/>
      <Setter Property=""Foreground"" Value=""#596579""/><Setter Property=""Background"" Value=""#FFFFFF""/>
      <Setter Property=""BorderBrush"" Value=""#DEE3EA""/><Setter Property=""BorderThickness"" Value=""1""/>
      <Setter Property=""Cursor"" Value=""Hand""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""Button"">
        <Border x:Name=""SoftBorder"" CornerRadius=""9"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"" Background=""{TemplateBinding Background}"" Padding=""{TemplateBinding Padding}""><ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border>
        <ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""SoftBorder"" Property=""Background"" Value=""#F7F9FB""/></Trigger></ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style>
  </Window.Resources>
  <Grid Margin=""14"">
    <Border CornerRadius=""18"" Background=""#FBFCFE"" BorderBrush=""#E9EDF2"" BorderThickness=""1"">
      <Border.Effect><DropShadowEffect BlurRadius=""28"" ShadowDepth=""8"" Opacity=""0.22"" Color=""#26384C""/></Border.Effect>
      <Grid ClipToBounds=""True"">
        <Grid.Background><RadialGradientBrush Center=""0.07,0.02"" GradientOrigin=""0.07,0.02"" RadiusX=""0.85"" RadiusY=""0.85""><GradientStop Color=""#FFFFE6D7""/><GradientStop Color=""#00FFE6D7"" Offset=""1""/></RadialGradientBrush></Grid.Background>
        <Grid.RowDefinitions><RowDefinition Height=""50""/><RowDefinition Height=""*""/></Grid.RowDefinitions>

        <Border x:Name=""TitleBar"" Grid.Row=""0"" BorderBrush=""#0F1F2937"" BorderThickness=""0,0,0,1"" Background=""#08FFFFFF"">
          <Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=""Auto""/></Grid.ColumnDefinitions>
            <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"" Margin=""18,0,0,0"">
              <Image x:Name=""AppIcon"" Width=""22"" Height=""22"" Margin=""0,0,9,0""/>
              <TextBlock Text=""TaldaNo"" FontSize=""13"" FontWeight=""SemiBold"" VerticalAlignment=""Center""/>
              <TextBlock x:Name=""VersionText"" FontSize=""11"" Foreground=""#98A1AE"" Margin=""7,1,0,0"" VerticalAlignment=""Center""/>
            </StackPanel>
            <StackPanel Grid.Column=""1"" Orientation=""Horizontal"">
              <Button x:Name=""MinimizeButton"" Width=""46"" Height=""49"" Content=""—"" FontSize=""14"" Foreground=""#7A8492"" Background=""Transparent"" BorderThickness=""0"" Cursor=""Hand""/>
              <Button x:Name=""CloseButton"" Width=""46"" Height=""49"" Content=""×"" FontSize=""20"" Foreground=""#7A8492"" Background=""Transparent"" BorderThickness=""0"" Cursor=""Hand""/>
            </StackPanel>
          </Grid>
        </Border>

        <Grid Grid.Row=""1"" Margin=""48,24,48,32"">
          <Grid x:Name=""WelcomePage"">
            <Grid.RowDefinitions><RowDefinition Height=""Auto""/><RowDefinition Height=""Auto""/><RowDefinition Height=""*""/><RowDefinition Height=""Auto""/></Grid.RowDefinitions>
            <StackPanel Grid.Row=""0"" HorizontalAlignment=""Center"">
              <Border Background=""#FFF0EA"" CornerRadius=""12"" Padding=""11,5"" HorizontalAlignment=""Center""><TextBlock Text=""开始安装"" Foreground=""#EF6841"" FontWeight=""Bold"" FontSize=""11""/></Border>
              <TextBlock Text=""让 TaldaNo 成为你的智能工作伙伴"" FontSize=""25"" FontWeight=""Bold"" Margin=""0,11,0,0"" HorizontalAlignment=""Center""/>
              <TextBlock Text=""安全安装到本机，随时可以在设置中调整。"" Foreground=""#7C8797"" FontSize=""13"" Margin=""0,7,0,0"" HorizontalAlignment=""Center""/>
            </StackPanel>
            <Grid Grid.Row=""1"" Margin=""0,20,0,16""><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=""12""/><ColumnDefinition/><ColumnDefinition Width=""12""/><ColumnDefinition/></Grid.ColumnDefinitions>
              <Border Grid.Column=""0"" Background=""#F8F4FF"" CornerRadius=""12"" Padding=""15,13""><StackPanel><TextBlock Text=""对话与创作"" FontWeight=""SemiBold"" FontSize=""13""/><TextBlock Text=""更自然地完成日常任务"" Foreground=""#8A93A0"" FontSize=""11"" Margin=""0,5,0,0""/></StackPanel></Border>
              <Border Grid.Column=""2"" Background=""#FFF5EF"" CornerRadius=""12"" Padding=""15,13""><StackPanel><TextBlock Text=""本地能力"" FontWeight=""SemiBold"" FontSize=""13""/><TextBlock Text=""连接工具与工作文件"" Foreground=""#8A93A0"" FontSize=""11"" Margin=""0,5,0,0""/></StackPanel></Border>
              <Border Grid.Column=""4"" Background=""#EDF9F5"" CornerRadius=""12"" Padding=""15,13""><StackPanel><TextBlock Text=""持续更新"" FontWeight=""SemiBold"" FontSize=""13""/><TextBlock Text=""获得最新体验与修复"" Foreground=""#8A93A0"" FontSize=""11"" Margin=""0,5,0,0""/></StackPanel></Border>
            </Grid>
            <StackPanel Grid.Row=""2"" VerticalAlignment=""Top"">
              <TextBlock Text=""安装位置"" FontSize=""12"" FontWeight=""SemiBold"" Margin=""2,0,0,7""/>
              <Border Background=""#FFFFFF"" BorderBrush=""#DFE4EA"" BorderThickness=""1"" CornerRadius=""10"" Height=""44"">
                <Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width=""72""/></Grid.ColumnDefinitions>
                  <TextBox x:Name=""InstallPathText"" BorderThickness=""0"" Background=""Transparent"" VerticalContentAlignment=""Center"" Padding=""13,0"" Foreground=""#4B576A"" FontSize=""12""/>
                  <Button x:Name=""BrowseButton"" Grid.Column=""1"" Content=""更改"" Background=""Transparent"" Foreground=""#ED6842"" BorderThickness=""0"" Cursor=""Hand""/>
                </Grid>
              </Border>
              <TextBlock Text=""点击安装即表示你同意软件许可协议。"" Foreground=""#9AA3AF"" FontSize=""10"" Margin=""2,7,0,0""/>
            </StackPanel>
            <Button x:Name=""InstallButton"" Grid.Row=""3"" Style=""{StaticResource PrimaryButton}"" Content=""立即安装"" HorizontalAlignment=""Center""/>
          </Grid>

          <Grid x:Name=""ProgressPage"" Visibility=""Collapsed"">
            <StackPanel Width=""470"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"">
              <Border Width=""74"" Height=""74"" CornerRadius=""24"" Background=""#FFF0EA"" HorizontalAlignment=""Center""><TextBlock Text=""D"" Foreground=""#F06A43"" FontWeight=""Bold"" FontSize=""30"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border>
              <TextBlock Text=""正在安装 TaldaNo"" FontSize=""25"" FontWeight=""Bold"" HorizontalAlignment=""Center"" Margin=""0,22,0,0""/>
              <TextBlock x:Name=""ProgressMessage"" Text=""正在准备安装文件，请稍候……"" Foreground=""#7D8796"" FontSize=""13"" HorizontalAlignment=""Center"" Margin=""0,8,0,0""/>
              <TextBlock Text=""安装期间请不要关闭电脑"" Foreground=""#A0A7B1"" FontSize=""10"" HorizontalAlignment=""Center"" Margin=""0,12,0,0""/>
            </StackPanel>
          </Grid>

          <Grid x:Name=""CompletePage"" Visibility=""Collapsed"">
            <StackPanel Width=""500"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"">
              <Border Width=""76"" Height=""76"" CornerRadius=""38"" Background=""#EAF8F2"" HorizontalAlignment=""Center""><TextBlock Text=""✓"" Foreground=""#269875"" FontSize=""35"" FontWeight=""Bold"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border>
              <TextBlock Text=""TaldaNo 已安装完成"" FontSize=""26"" FontWeight=""Bold"" HorizontalAlignment=""Center"" Margin=""0,21,0,0""/>
              <TextBlock Text=""快捷方式已经准备好，现在可以开始使用了。"" Foreground=""#7D8796"" FontSize=""13"" HorizontalAlignment=""Center"" Margin=""0,8,0,0""/>
              <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Center"" Margin=""0,30,0,0"">
                <Button x:Name=""FinishButton"" Style=""{StaticResource SoftButton}"" Content=""完成"" Margin=""0,0,10,0""/>
                <Button x:Name=""LaunchButton"" Style=""{StaticResource PrimaryButton}"" Content=""立即启动""/>
              </StackPanel>
            </StackPanel>
          </Grid>

          <Grid x:Name=""ErrorPage"" Visibility=""Collapsed"">
            <StackPanel Width=""510"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"">
              <Border Width=""76"" Height=""76"" CornerRadius=""24"" Background=""#FFF0F0"" HorizontalAlignment=""Center""><TextBlock Text=""!"" Foreground=""#E45858"" FontSize=""35"" FontWeight=""Bold"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border>
              <TextBlock Text=""安装没有完成"" FontSize=""25"" FontWeight=""Bold"" HorizontalAlignment=""Center"" Margin=""0,21,0,0""/>
              <TextBlock x:Name=""ErrorMessage"" Text=""请检查磁盘空间或权限后重试。"" TextWrapping=""Wrap"" TextAlignment=""Center"" Foreground=""#7D8796"" FontSize=""13"" HorizontalAlignment=""Center"" Margin=""0,8,0,0""/>
              <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Center"" Margin=""0,28,0,0""><Button x:Name=""CancelButton"" Style=""{StaticResource SoftButton}"" Content=""关闭"" Margin=""0,0,10,0""/><Button x:Name=""RetryButton"" Style=""{StaticResource PrimaryButton}"" Content=""重新安装""/></StackPanel>
            </StackPanel>
          </Grid>
        </Grid>
      </Grid>
    </Border>
  </Grid>
</Window>";

        /// <summary>
        /// Entry for the installer user interface, called with the process arguments. WPF objects
        /// such as the Application and Window created below must live on a single-threaded
        /// apartment thread, which this attribute declares.
        /// </summary>
        [STAThread]
        internal static void Run(string[] args)
        {
            // Two preview spellings are accepted, matched without regard to case, so "--PREVIEW"
            // also counts. Both set the same flag, and args[0] itself is not passed on, so here
            // the two spellings lead to identical arguments.
            bool previewInstall = args.Length > 0 &&
                (string.Equals(args[0], "--preview", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-complete", StringComparison.OrdinalIgnoreCase));
            // The mode flag is only looked for at index 0. A flag placed later in the list is read
            // as an ordinary positional value.
            bool hostedInstall = args.Length > 0 && string.Equals(args[0], "--hosted-install", StringComparison.OrdinalIgnoreCase);
            // With no arguments or an unknown first argument, Run returns before any Application
            // or Window is created.
            if (!previewInstall && !hostedInstall) return;
            // Minimum argument counts, including the mode flag. Hosted mode needs 6: flag,
            // control file, install folder, version, installer name and host process id. Preview
            // mode needs 4: flag, install folder, version and installer name. With fewer arguments
            // Run exits silently.
            if (args.Length < (hostedInstall ? 6 : 4)) return;

            // The positions of the shared arguments shift by one between modes, because only
            // hosted mode has a control file at index 1. In preview mode the control file is
            // passed on as an empty string.
            string installControlPath = hostedInstall ? args[1] : string.Empty;
            // Example in hosted mode: "--hosted-install ctl.txt C:\App 1.2 Setup.exe 512" gives
            // installRoot "C:\App", version "1.2", installerName "Setup.exe" and a control path of
            // "ctl.txt".
            string installRoot = args[hostedInstall ? 2 : 1];
            string version = args[hostedInstall ? 3 : 2];
            string installerName = args[hostedInstall ? 4 : 3];
            int installHostProcessId = 0;
            // If the process id argument does not parse as an int, TryParse sets
            // installHostProcessId to 0 and no error is raised. Examples: "512" gives 512, and
            // "abc" or "" gives 0. Preview mode always passes 0.
            if (hostedInstall) int.TryParse(args[5], out installHostProcessId);
            // The icon path is an optional seventh argument and is read only in hosted mode. With
            // exactly six hosted arguments it is empty, and preview mode always leaves it empty.
            string iconPath = hostedInstall && args.Length > 6 ? args[6] : string.Empty;
            // The snapshot folder is optional in preview mode. It is read only when a fifth
            // argument exists, for example "--preview C:\\X 1.0 TaldaNo.exe C:\\Shots". Otherwise it
            // is empty.
            string snapshotDirectory = previewInstall && args.Length > 4 ? args[4] : string.Empty;

            // The Application is created before the XAML is parsed and is later given the window
            // through app.Run.
            var app = new Application();
            // XamlReader.Parse builds the element tree from the layout string. The cast requires
            // that tree's root to be a Window, and neither a parse failure nor a failed cast is
            // caught here, so either ends Run with an exception.
            var window = (Window)XamlReader.Parse(InstallerLayout.Xaml);
            // The font floor is applied to the window's content before the controller is
            // constructed and before the window is shown, so the controller starts from the
            // adjusted sizes.
            EnforceMinimumFontSize((DependencyObject)window.Content);
            // The constructor's argument order differs from the order the values were read:
            // install root, icon path, version, preview flag, snapshot folder, control path, host
            // process id, then installer name.
            new InstallerController(window, installRoot, iconPath, version, previewInstall, snapshotDirectory, installControlPath, installHostProcessId, installerName);
            // Shows the window and blocks in the message loop; Run returns only after the
            // application shuts down.
            app.Run(window);
        }

        /// <summary>
        /// Recursively walks the visual tree below root, depth first, raising any TextBlock or
        /// Control font size under 13 to exactly 13 and clearing each Control's focus visual style.
        /// The recursion depth equals the depth of the tree. The walk follows visual children only,
        /// so text inside a Button is reached through the Button's own FontSize, which its content
        /// inherits unless that content sets its own size.
        /// </summary>
        private static void EnforceMinimumFontSize(DependencyObject root)
        {
            // TextBlock is not a Control, so it needs its own check separate from the Control
            // branch below.
            var text = root as System.Windows.Controls.TextBlock;
            // Example: a TextBlock at FontSize 11 becomes 13, one at 13 is left as is, and one at
            // 25 keeps 25; sizes are only ever raised.
            if (text != null && text.FontSize < 13)
            {
                text.FontSize = 13;
            }
            // Control covers elements such as Button and TextBox. Their FontSize is inherited by
            // content that does not set its own size.
            var control = root as System.Windows.Controls.Control;
            if (control != null)
            {
                if (control.FontSize < 13)
                {
                    control.FontSize = 13;
                }
                // Setting FocusVisualStyle to null removes the dotted rectangle WPF draws around a
                // control that has keyboard focus.
                control.FocusVisualStyle = null;
            }
            // A leaf such as a TextBlock with no visual children gives a count of 0, which ends
            // the recursion for that branch.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                // Each child is handled the same way as root, so font sizes are raised at every
                // level of the tree.
                EnforceMinimumFontSize(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
            }
        }
    }
}
