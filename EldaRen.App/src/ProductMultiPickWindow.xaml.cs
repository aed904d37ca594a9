/*
 * Hosts a stock list in pick mode so the user can choose several products. The list's
 * selection-count event keeps the label and OK button current. OK copies the selected row ids into
 * PickedIds and closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EldaRen.Application;
using EldaRen.Persistence;

namespace EldaRen.App
{
  public partial class ProductMultiPickWindow : Window
  {
    private readonly StockListView _list;
    public List<int> PickedIds { get; } = new List<int>();

    public ProductMultiPickWindow(EkoDbContext db, string username = "")
    {
      InitializeComponent();
      _list = new StockListView(db, username) { PickMode = true };
      _list.SelectionCountChanged += (_, _) => RefreshCount();
      Host.Content = _list;
      // Runs once up front so the label and the disabled OK button show the empty selection before
      // any event fires.
      RefreshCount();
    }

    private void RefreshCount()
    {
      int n = _list.SelectedRows.Count;
      CountText.Text = n == 0 ? "Seçim yok (Ctrl+tık ile çoklu seçim)" : $"{n} ürün seçildi";
      OkButton.IsEnabled = n > 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
      PickedIds.AddRange(_list.SelectedRows.Select(r => r.Id));
      // Guard so an empty selection leaves the dialog open and DialogResult unset.
      if (PickedIds.Count == 0) return;
      DialogResult = true;
      Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
  }
}
