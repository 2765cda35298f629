/*
 * Gives WPF windows a shared dark look. ApplyWindowTheme sets window colors, fonts, named color
 * resources and an implicit Button style parsed from XAML. CreateButton sets local values that sit
 * on top of that style. Run ApplyWindowTheme once per window, before its buttons render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lorvitor.Wpf;

namespace App.Theme;

/// <summary>Dark-themed helper methods and resources for windows.</summary>
internal static class ThemeHelper
{
    /// <summary>
    /// Creates a new converter on each call. The cast assumes the string is a valid color, and the
    /// ! only silences the nullable warning.
    /// </summary>
    public static Brush ParseBrush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// The pack URI uses this assembly's short name, so the file must be compiled as a resource
    /// under Resources/ in the same assembly as ThemeHelper.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapImage LogoImage(string fileName) =>
        new(new Uri("pack://application:,,,/" + typeof(ThemeHelper).Assembly.GetName().Name + ";component/Resources/" + fileName));

    public static void ApplyWindowTheme(Window window)
    {
        window.Icon = LogoImage("coin-wings-c-round-128.png");
        window.Background = ParseBrush("#0B0D12");
        window.Foreground = ParseBrush("#E5E7EB");
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13.0;
        window.UseLayoutRounding = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(window, System.Windows.Media.TextFormattingMode.Display);
        // These entries use the indexer, so a repeated call overwrites them instead of failing.
        window.Resources["AccentBrush"] = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#66D9B5");
        window.Resources["MutedBrush"] = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#B8BBC2");
        window.Resources["BorderBrush"] = (Color)System.Windows.Media.ColorConverter.ConvertFromString("#30343C");
        // Unlike the indexer, Add throws if the window already holds the typeof(Button) key, so a
        // second call on the same window fails here. That key makes this the implicit style for
        // every Button in the window.
        window.Resources.Add(typeof(Button), System.Windows.Markup.XamlReader.Parse("""
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
               TargetType="Button">
          <Setter Property="SnapsToDevicePixels" Value="True"/>
          <Setter Property="FontSize" Value="13"/>
          <Setter Property="Padding" Value="10,0,10,0"/>
          <Setter Property="MinHeight" Value="26"/>
          <Setter Property="Background" Value="#15181F"/>
          <Setter Property="Foreground" Value="#E5E7EB"/>
          <Setter Property="BorderBrush" Value="#30343C"/>
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="Button">
                <Border x:Name="border" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="12">
                  <Grid>
                    <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                  </Grid>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True">
                    <Setter TargetName="border" Property="Opacity" Value="0.86"/>
                  </Trigger>
                  <Trigger Property="IsEnabled" Value="False">
                    <Setter TargetName="border" Property="Opacity" Value="0.45"/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """));
        NativeChrome.UseDarkTitleBar(window);
    }

    public static Button CreateButton(string content, bool primary = false)
    {
        // Local values outrank the implicit style's setters. MinHeight ends at 40 rather than 26,
        // and Padding at 12 rather than 10, while the rounded template still comes from the style.
        var button = new Button { Content = content };
        button.Padding = new Thickness(12, 0, 12, 0);
        button.MinHeight = 40;
        button.FontSize = 15;
        // Primary buttons use the accent color for fill and border with a dark foreground. Other
        // buttons match the style's default colors.
        button.FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal;
        button.Background = ParseBrush(primary ? "#66D9B5" : "#15181F");
        button.Foreground = ParseBrush(primary ? "#030716" : "#E5E7EB");
        button.BorderBrush = ParseBrush(primary ? "#66D9B5" : "#30343C");
        return button;
    }
}
