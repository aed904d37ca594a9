/*
 * A dialog for entering or correcting one manual customer collection or payment. The constructor
 * sets it up as a new entry for the given customer, with today's date and a zero amount.
 * LoadForEditAsync, which must run before the dialog is shown, switches it to edit mode by loading
 * an existing entry. Save_Click sends an update when an entry was loaded and an add otherwise,
 * then closes with DialogResult true so the caller can refresh.
 */
using System;
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App
{
    public partial class CustomerMoveWindow : Window
    {
        private readonly EkoDbContext _db;
        private readonly CustomerService _service;
        private readonly string _username;
        private readonly bool _isCollection;
        /// <summary>
        /// Zero means no customer is chosen, and Save_Click refuses to save in that state.
        /// </summary>
        private int _customerId;
        private decimal _amount;
        /// <summary>
        /// Null means a new entry. LoadForEditAsync sets it, which makes Save_Click call the update
        /// path.
        /// </summary>
        private int? _editId;

        public CustomerMoveWindow(EkoDbContext db, string username, int customerId, string customerName, bool isCollection)
        {
            InitializeComponent();
            _db = db; _username = username;
            _service = new CustomerService(db);
            _isCollection = isCollection;
            _customerId = customerId;
            TitleText.Text = isCollection ? "Tahsilat Yap" : "Ödeme Yap";
            Title = TitleText.Text;
            CustomerText.Text = customerName;
            MethodBox.ItemsSource = new[] { "Nakit", "Havale", "Kredi Kartı" };
            MethodBox.SelectedIndex = 0;
            DateBox.SelectedDate = DateTime.Today;
            UpdateAmount();
        }

        /// <summary>
        /// _amount changes only through Amount_Click or LoadForEditAsync, and each of them calls
        /// this afterwards to keep the button text in step.
        /// </summary>
        private void UpdateAmount() => AmountButton.Content = $"{_amount:N2}";

        /// <summary>Düzenleme modu: mevcut fişi tutar/ödeme şekli/tarih/açıklama ile doldurur.</summary>
        public async System.Threading.Tasks.Task<bool> LoadForEditAsync(int moveId)
        {
            // Only entries whose reference type is TAHSILAT or ODEME can be edited. A missing
            // entry or any other type returns false, and the caller then never shows the window.
            var entry = await _service.GetTransactionAsync(moveId);
            if (entry == null ||
                (entry.ReferenceType != "TAHSILAT" &&
                 entry.ReferenceType != "ODEME"))
                return false;
            var cust = await _service.GetAsync(entry.CustomerId);
            if (cust == null) return false;
            _editId = entry.Id;
            _customerId = cust.Id;
            CustomerText.Text = cust.Name;
            var desc = (entry.Description ?? string.Empty).Trim();
            var method = "Nakit";
            var text = desc;
            // The payment method is stored as a bracketed prefix of the description. For example,
            // "[Havale] kira" gives method "Havale" and text "kira". The check end > 1 needs at
            // least one character inside the brackets, so "[]x" keeps the whole text and the
            // method "Nakit".
            if (desc.StartsWith('['))
            {
                var end = desc.IndexOf(']');
                if (end > 1) { method = desc[1..end]; text = desc[(end + 1)..].Trim(); }
            }
            MethodBox.SelectedItem = method;
            // A stored method outside the three fixed options is appended so it can still be
            // selected. The cast assumes ItemsSource is still the array set in the constructor.
            if (MethodBox.SelectedItem == null)
            {
                MethodBox.ItemsSource = new List<string>((string[])MethodBox.ItemsSource) { method };
                MethodBox.SelectedItem = method;
            }
            DateBox.SelectedDate = entry.OccurredAt.Date;
            _amount = entry.Amount;
            UpdateAmount();
            DescriptionBox.Text = text;
            // The edit title follows the isCollection flag passed to the constructor, not the
            // loaded entry's reference type.
            TitleText.Text = _isCollection ? "Tahsilat Düzelt" : "Ödeme Düzelt";
            Title = TitleText.Text;
            return true;
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            var pick = new CustomerPickWindow(_db) { Owner = this };
            if (pick.ShowDialog() != true) return;
            _customerId = pick.SelectedCustomerId;
            CustomerText.Text = pick.SelectedCustomerName;
        }

        private void Amount_Click(object sender, RoutedEventArgs e)
        {
            var amount = TouchNumberDialog.Ask(this, "Tutar", _amount, 2);
            if (amount == null) return;
            _amount = amount.Value;
            UpdateAmount();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Customer id 0 is the unset state.
            if (_customerId == 0)
            { MessageBox.Show("Müşteri seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            try
            {
                // The update call takes no customer id or collection flag, so in edit mode only
                // method, amount, date and description are sent.
                if (_editId != null)
                    await _service.UpdateManualMoveAsync(
                        _editId.Value,
                        MethodBox.SelectedItem as string ?? "Nakit",
                        _amount,
                        (DateBox.SelectedDate ?? DateTime.Today).Date + DateTime.Now.TimeOfDay,
                        DescriptionBox.Text);
                else
                    await _service.AddManualMoveAsync(
                        _customerId, _isCollection,
                        MethodBox.SelectedItem as string ?? "Nakit",
                        _amount,
                        (DateBox.SelectedDate ?? DateTime.Today).Date + DateTime.Now.TimeOfDay,
                        DescriptionBox.Text, _username);
                // Setting DialogResult to true makes ShowDialog return true, which the list window
                // uses to decide whether to reload.
                DialogResult = true;
                Close();
            }
            catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex)
            {
                // Validation errors above show the service's own message. Any other failure is
                // logged in full and the user sees only a generic warning.
                FileLogger.Write("Customer", "move-ui-error", ex.ToString());
                MessageBox.Show("İşlem kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
