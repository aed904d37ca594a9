/*
 * Shrinks a window to fit the screen work area minus the given margins, never enlarging it.
 */
namespace EldaRen.App;

/// <summary>Yazdırma önizleme pencerelerini çalışma alanına sığdırır; imajlar pencereyi ezmesin.</summary>
public static class WindowFitter
{
    public static void Fit(Window window, double marginWidth = 60, double marginHeight = 40)
    {
        var wa = SystemParameters.WorkArea;
        if (window.Width > wa.Width - marginWidth) window.Width = wa.Width - marginWidth;
        if (window.Height > wa.Height - marginHeight) window.Height = wa.Height - marginHeight;
        // Minimums are lowered too, because WPF lets a larger MinWidth override Width; for
        // example, a 1366-wide work area caps Width at 1306.
        if (window.MinWidth > window.Width) window.MinWidth = window.Width;
        if (window.MinHeight > window.Height) window.MinHeight = window.Height;
    }
}
