/*
 * Sets Desktop Window Manager attributes on native window handles, giving WPF windows a Mica,
 * acrylic or tabbed backdrop, a dark or light title bar, caption and border colours, and a corner
 * shape. Most methods take a raw handle and call dwmapi's DwmSetWindowAttribute through one of two
 * P/Invoke overloads, chosen by whether the value passed is an int or a uint. SetWindowBackdrop
 * takes a Window instead, and below Windows 11 it falls back to FluentWPF's acrylic blur. The
 * class keeps no state, so callers choose the order of calls.
 */
using SourceChord.FluentWPF;
using SourceChord.FluentWPF.Utility;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FluentPartial;
internal class MicaHelper
{

     /// <summary>
     /// These numbers are cast straight to int and passed as DWMWA_SYSTEMBACKDROP_TYPE, so each
     /// member's number is the value DWM receives.
     /// </summary>
     public enum BackdropType
    {
        None = 1,
        Mica = 2,
        Acrylic = 3,
        Tabbed = 4
    }

    /// <summary>
    /// BOOL-style values, passed as 4-byte ints to the attribute calls.
    /// </summary>
    public static class DwmValues
    {
        public const int True = 1;
        public const int False = 0;
    }

    [Flags]
    private enum DwmWindowAttribute : uint
    {
        DWMWA_USE_IMMERSIVE_DARK_MODE = 20,
        DWMWA_CAPTION_COLOR = 35,
        DWMWA_TEXT_COLOR = 36,
        DWMWA_SYSTEMBACKDROP_TYPE = 38,
        DWMWA_MICA_EFFECT = 0x0405,
        DWMWA_WINDOW_CORNER_PREFERENCE = 33,
        DWMWA_BORDER_COLOR = 34
    }


    public enum DwmWindowCornerPreference
    {
        Default = 0,
        DoNotRound = 1,
        Round = 2,
        RoundSmall = 3
    }

    // Constants
    private const uint DWMWA_CAPTION_COLOR = 35;
    /// <summary>
    /// These repeat values from the enum as plain uints so they can be passed straight to the uint
    /// overload.
    /// </summary>
    private const uint DWMWA_BORDER_COLOR = 34;
    private const uint DWMWA_TEXT_COLOR = 36;
    // Special values
    private const uint DWM_COLOR_DEFAULT = 0xFFFFFFFF;
    private const uint DWM_COLOR_NONE = 0xFFFFFFFE;

    [DllImport("dwmapi.dll", SetLastError = true)]
    public static extern int DwmSetWindowAttribute(nint hwnd, uint dwAttribute, ref int pvAttribute, uint cbAttribute);

    /// <summary>
    /// With PreserveSig off, this overload reports failure by throwing instead of returning a code;
    /// it is picked whenever the value passed is a uint.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = false)]
    static extern int DwmSetWindowAttribute(nint hwnd, uint dwAttribute, [In] ref uint pvAttribute, uint cbAttribute);

    /// <summary>
    /// Passes the size of a uint, 4 bytes, which matches the int being sent.
    /// </summary>
    private static int SetWindowAttribute(nint hwnd, DwmWindowAttribute attribute,
    int parameter)
    {
        return DwmSetWindowAttribute(hwnd, (uint)attribute,
            ref parameter, (uint)Marshal.SizeOf<uint>());
    }


    private static void EnableMica(nint winhandle, bool darkThemeEnabled)
    {
        if (darkThemeEnabled)
            SetWindowAttribute(winhandle,
                DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, DwmValues.True);
        else
            SetWindowAttribute(winhandle,
                DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, DwmValues.False);

        // On build 22523 or later the system backdrop attribute is given the Mica value 2; earlier
        // builds, such as 22000, get the older Mica attribute set to true instead.
        Version version = Environment.OSVersion.Version;
        if (version.Major >= 10 && version.Build >= 22523)
            SetWindowAttribute(winhandle, DwmWindowAttribute.DWMWA_SYSTEMBACKDROP_TYPE,
                (int)BackdropType.Mica);
        else
            SetWindowAttribute(winhandle, DwmWindowAttribute.DWMWA_MICA_EFFECT,
                DwmValues.True);
    }

