using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
namespace EldaRen.Persistence;
public sealed class EkoDbContext : DbContext
{
    public EkoDbContext(string path) {}
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<CustomerLimitItem> CustomerLimitItems => Set<CustomerLimitItem>();
    public DbSet<CustomerLimitMove> CustomerLimitMoves => Set<CustomerLimitMove>();
    public DbSet<CustomerLimitVoucher> CustomerLimitVouchers => Set<CustomerLimitVoucher>();
    public DbSet<CustomerTransaction> CustomerTransactions => Set<CustomerTransaction>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DayEnd> DayEnds => Set<DayEnd>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<ProductPriceHistory> PriceHistory => Set<ProductPriceHistory>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<QuickGroupItem> QuickGroupItems => Set<QuickGroupItem>();
    public DbSet<QuickGroup> QuickGroups => Set<QuickGroup>();
    public DbSet<ResActivity> ResActivities => Set<ResActivity>();
    public DbSet<ResArea> ResAreas => Set<ResArea>();
    public DbSet<ResFeature> ResFeatures => Set<ResFeature>();
    public DbSet<ResOrderItem> ResOrderItems => Set<ResOrderItem>();
    public DbSet<ResOrder> ResOrders => Set<ResOrder>();
    public DbSet<ResPayment> ResPayments => Set<ResPayment>();
    public DbSet<ResPrinterMap> ResPrinterMaps => Set<ResPrinterMap>();
    public DbSet<ResPrinter> ResPrinters => Set<ResPrinter>();
    public DbSet<ResSync> ResSyncs => Set<ResSync>();
    public DbSet<ResTableGroup> ResTableGroups => Set<ResTableGroup>();
    public DbSet<ResTable> ResTables => Set<ResTable>();
    public DbSet<SaleItem> SaleItems => Set<SaleItem>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<ScaleProduct> ScaleProducts => Set<ScaleProduct>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<StockCountBatch> StockCountBatches => Set<StockCountBatch>();
    public DbSet<StockCountItem> StockCountItems => Set<StockCountItem>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<User> Users => Set<User>();
}
