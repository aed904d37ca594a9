/*
 * Shows a customer-facing view of the sale. When there is more than one monitor, it opens full
 * screen on a screen other than the main window's; otherwise it opens as a centered 800x600
 * window. Callers get the instance from OpenOnSecondScreen, which returns null if anything throws,
 * and then switch it between idle, cart and completed states. Each of these state methods only
 * sets the texts and grid source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace EldaRen.App;

/// <summary>Müşteri ekranı (2. monitör): tam ekran sade fatura görünümü; kasiyer ekranı etkilenmez.</summary>
public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow()
    {
        InitializeComponent();
    }

    /// <summary>Mümkünse ikinci monitöre tam ekran açar; tek monitörde ayrı pencere olarak açılır.</summary>
    public static CustomerDisplayWindow? OpenOnSecondScreen()
    {
        try
        {
            var screens = Screen.AllScreens;
            var window = new CustomerDisplayWindow();
            if (screens.Length > 1)
            {
                var target = PickSecondaryScreen(screens);
                // Position and size are applied while the state is Normal, and the window is
                // maximized only after Show. This way the maximize happens on the monitor the
                // window was placed on.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.WindowState = WindowState.Normal;
                window.Left = target.Bounds.Left;
                window.Top = target.Bounds.Top;
                window.Width = target.Bounds.Width;
                window.Height = target.Bounds.Height;
                window.Show();
                window.WindowState = WindowState.Maximized;
                // Keeps the display above other windows on that screen.
                window.Topmost = true;
            }
            else
            {
                window.WindowStyle = WindowStyle.SingleBorderWindow;
                window.Width = 800;
                window.Height = 600;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Show();
            }
            return window;
        }
        catch
        {
            // Any failure, including during Show, makes this return null, so callers must handle a
            // missing display.
            return null;
        }
    }

    private static Screen PickSecondaryScreen(Screen[] screens)
    {
        try
        {
            var main = System.Windows.Application.Current?.MainWindow;
            if (main is not null)
            {
                var handle = new WindowInteropHelper(main).Handle;
                // The handle is zero until the main window has been shown; in that case the
                // fallback below is used.
                if (handle != IntPtr.Zero)
                {
                    var mainScreen = Screen.FromHandle(handle);
                    // Takes the first screen whose device name differs from the main window's
                    // screen, compared case-insensitively.
                    var secondary = screens.FirstOrDefault(s => !s.DeviceName.Equals(mainScreen.DeviceName, StringComparison.OrdinalIgnoreCase));
                    if (secondary is not null) return secondary;
                }
            }
        }
        catch
        {
        }
        // Fallback: the first non-primary screen, or else the last screen in the list.
        return screens.FirstOrDefault(s => !s.Primary) ?? screens[^1];
    }

    public void ShowIdle(string company)
    {
        CompanyText.Text = company;
        WelcomeText.Text = "HOŞ GELDİNİZ";
        LinesGrid.ItemsSource = null;
        // Idle mode resets the total to a fixed text rather than a formatted number.
        TotalText.Text = "0,00 TL";
        StateText.Text = "GENEL TOPLAM";
        FooterText.Text = string.Empty;
    }

    public void UpdateCart(string company, IEnumerable<DisplayLine> lines, string grandTotal)
    {
        CompanyText.Text = company;
        WelcomeText.Text = "SATIŞ";
        LinesGrid.ItemsSource = lines.ToList();
        // Scrolls to the last line so that the newest item stays visible.
        if (LinesGrid.Items.Count > 0) LinesGrid.ScrollIntoView(LinesGrid.Items[^1]);
        TotalText.Text = grandTotal;
        StateText.Text = "GENEL TOPLAM";
    }

    /// <summary>
    /// LinesGrid is not touched here, so the final cart stays visible under the thank-you texts.
    /// </summary>
    public void ShowCompleted(string company, string grandTotal, string paid, string change, string footer)
    {
        CompanyText.Text = company;
        WelcomeText.Text = "TEŞEKKÜRLER";
        TotalText.Text = grandTotal;
        StateText.Text = $"ÖDENEN {paid}  •  PARA ÜSTÜ {change}";
        FooterText.Text = footer;
    }
}

/// <summary>Müşteri ekranında gösterilen tek satır (karttan görünüm modeli; tek yönlü).</summary>
public sealed record DisplayLine(string Name, string Quantity, string Total);
