/*
 * An EF Core context bound to the SQLite file path given to its constructor. It exposes one DbSet
 * per table, and OnModelCreating declares keys, unique indexes, concurrency tokens and delete
 * rules. OnConfiguring builds the connection string and attaches one shared interceptor. That
 * interceptor empties the change tracker whenever a transaction rolls back, so entities added or
 * changed inside the failed transaction are not written by a later SaveChanges on the same
 * context.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using EldaRen.Core;
namespace EldaRen.Persistence;

/// <summary>
/// Tek SQLite dosyası üzerindeki EF Core bağlamı. Tablo, anahtar, indeks ve silme kuralları
/// EkoDatabase.EnsureSchemaUpgrades'in ham SQL'iyle birebir aynıdır: yeni dosyada tablolar bu
/// modelden, eski dosyada o SQL'den kurulur.
/// </summary>
public sealed class EkoDbContext : DbContext
{
    private readonly string path;

    public EkoDbContext(string path) => this.path = path;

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

    /// <summary>
    /// Passing the path through SqliteConnectionStringBuilder escapes characters such as ';' in it
    /// instead of letting them break the connection string.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlite(new SqliteConnectionStringBuilder { DataSource = path }.ToString())
               .AddInterceptors(RollbackCleaner.Instance);

    /// <summary>
    /// Geri alınan bir işlemden sonra bağlamda izlenen kayıtlar veritabanıyla uyuşmaz (ör. satış başlığı
    /// yazılıp stok hatasıyla geri alındıysa); izleyici boşaltılır ki sonraki kayıt onları yeniden yazmasın.
    /// </summary>
    private sealed class RollbackCleaner : DbTransactionInterceptor
    {
        /// <summary>
        /// One stateless instance serves every context; each event supplies its context, so no
        /// per-context state is kept.
        /// </summary>
        public static readonly RollbackCleaner Instance = new();

        /// <summary>
        /// Clear detaches every tracked entity, including ones loaded before the transaction, so
        /// callers must re-query entities they still hold after a rollback.
        /// </summary>
        public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData) =>
            eventData.Context?.ChangeTracker.Clear();

        public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            eventData.Context?.ChangeTracker.Clear();
            return Task.CompletedTask;
        }
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Stok/cari kartları: her kayıtta Version artar; eski sürümle kayıt DbUpdateConcurrencyException verir.
        b.Entity<Product>().Property(p => p.Version).IsConcurrencyToken();
        // EF adds the original Version to the WHERE clause of each update, so saving a stale copy
        // matches zero rows, which triggers the exception.
        b.Entity<Customer>().Property(c => c.Version).IsConcurrencyToken();

        // Duplicates fail in the database at SaveChanges. SQLite compares text case-sensitively by
        // default, so these indexes alone would accept both "c1" and "C1"; the tests show codes
        // being upper-cased before saving.
        b.Entity<Product>().HasIndex(p => p.Code).IsUnique();
        b.Entity<ProductBarcode>().HasIndex(x => x.Barcode).IsUnique();
        b.Entity<Category>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Unit>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Customer>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Sale>().HasIndex(x => x.ReceiptNumber).IsUnique();
        b.Entity<Invoice>().HasIndex(x => x.InvoiceNumber).IsUnique();
        // Settings are keyed by their text key rather than a numeric id, so Settings.Find takes
        // the key string.
        b.Entity<AppSetting>().HasKey(x => x.Key);
        // This entity has no DbSet property; this call alone maps it, under the table name
        // LicenseCache.
        b.Entity<LicenseCacheEntry>().ToTable("LicenseCache");

        // ---- EnsureSchemaUpgrades'te ham SQL'i olan tablolar ----
        b.Entity<User>().HasIndex(x => x.Username).IsUnique();
        // The table name is set explicitly because the DbSet property is named PriceHistory, which
        // EF would otherwise use as the table name.
        b.Entity<ProductPriceHistory>().ToTable("ProductPriceHistory").HasIndex(x => x.OccurredAt);
        b.Entity<StockCount>().HasIndex(x => x.CountNumber).IsUnique();
        b.Entity<DayEnd>().HasIndex(x => x.Day).IsUnique();
        b.Entity<StockCountBatch>().HasIndex(x => x.BatchNumber).IsUnique();
        b.Entity<ResTable>().HasIndex(x => x.AreaId);
        b.Entity<ResOrder>().HasIndex(x => x.OrderNo).IsUnique();
        // Restrict makes deleting a table that still has orders fail instead of cascading to those
        // orders; the same rule is set below for customers that have limit moves.
        b.Entity<ResOrder>().HasOne(x => x.Table).WithMany().HasForeignKey(x => x.TableId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<ResActivity>().HasIndex(x => x.OrderId);
        b.Entity<ResActivity>().HasIndex(x => x.OccurredAt);
        b.Entity<ResSync>().HasIndex(x => x.TransactionId).IsUnique();
        // Each product maps to at most one printer.
        b.Entity<ResPrinterMap>().HasIndex(x => x.ProductId).IsUnique();
        b.Entity<CustomerLimitVoucher>().HasIndex(x => x.VoucherNo).IsUnique();
        b.Entity<CustomerLimitItem>().HasIndex(x => x.CustomerId);
        b.Entity<CustomerLimitMove>().HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CustomerLimitMove>().HasIndex(x => x.OccurredAt);
    }
}
