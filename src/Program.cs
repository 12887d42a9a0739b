/*
 * Runs the uninstaller front end. Main forwards three install or preview flags to
 * LormeTia.Installation.Program.Run and returns. Any other start builds a borderless WPF window
 * from an inline XAML string, clips its rounded shell, hands the window and the raw arguments to
 * UninstallerController, then runs the message loop. The XAML names elements such as Logo,
 * Minimize, Close and Body so code can find them with FindName; this file looks up only Shell. The
 * controller must be created before app.Run, because Run blocks until the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Web.Script.Serialization;
using System.Security.Principal;
using Microsoft.Win32;

namespace LormeTia {
    /// <summary>Entry point: forwards install and preview modes, otherwise shows the uninstaller window.</summary>
    internal static class Program {
        /// <summary>
        /// WPF requires its UI thread to be single-threaded apartment; without STAThread, creating
        /// the Application or the Window throws an InvalidOperationException.
        /// </summary>
        [STAThread] private static void Main(string[] args) {
            // Only the first argument is checked, and only by exact, case-sensitive match; the
            // length test keeps args[0] from throwing when there are no arguments. Any other first
            // argument, or none, falls through to the window, and the full array still reaches the
            // controller.
            if (args.Length > 0 && (args[0] == "--hosted-install" || args[0] == "--preview" || args[0] == "--preview-complete")) {
                // The return right after this call means no Application or window is ever created
                // in these three modes.
                LormeTia.Installation.Program.Run(args);
                return;
            }
            // The Application must exist before the window is parsed and shown; it is started with
            // this window further down.
            var app = new Application();
            // WindowStyle None with AllowsTransparency and a Transparent background removes the
            // system frame, so the XAML draws its own 38-pixel title bar with Minimize and Close
            // buttons. The 12-pixel outer margin leaves room for the drop shadow, which sits on
            // its own non-hit-testable border. Body is a fixed 998×590 canvas inside a Uniform
            // Viewbox, so content uses design coordinates: 1024 − 2×12 margin − 2 border = 998
            // wide, and 654 − 24 − 38 title − 2 = 590 high. FeedbackTag buttons highlight when
            // their Tag is the string "selected".
            var window = (Window)XamlReader.Parse(@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
 Title='TaldaNo 卸载向导 · 预览' Width='1024' Height='654'
 WindowStartupLocation='CenterScreen' WindowStyle='None' ResizeMode='NoResize'
 AllowsTransparency='True' Background='Transparent' FontFamily='Microsoft YaHei UI' FontSize='14' Foreground='#0D203F'>
 <Window.Resources>
  <Style x:Key='PromptCheckbox' TargetType='CheckBox'>
   <Setter Property='Foreground' Value='#7C8898'/>
   <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
    <StackPanel Orientation='Horizontal' Background='Transparent'>
     <Border x:Name='Box' Width='16' Height='16' CornerRadius='4' BorderThickness='1' BorderBrush='#AAB9CB' Background='White' VerticalAlignment='Center'>
      <Path x:Name='Tick' Data='M2,6 L5,9 L11,2' Width='12' Height='11' Stroke='White' StrokeThickness='1.7' StrokeStartLineCap='Round' StrokeEndLineCap='Round' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Hidden'/>
     </Border>
     <ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/>
    </StackPanel>
    <ControlTemplate.Triggers>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='Box' Property='Background' Value='#218CF3'/><Setter TargetName='Box' Property='BorderBrush' Value='#218CF3'/><Setter TargetName='Tick' Property='Visibility' Value='Visible'/></Trigger>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='#1685E8'/><Setter Property='Foreground' Value='#1685E8'/></Trigger>
     <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='#1685E8'/></Trigger>
     <Trigger Property='IsPressed' Value='True'><Setter Property='Opacity' Value='0.6'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='FeedbackTag' TargetType='Button'>
   <Setter Property='Foreground' Value='#66857F'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='Face' Background='#F0F7F5' BorderBrush='#DCEAE5' BorderThickness='1' CornerRadius='16' Padding='{TemplateBinding Padding}'>
     <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Background' Value='#E4F4EE'/><Setter TargetName='Face' Property='BorderBrush' Value='#86CDB4'/><Setter Property='Foreground' Value='#258269'/></Trigger>
     <Trigger Property='Tag' Value='selected'><Setter TargetName='Face' Property='Background' Value='#D5F2E7'/><Setter TargetName='Face' Property='BorderBrush' Value='#45B58D'/><Setter Property='Foreground' Value='#087C59'/></Trigger>
     <MultiTrigger><MultiTrigger.Conditions><Condition Property='Tag' Value='selected'/><Condition Property='IsMouseOver' Value='True'/></MultiTrigger.Conditions><Setter TargetName='Face' Property='Background' Value='#BDE9D8'/></MultiTrigger>
     <Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Background' Value='#9DDBC3'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType='RadioButton'>
   <Setter Property='FontSize' Value='12'/><Setter Property='Cursor' Value='Hand'/><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Margin' Value='0,0,9,0'/>
   <Style.Triggers>
    <Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#1488FF'/></Trigger>
    <Trigger Property='IsPressed' Value='True'><Setter Property='Opacity' Value='0.55'/></Trigger>
   </Style.Triggers>
  </Style>
  <Style TargetType='Button'>
   <Setter Property='FontSize' Value='14'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#0D203F'/>
   <Setter Property='BorderBrush' Value='#E4EBF3'/><Setter Property='BorderThickness' Value='1'/>
   <Setter Property='Padding' Value='12,8'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='Face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='7' Padding='{TemplateBinding Padding}'>
     <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.78'/><Setter TargetName='Face' Property='BorderBrush' Value='#8CBDF6'/></Trigger>
     <Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.52'/></Trigger>
     <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Face' Property='BorderBrush' Value='#1488FF'/></Trigger>
     <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Face' Property='Opacity' Value='0.45'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Link' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>
   <Setter Property='Background' Value='Transparent'/><Setter Property='BorderThickness' Value='0'/>
   <Setter Property='Foreground' Value='#6B7D96'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='Face' Background='Transparent' Padding='{TemplateBinding Padding}'>
     <TextBlock x:Name='Label' Text='{TemplateBinding Content}' Foreground='{TemplateBinding Foreground}' FontSize='{TemplateBinding FontSize}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border><ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Label' Property='TextDecorations' Value='Underline'/><Setter TargetName='Label' Property='Foreground' Value='#1488FF'/></Trigger>
     <Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.5'/></Trigger>
     <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Label' Property='TextDecorations' Value='Underline'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='WindowControl' TargetType='Button'>
   <Setter Property='Foreground' Value='#6B7D96'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='Face' Background='Transparent' CornerRadius='5'>
     <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border><ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Background' Value='#E4EDF7'/><Setter Property='Foreground' Value='#1488FF'/></Trigger>
     <Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Background' Value='#C8DCEF'/></Trigger>
    </ControlTemplate.Triggers>
   </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType='TextBox'><Setter Property='FontSize' Value='14'/><Setter Property='Padding' Value='12'/><Setter Property='BorderBrush' Value='#E3EBF4'/><Setter Property='Background' Value='#FCFDFF'/></Style>
 </Window.Resources>
 <Grid Margin='12'>
 <Border Background='White' CornerRadius='12' IsHitTestVisible='False'>
  <Border.Effect><DropShadowEffect Color='#243B53' BlurRadius='18' ShadowDepth='3' Direction='270' Opacity='0.2'/></Border.Effect>
 </Border>
 <Border x:Name='Shell' Background='White' BorderBrush='#DCE7F1' BorderThickness='1' CornerRadius='12'>
  <Grid>
   <Grid.RowDefinitions><RowDefinition Height='38'/><RowDefinition Height='*'/></Grid.RowDefinitions>
   <Border x:Name='TitleBar' BorderBrush='#E6EEF5' BorderThickness='0,0,0,1' Background='#FBFDFF'>
    <Grid Margin='16,0,0,0'>
     <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
      <Image x:Name='Logo' Width='25' Height='25' Margin='0,0,8,0'/><TextBlock Text='TaldaNo 卸载向导' FontSize='15' VerticalAlignment='Center'/>
     </StackPanel>
     <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>
      <Button x:Name='Minimize' Content='−' Style='{StaticResource WindowControl}' FontSize='22' Width='46' Padding='0'/>
      <Button x:Name='Close' Content='×' Style='{StaticResource WindowControl}' FontSize='25' Width='46' Padding='0'/>
     </StackPanel>
    </Grid>
   </Border>
   <Viewbox Grid.Row='1' Stretch='Uniform'><Canvas x:Name='Body' Width='998' Height='590' Background='White' ClipToBounds='True'/></Viewbox>
   <Border Grid.RowSpan='2' Panel.ZIndex='100' Margin='-1' BorderBrush='#DCE7F1' BorderThickness='1' CornerRadius='12' IsHitTestVisible='False'/>
  </Grid>
 </Border>
 </Grid>
</Window>");
            // The cast and the name lookup work because x:Name values in the parsed root are
            // registered in the window's own namescope.
            var shell = (Border)window.FindName("Shell");
            // CornerRadius rounds only the border's own drawing and does not clip its children, so
            // a matching 12-radius rectangle clip is set. It is rebuilt on every SizeChanged
            // because ActualWidth and ActualHeight stay 0 until the first layout. At the design
            // size the shell is 1000×630, giving a clip of (0,0,1000,630). The ZIndex 100 overlay
            // border redraws the outline above the clipped content.
            shell.SizeChanged += delegate { shell.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, shell.ActualWidth, shell.ActualHeight), 12, 12); };
            // The instance is not stored in a variable here; it gets the window before it is
            // shown, along with arguments that matched none of the forwarding flags.
            new UninstallerController(window, args);
            // Run shows the window and blocks until the message loop ends.
            app.Run(window);
        }
    }
}