    /// <summary>
    /// Any exception from the DWM calls is discarded, so the caller carries on without a backdrop.
    /// </summary>
    public static void ApplyMica(nint winhandle, bool darkThemeEnabled = false)
    {
        try
        {
            EnableMica(winhandle, darkThemeEnabled);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Requires a major version of exactly 10 and a build of at least 22000; for example, build
    /// 19045 gives false and build 22621 gives true.
    /// </summary>
    public static bool ShouldApplyMica()
    {
        Version osVersion = Environment.OSVersion.Version;

        if (osVersion.Major != 10)
            return false;

        if (osVersion.Build < 22000)
            return false;

        return true;
    }


    /// <summary>
    /// Always clears the immersive dark mode flag, whatever the current theme.
    /// </summary>
    internal static void SetWindowLightOrDark(nint winhandle)
    {
            SetWindowAttribute(winhandle,
            DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, DwmValues.False);

    }

    /// <summary>
    /// WindowInteropHelper.Handle is zero until the native window exists, so this should run once
    /// the window has been created.
    /// </summary>
    internal static void SetWindowBackdrop(Window window, BackdropType micaType, bool useDarkTheme)
    {
        // Get the window handle.
        var winhandle = new WindowInteropHelper(window).Handle;

        SetWindowAttribute(winhandle,
            DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, useDarkTheme ? DwmValues.True : DwmValues.False);
        // If Windows 11 or later, give the proper system backdrop 
        // and gradient effect.
        if (SystemInfo.Version.Value >= VersionInfos.Windows11_OrGreater)
        {
            SetWindowAttribute(winhandle, DwmWindowAttribute.DWMWA_SYSTEMBACKDROP_TYPE, (int)micaType);
            // The older Mica flag is set to true only for Mica and to false for the other backdrop
            // types.
            SetWindowAttribute(winhandle, DwmWindowAttribute.DWMWA_MICA_EFFECT, micaType == BackdropType.Mica ? DwmValues.True : DwmValues.False);
        }
        else
        {
            // Without Windows 11, every backdrop type except None becomes acrylic blur behind the
            // window.
            if (micaType == BackdropType.None)
                AcrylicWindow.SetBlur(window, AcrylicAccentState.Disabled,
                    AccentFlagsType.Window);
            else
                AcrylicWindow.SetBlur(window,
                    AcrylicAccentState.AcrylicBlurBehind,
                    AccentFlagsType.Window);
        }
    }



    /// <summary>
    /// Always paints the border red; ColorToColorRef(255, 0, 0) gives 0x0000FF.
    /// </summary>
    internal static void SetBorderColor(nint hWnd)
    {
        // Example: Set red border (0x0000FF in RGB format: 0xFF0000)
        int redColor = ColorToColorRef(255, 0, 0); // RGB(255, 0, 0)

        // Call DWM API
        DwmSetWindowAttribute(hWnd, DWMWA_BORDER_COLOR,
            ref redColor, 4); // sizeof(COLORREF)
    }

    public static void SetWindowCornerPreference(nint hwnd, DwmWindowCornerPreference preference)
    {
        int pref = (int)preference;
        // The int overload returns the HRESULT, so a failure shows up as a nonzero result rather
        // than an exception.
        int result = DwmSetWindowAttribute(hwnd, (uint)DwmWindowAttribute.DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));

        // Check result if needed
        if (result != 0)
        {
            // A failure shows a modal message box, which blocks the calling thread until the user
            // closes it.
            MessageBox.Show($"Failed to set window corner preference. Error code: {result}");
        }
    }
    // Helper: Convert RGB to COLORREF (BGR format)
    public static int ColorToColorRef(byte r, byte g, byte b)
    {
        // Packs red into the low byte and blue into the third; for example, (0x12, 0x34, 0x56)
        // gives 0x563412.
        return r | (g << 8) | (b << 16);
    }


    public static void SetCaptionColor(nint hWnd, bool isDark)
    {
        if (Environment.OSVersion.Version.Build < 22000)
            return;

        uint colorRef;
        Color color = new Color();
        // Both themes use a grey: 243 (0xF3) gives 0x00F3F3F3 for light, and 32 (0x20) gives
        // 0x00202020 for dark.
        byte shade = 243;
        if (isDark)
            shade = 32;
        color.R = shade;
        color.G = shade;
        color.B = shade;
        // ABGR => 0xAABBGGRR
        colorRef = 0x00FFFFFFu & color.R; // colorRef = 0x000000RR;
        colorRef |= 0x00FFFFFF & ((uint)color.G << 8); // colorRef |= 0x0000GG00;
        colorRef |= 0x00FFFFFF & ((uint)color.B << 16); // colorRef |= 0x00BB0000;
        // colorRef => 0x00BBGGRR

        DwmSetWindowAttribute(hWnd, DWMWA_CAPTION_COLOR, ref colorRef, (uint)Marshal.SizeOf(colorRef));
    }
    public static void SetCaptionColor(nint hWnd, Color captionColor)
    {
        if (Environment.OSVersion.Version.Build < 22000)
            return;

        // Writes 0x00FFFFFF, which is white in COLORREF order.
        uint colorRef = 0x00FFFFFF;

        DwmSetWindowAttribute(hWnd, DWMWA_CAPTION_COLOR, ref colorRef, (uint)Marshal.SizeOf(colorRef));
    }

    public static void RemoveAccentOnThisWindow(nint hWnd)
    {
        // DWM_COLOR_NONE is only valid for the border, so the caption goes back to the system
        // default colour.
        uint defaultColor = DWM_COLOR_DEFAULT;
        // The uint local selects the throwing overload, and its size of 4 bytes matches the
        // attribute value.
        DwmSetWindowAttribute(hWnd, DWMWA_CAPTION_COLOR, ref defaultColor, 4);
    }

    internal static void PreventFlashbang(nint hwnd, bool useDarkTheme)
    {
        if (useDarkTheme)
        {
            // In dark mode the caption is set to black and its text to white before dark mode is
            // switched on, so a dark window does not first show a bright title bar.
            int color = 0x000000; // Black
            // Set title bar color to black
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
            // Set title text color to white
            int textColor = 0xFFFFFF; // White
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
        }
        // The dark-mode flag is set last in both branches; in light mode only this flag changes,
        // and the caption colours are left as they were.
        SetWindowAttribute(hwnd,
            DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, useDarkTheme ? DwmValues.True : DwmValues.False);
    }


  
}
