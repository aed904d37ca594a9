/*
 * A keypad dialog that builds a number as an invariant-culture text buffer with '.' as the
 * separator. It shows the buffer with Turkish digit grouping and parses it into Value only on OK.
 * Ask and AskPassword wrap ShowDialog and return null unless OK succeeded. In password mode digits
 * show as bullets, and the raw buffer string is returned so leading zeros survive.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EldaRen.App;

/// <summary>
/// Dokunmatik rakam tuş takımı ile para/adet girişi (klavyesiz).
/// </summary>
public partial class TouchNumberDialog : System.Windows.Window
{
    private string _buffer;
    private readonly int _maxDecimals;
    private readonly bool _password;

    public decimal Value { get; private set; }

    /// <summary>
    /// While true, the next digit replaces the prefilled value instead of appending to it.
    /// </summary>
    private bool _fresh = true; // ilk rakam basılınca yenisiyle değiştir

    public TouchNumberDialog(string title, decimal initial = 0m, int maxDecimals = 2, bool password = false)
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
        _maxDecimals = maxDecimals;
        _password = password;
        // Example: initial 12.50 with 2 decimals gives "12.5"; with 0 decimals, 12.9 is truncated
        // to "12". A password always starts empty.
        _buffer = password ? string.Empty : maxDecimals > 0
            ? initial.ToString("0." + new string('#', maxDecimals), CultureInfo.InvariantCulture)
            : decimal.Truncate(initial).ToString("0", CultureInfo.InvariantCulture);
        Display.Text = Format();
        // Value keeps the initial number until Ok_Click parses the buffer.
        Value = initial;
    }

    public static decimal? Ask(Window owner, string title, decimal initial = 0m, int maxDecimals = 2)
    {
        var dlg = new TouchNumberDialog(title, initial, maxDecimals) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    public static string? AskPassword(Window owner, string title)
    {
        var dlg = new TouchNumberDialog(title, 0, 0, password: true) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg._buffer : null;
    }

    private string Format()
    {
        // Example: buffer "1234567.5" displays as "1.234.567,5"; leading zeros in the integer part
        // are trimmed.
        var parts = _buffer.Split('.');
        var intPart = string.IsNullOrEmpty(parts[0]) ? "0" : parts[0].TrimStart('0');
        if (intPart.Length == 0) intPart = "0";
        // At least one bullet is shown so an empty password still shows a field.
        if (_password) return new string('•', Math.Max(1, _buffer.Length));

        string grouped;
        if (decimal.TryParse(intPart, out var v))
            grouped = v.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
        else grouped = intPart;

        return parts.Length > 1 ? grouped + "," + parts[1] : grouped;
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Content is not string key) return;

        // The separator is ignored when decimals are not allowed, and also when one is already
        // present; an empty buffer becomes "0.".
        if (key == "," || key == ".")
        {
            if (_maxDecimals <= 0) return;
            if (!_buffer.Contains('.'))
            {
                if (_buffer.Length == 0) _buffer = "0";
                _buffer += ".";
            }
            _fresh = false;
        }
        else
        {
            var digit = key; // çift sıfır tek basışta
            // Passwords never take this branch, so every digit appends. Otherwise the first digit
            // replaces the prefilled value or a lone "0", and "00" there yields just "0".
            if (!_password && (_fresh || _buffer == "0"))
            {
                _buffer = digit == "00" ? "0" : digit;
            }
            else
            {
                var decLen = _buffer.Contains('.') ? _buffer.Split('.')[1].Length : 0;
                // Stops digits beyond the decimal limit, e.g. "3.45" with 2 decimals ignores
                // further digits.
                if (_maxDecimals > 0 && decLen >= _maxDecimals && digit.All(char.IsDigit)) return;
                _buffer += digit;
            }
            // Caps the buffer at 15 characters, which can cut a "00" press down to one zero.
            if (_buffer.Length > 15) _buffer = _buffer[..15];
            _fresh = false;
        }
        Display.Text = Format();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // A trailing separator left by the deletion is removed too, e.g. "12.5" becomes "12".
        // Deleting the last character leaves "0", or empty for a password.
        _buffer = _buffer.Length > 1 ? _buffer[..^1] : _password ? string.Empty : "0";
        if (_buffer.EndsWith('.')) _buffer = _buffer[..^1];
        if (_buffer.Length == 0 && !_password) _buffer = "0";
        _fresh = false;
        Display.Text = Format();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _buffer = _password ? string.Empty : "0";
        _fresh = true;
        Display.Text = Format();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Parses with the invariant culture to match the '.' separator kept in the buffer.
        if (!decimal.TryParse(_buffer, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
        {
            MessageBox.Show("Geçerli bir sayı girin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Value = val;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closes without setting DialogResult, so Ask returns null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
