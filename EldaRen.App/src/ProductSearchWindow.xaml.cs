/*
 * Single-product picker that hosts a stock list in pick mode and returns the chosen row's id
 * through SelectedProductId with a true dialog result.
 */
using System.Windows;
using EldaRen.Persistence;

namespace EldaRen.App
{
    public partial class ProductSearchWindow : Window
    {
        private readonly StockListView _list;
        /// <summary>
        /// Stays 0 unless Select_Click finds a selected row.
        /// </summary>
        public int SelectedProductId { get; private set; }

        // username parametreli constructor
        public ProductSearchWindow(EkoDbContext db, string username = "")
        {
            InitializeComponent();
            _list = new StockListView(db, username) { PickMode = true };
            // A pick from the list reuses the Select button's handler, so both paths share the
            // null check and the close logic.
            _list.Picked += (_, _) => Select_Click(this, new RoutedEventArgs());
            Host.Content = _list;
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var row = _list.SelectedRow;
            if (row == null)
            {
                MessageBox.Show("Lütfen bir ürün seçin.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SelectedProductId = row.Id;
            DialogResult = true;
            Close();
        }
    }
}
