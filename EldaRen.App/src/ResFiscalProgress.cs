/*
 * Sends payment lines through ResFiscalSender, showing a progress window only when fiscal use is
 * on. The window's SetStatus is passed as the status callback, and the window is closed in finally
 * whether the send succeeds or throws.
 */
using System.Threading.Tasks;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Ödeme fişlerinin kasa iletişiminde gösterilen işlem ilerleme penceresi.
/// OKC kapalıysa pencere gösterilmez.</summary>
public static class ResFiscalProgress
{
    public static async Task<ResFiscalSender.SendResult> SendAsync(
        System.Windows.Window? owner, EkoDbContext db, string orderNo, string waiter,
        System.Collections.Generic.IReadOnlyList<ResFiscalSender.PayLine> lines,
        string method, decimal amount)
    {
        // With fiscal use off, no window is created and the callback is null.
        if (!ResFiscalSender.UseFiscal(db, out var okc))
            return await ResFiscalSender.SendAsync(db, orderNo, waiter, lines, method, amount, null);
        var win = new FiscalProgressWindow { Owner = owner };
        win.Show();
        // The IsClosed check skips closing a window that is already closed.
        try { return await ResFiscalSender.SendAsync(db, orderNo, waiter, lines, method, amount, win.SetStatus); }
        finally { if (!win.IsClosed) win.Close(); }
    }
}
