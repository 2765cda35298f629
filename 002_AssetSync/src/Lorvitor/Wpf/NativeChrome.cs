/*
 * Colors a WPF window's native title bar through the Desktop Window Manager to match the app's
 * theme. UseDarkTitleBar applies the colors at once if the window already has a native handle,
 * otherwise it waits for SourceInitialized and unsubscribes after the first call. Each color is
 * read from a brush or color resource on the window or application, falling back to a fixed value,
 * and is packed into COLORREF order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Lorvitor.Wpf
{
    public static class NativeChrome
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", CharSet = CharSet.Unicode)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        private static class DwmWindowAttribute
        {
            public const int UseImmersiveDarkMode = 20;
            public const int BorderColor = 34;
            public const int CaptionColor = 35;
            public const int TextColor = 36;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UseDarkTitleBar(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);

            // A window whose handle already exists will not raise SourceInitialized again, so the
            // colors must be applied now.
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            {
                ApplyTitleBarColors(window);
                return;
            }

            window.SourceInitialized += OnSourceInitialized;
        }

        private static void OnSourceInitialized(object sender, EventArgs e)
        {
            if (sender is Window loadedWindow)
            {
                // Unsubscribing makes the colors apply only once per window.
                loadedWindow.SourceInitialized -= OnSourceInitialized;
                ApplyTitleBarColors(loadedWindow);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyTitleBarColors(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var useDarkMode = 1;
            // Return codes are discarded, so a system that rejects an attribute just keeps its
            // default look.
            _ = SetWindowAttribute(hwnd, DwmWindowAttribute.UseImmersiveDarkMode, ref useDarkMode);
            var captionColor = PackColorref(window, "Crema.Brush.Surface.Muted.Brush", 0x262A20);
            var textColor = PackColorref(window, "Crema.Brush.Fg.Default.Brush", 0xF1EFE2);
            var borderColor = PackColorref(window, "Crema.Brush.Border.Default.Brush", 0x4A5042);
            _ = SetWindowAttribute(hwnd, DwmWindowAttribute.CaptionColor, ref captionColor);
            _ = SetWindowAttribute(hwnd, DwmWindowAttribute.TextColor, ref textColor);
            _ = SetWindowAttribute(hwnd, DwmWindowAttribute.BorderColor, ref borderColor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int PackColorref(Window window, string resourceKey, int fallbackRgb)
        {
            var resource = window.TryFindResource(resourceKey) ?? Application.Current?.TryFindResource(resourceKey);
            // A SolidColorBrush is unwrapped to its Color. Any other brush type, or a missing key,
            // uses the fallback.
            if (resource is SolidColorBrush brush) resource = brush.Color;
            if (resource is Color color)
            {
                // COLORREF keeps red in the low byte and ignores alpha: R=0x10, G=0x20, B=0x30
                // packs to 0x302010.
                return color.R | (color.G << 8) | (color.B << 16);
            }

            return fallbackRgb;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SetWindowAttribute(IntPtr hwnd, int attribute, ref int value)
        {
            try
            {
                // The size passed is the byte count of the int value.
                return DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
            }
            catch (DllNotFoundException)
            {
                // A missing dwmapi.dll or export yields -1 instead of throwing, so the window
                // still opens with default chrome.
                return -1;
            }
            catch (EntryPointNotFoundException)
            {
                return -1;
            }
        }
    }
}
