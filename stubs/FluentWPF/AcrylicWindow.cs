// Stand-in for the FluentWPF package (not served by the registry here): only the members that
// MicaHelper calls, the blur applied for real through user32's SetWindowCompositionAttribute.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SourceChord.FluentWPF;

/// <summary>ACCENT_STATE values taken by SetWindowCompositionAttribute.</summary>
public enum AcrylicAccentState
{
    Disabled = 0,
    AcrylicBlurBehind = 4
}

public enum AccentFlagsType
{
    Window = 0
}

public class AcrylicWindow : Window
{
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public AcrylicAccentState AccentState;
        public AccentFlagsType AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    private const int WCA_ACCENT_POLICY = 19;

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

    public static void SetBlur(Window window, AcrylicAccentState state, AccentFlagsType flags)
    {
        var accent = new AccentPolicy { AccentState = state, AccentFlags = flags };
        int size = Marshal.SizeOf<AccentPolicy>();
        IntPtr pointer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, pointer, false);
            var data = new WindowCompositionAttributeData { Attribute = WCA_ACCENT_POLICY, Data = pointer, SizeOfData = size };
            SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }
}
