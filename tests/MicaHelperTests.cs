using FluentPartial;
using Xunit;

namespace XtreamWindowsPlayer.Tests;

public class MicaHelperTests
{
    [Fact]
    public void ColorToColorRef_gives_0x00BBGGRR()
    {
        Assert.Equal(0x000000FF, MicaHelper.ColorToColorRef(255, 0, 0));
        Assert.Equal(0x00332211, MicaHelper.ColorToColorRef(0x11, 0x22, 0x33));
    }

    [Fact]
    public void ApplyMica_lets_no_exception_out_when_the_DWM_call_fails()
    {
        // dwmapi.dll does not exist on Linux, so the first DWM call throws.
        Assert.Null(Record.Exception(() => MicaHelper.ApplyMica(0)));
    }
}
