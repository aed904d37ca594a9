/*
 * Edits an existing customer or creates a new one in a dialog. The constructor sets defaults and,
 * when an entity is given, copies its fields into the controls and keeps its Id and Version in
 * _model. Save copies the controls back into _model, parses the limit and maps the combo index to
 * a type code. It then hands the model to CustomerService.SaveAsync and closes with DialogResult
 * true on success. Validation errors are shown as they are; other errors are logged and replaced
 * with a generic warning.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>Cari kartı: Kod/Ünvan/İletişim/Telefon/Cep/E-posta/
/// Adres/V.Dairesi/V.Numarası/TC-No/Kart Tipi/Limit/Kart No/Limit Durumu/Bakiye/Açıklama/Aktif.</summary>
public partial class CustomerCardWindow : Window
{
    private readonly CustomerService _service;
    /// <summary>
    /// Lives as long as the window. Id and Version are set only from a given entity, so a new card
    /// keeps their defaults.
    /// </summary>
    private readonly CustomerEditModel _model = new();
    public CustomerCardWindow(CustomerService service, Customer? entity)
    {
        InitializeComponent();
        _service = service;
        CustomerType.SelectedIndex = 1; // Satıcı varsayılan
        // These defaults stay in place for a new customer, because the constructor returns just
        // after them when entity is null.
        Limit.Text = 0m.ToString("N2");
        if (entity is null) return;
        _model.Id = entity.Id;
        _model.Version = entity.Version;
        Code.Text = entity.Code;
        Contact.Text = entity.Contact ?? string.Empty;
        Name.Text = entity.Name;
        Phone.Text = entity.Phone ?? string.Empty;
        Mobile.Text = entity.Mobile ?? string.Empty;
        Email.Text = entity.Email ?? string.Empty;
        Address.Text = entity.Address ?? string.Empty;
        TaxOffice.Text = entity.TaxOffice ?? string.Empty;
        TaxNumber.Text = entity.TaxNumber ?? string.Empty;
        Identity.Text = entity.IdentityNumber ?? string.Empty;
        Limit.Text = entity.CreditLimit.ToString("N2");
        CardNo.Text = entity.CardNo ?? string.Empty;
        // LimitBalance and Balance are only displayed here; Save_Click does not copy them into the
        // model.
        LimitBalance.Text = entity.LimitBalance.ToString("N2");
        Balance.Text = entity.Balance.ToString("N2");
        Description.Text = entity.Description ?? string.Empty;
        IsActive.IsChecked = entity.IsActive;
        // "MUSTERI" maps to index 0 and "IKISI" to 2; any other value, including null, maps to 1.
        // This mirrors the switch in Save_Click.
        CustomerType.SelectedIndex = entity.CustomerType == "MUSTERI" ? 0 : entity.CustomerType == "IKISI" ? 2 : 1;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _model.Code = Code.Text;
            _model.Contact = Contact.Text;
            _model.Name = Name.Text;
            _model.Phone = Phone.Text;
            _model.Mobile = Mobile.Text;
            _model.Email = Email.Text;
            _model.Address = Address.Text;
            _model.TaxOffice = TaxOffice.Text;
            _model.TaxNumber = TaxNumber.Text;
            _model.IdentityNumber = Identity.Text;
            // Read as in the stock import: "1.500,00" and "1500.00" both give 1 500,00. A bad
            // number is a validation failure, shown as a plain message without logging.
            _model.CreditLimit = StockImportFields.ParseDecimal(Limit.Text, "Limit");
            _model.CardNo = CardNo.Text;
            _model.Description = Description.Text;
            _model.IsActive = IsActive.IsChecked == true;
            // Index -1 (no selection) falls through to the default and saves as "SATICI".
            _model.CustomerType = CustomerType.SelectedIndex switch
            {
                0 => "MUSTERI",
                2 => "IKISI",
                _ => "SATICI"
            };
            await _service.SaveAsync(_model);
            // Lets the caller that opened this as a dialog know that a save happened.
            DialogResult = true;
            Close();
        }
        catch (EldaRen.Core.EkoValidationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "card-save-error", ex.ToString());
            System.Windows.MessageBox.Show("Kayıt sırasında bir hata oluştu. İşlem veritabanına yazılmadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
