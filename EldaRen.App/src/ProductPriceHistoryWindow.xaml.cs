/*
 * Shows one product's price history in a grid, loaded asynchronously from ProductService once the
 * window has loaded. A load failure is logged, the user gets a warning, and the window closes.
 */
using System;
using System.Windows;
using EldaRen.Application;
using EldaRen.Infrastructure;

namespace EldaRen.App
{
  public partial class ProductPriceHistoryWindow : Window
  {
    public ProductPriceHistoryWindow(ProductService service, int productId, string productName)
    {
      InitializeComponent();
      Title.Text = productName;
      Loaded += async (_, _) =>
      {
        try
        {
          Grid.ItemsSource = await service.ListPriceHistoryAsync(productId);
        }
        catch (Exception ex)
        {
          FileLogger.Write("Stock", "price-history-error", ex.ToString());
          MessageBox.Show("Fiyat geçmişi alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
          Close();
        }
      };
    }
  }
}
