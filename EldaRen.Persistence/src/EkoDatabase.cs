using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.Persistence;

/// <summary>
/// Veritabanı kurulumu, şema doğrulama, yedek ve bütünlük denetimi.
/// Güncellemelerde veriyi SİLMEZ; eksik kolonları yalnızca ekleyerek onarır.
/// </summary>
public static class EkoDatabase
{
    /// <summary>
    /// Written to the schema.version setting only when that key is absent, so an existing stored
    /// value is never replaced by this constant.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>Gerekli klasörleri açar, WAL modunda veritabanını hazırlar ve şemayı oluşturur.</summary>
    public static EkoDbContext Open()
    {
        // Folders must exist before the permission repair and before SQLite tries to create the
        // file inside the data folder.
        AppPaths.EnsureDirectories();
        // Permissions are repaired before the first connection opens, so a file left read-only for
        // the current user is fixed before SQLite touches it.
        EnsureDataAccess();
        // The context is bound to the file path alone; nothing is opened until the connection is
        // opened explicitly below.
        var ctx = new EkoDbContext(AppPaths.DatabaseFile);

        // WAL + NORMAL: yüksek eşzamanlılık, çökmeye dayanıklı.
        {
            var conn = (SqliteConnection)ctx.Database.GetDbConnection();
            // Opening a missing file creates it, so the first run starts from an empty database.
            conn.Open();
            using var pragma = conn.CreateCommand();
            // busy_timeout: VACUUM (yedek) ile veri yazımı arasındaki anlık kilitlerde beklesin.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL;";
            // busy_timeout is in milliseconds: a writer waits up to five seconds for a lock held
            // by another connection before failing with a busy error.
            pragma.ExecuteNonQuery();
        }

        // EnsureCreated builds the full EF model only when the database has no tables; on an
        // existing file it does nothing, which is why the upgrade step after it must add new
        // tables and columns itself.
        ctx.Database.EnsureCreated();
        // Must run after EnsureCreated, because several ADD COLUMN steps target tables that
        // EnsureCreated creates on a fresh file.
        EnsureSchemaUpgrades(ctx);
        // Seeding needs the upgraded schema, since the default customer row uses the CustomerType
        // column added during the upgrade.
        SeedDefaults(ctx);
        // Runs last, on the same open connection, so a read-only file is reported with an
        // actionable message instead of failing on a later write.
        ProbeWritable(conn: (SqliteConnection)ctx.Database.GetDbConnection());
        return ctx;
    }

    /// <summary>
    /// Ortak klasörlerde Users SID'ine Değiştir yetkisi verir.
    /// Böylece diğer kullanıcılarda "salt okunur" hatası oluşmaz.
    /// </summary>
    private static void EnsureDataAccess()
    {
        // Any failure in the permission repair is logged and skipped, so a user without rights to
        // change ACLs can still open the database.
        try
        {
            // Access control lists exist only on Windows; on other systems this method does
            // nothing.
            if (!OperatingSystem.IsWindows()) return;
            // Uses the well-known built-in Users group SID rather than a group name, so the rule
            // resolves the same way on localized Windows installs.
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);

            // Klasör + dosyalara Users SID Modify (alt öğelerle birlikte)
            var rule = new System.Security.AccessControl.FileSystemAccessRule(
                users,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow);

            // Each folder has its own try, so one folder that cannot be changed does not stop the
            // others from being repaired.
            foreach (var dir in new[] { AppPaths.DataDir, AppPaths.BackupDir, AppPaths.LogsDir, AppPaths.ImagesDir, AppPaths.ScaleDir })
            {
                // Failures here are swallowed without logging; only the outer catch writes to the
                // log.
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                    var di = new DirectoryInfo(dir);
                    var ds = di.GetAccessControl();
                    // Passing false keeps inheritance from the parent folder on, and the added
                    // rule's inherit flags carry Modify down to every subfolder and file created
                    // later.
                    ds.SetAccessRuleProtection(false, true);   // miras açık kalır
                    ds.AddAccessRule(rule);
                    di.SetAccessControl(ds);
                }
                catch { }
            }
            // DB dosyalarının üzerinde Users SID Modify
            foreach (var f in new[] { "eldaren.db", "eldaren.db-wal", "eldaren.db-shm" })
            {
                // The three names cover the main file and SQLite's WAL and shared-memory side
                // files; the side files exist only while WAL is in use, so missing ones are
                // skipped.
                var fi = new FileInfo(Path.Combine(AppPaths.DataDir, f));
                if (!fi.Exists) continue;
                // Clearing the read-only attribute matters separately from the ACL, because SQLite
                // cannot write a file marked read-only even when the ACL allows it.
                if (fi.IsReadOnly) fi.IsReadOnly = false;
                var fs = fi.GetAccessControl();
                fs.SetAccessRuleProtection(false, true);
                // A file cannot have children, so this rule is added without inheritance flags,
                // unlike the folder rule.
                fs.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    users,
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.AccessControlType.Allow));
                fi.SetAccessControl(fs);
            }
        }
        catch (Exception ex)
        {
            // An exception in the file loop ends it early, so later files in the list are left
            // unrepaired; only the message is logged.
            FileLogger.Write("Database", "acl", "İzin onarımı atlandı: " + ex.Message);
        }
    }

    /// <summary>Şema/migration için: tabloya geçici yazmayı dene. Salt okunursa anlamlı hata.</summary>
    private static void ProbeWritable(SqliteConnection conn)
    {
        // Any error other than a read-only one propagates unchanged out of Open.
        try
        {
            using var cmd = conn.CreateCommand();
            // SAVEPOINT outside a transaction starts one, and ROLLBACK undoes all of it, so the
            // probe table is never kept; a read-only file fails at the CREATE step.
            cmd.CommandText = "SAVEPOINT eko_w; CREATE TABLE IF NOT EXISTS \"__eko_writetest\" (id INTEGER); ROLLBACK;";
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex.Message.Contains("readonly", StringComparison.OrdinalIgnoreCase))
        {
            // The filter matches the word "readonly" anywhere in the message text,
            // case-insensitive, so the original exception stays attached as the inner exception
            // for diagnosis.
            throw new InvalidOperationException(
                "Veri dosyasına yazılamıyor. Programı bir kez yönetici olarak çalıştırın " +
                "(izinler otomatik düzeltilir), ardından normal şekilde açın.", ex);
        }
    }

    /// <summary>Bilinen sütunlar eksikse ekler — mevcut kayıtları ASLA silmez.</summary>
    private static void EnsureSchemaUpgrades(EkoDbContext ctx)
    {
        // Tablo oluşturma DDL'leri idempotent (IF NOT EXISTS) — farklı/migration'sız
        // bir kurulumdaki veritabanı da güncellemeyle tüm yeni tabloları anında alır.
        using (var createCmd = ((SqliteConnection)ctx.Database.GetDbConnection()).CreateCommand())
        {
            // Every statement uses IF NOT EXISTS, so running this batch against a database that
            // already has some or all of these tables and indexes leaves existing data untouched;
            // column types follow the EF SQLite mapping, with decimal amounts stored as TEXT.
            createCmd.CommandText =
            "CREATE TABLE IF NOT EXISTS \"Users\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_Users\" PRIMARY KEY AUTOINCREMENT,\n    \"Username\" TEXT NOT NULL,\n    \"DisplayName\" TEXT NOT NULL,\n    \"PasswordHash\" TEXT NOT NULL,\n    \"Role\" TEXT NOT NULL,\n    \"IsActive\" INTEGER NOT NULL,\n    \"CreatedAt\" TEXT NOT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Users_Username\" ON \"Users\" (\"Username\");" +
            "            CREATE TABLE IF NOT EXISTS \"ProductPriceHistory\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ProductPriceHistory\" PRIMARY KEY AUTOINCREMENT,\n    \"ProductId\" INTEGER NOT NULL,\n    \"OccurredAt\" TEXT NOT NULL,\n    \"BuyPrice\" TEXT NOT NULL,\n    \"SalePrice\" TEXT NOT NULL,\n    \"Source\" TEXT NOT NULL,\n    \"ReferenceType\" TEXT NULL,\n    \"ReferenceId\" INTEGER NULL,\n    \"Username\" TEXT NULL,\n    CONSTRAINT \"FK_ProductPriceHistory_Products_ProductId\" FOREIGN KEY (\"ProductId\") REFERENCES \"Products\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ProductPriceHistory_ProductId\" ON \"ProductPriceHistory\" (\"ProductId\");\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ProductPriceHistory_OccurredAt\" ON \"ProductPriceHistory\" (\"OccurredAt\");\n" +
            "CREATE TABLE IF NOT EXISTS \"QuickGroups\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_QuickGroups\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS \"QuickGroupItems\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_QuickGroupItems\" PRIMARY KEY AUTOINCREMENT,\n    \"GroupId\" INTEGER NOT NULL,\n    \"ProductId\" INTEGER NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"ButtonColor\" TEXT NULL,\n    CONSTRAINT \"FK_QuickGroupItems_QuickGroups_GroupId\" FOREIGN KEY (\"GroupId\") REFERENCES \"QuickGroups\" (\"Id\") ON DELETE CASCADE,\n    CONSTRAINT \"FK_QuickGroupItems_Products_ProductId\" FOREIGN KEY (\"ProductId\") REFERENCES \"Products\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_QuickGroupItems_GroupId\" ON \"QuickGroupItems\" (\"GroupId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"StockCounts\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_StockCounts\" PRIMARY KEY AUTOINCREMENT,\n    \"CountNumber\" TEXT NOT NULL,\n    \"OccurredAt\" TEXT NOT NULL,\n    \"Status\" TEXT NOT NULL,\n    \"Description\" TEXT NULL,\n    \"CreatedBy\" TEXT NULL,\n    \"FinalizedAt\" TEXT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_StockCounts_CountNumber\" ON \"StockCounts\" (\"CountNumber\");\n" +
            "CREATE TABLE IF NOT EXISTS \"StockCountItems\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_StockCountItems\" PRIMARY KEY AUTOINCREMENT,\n    \"CountId\" INTEGER NOT NULL,\n    \"ProductId\" INTEGER NOT NULL,\n    \"ProductCode\" TEXT NOT NULL,\n    \"ProductName\" TEXT NOT NULL,\n    \"OnHandQuantity\" TEXT NOT NULL,\n    \"CountedQuantity\" TEXT NOT NULL,\n    CONSTRAINT \"FK_StockCountItems_StockCounts_CountId\" FOREIGN KEY (\"CountId\") REFERENCES \"StockCounts\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_StockCountItems_CountId\" ON \"StockCountItems\" (\"CountId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"DayEnds\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_DayEnds\" PRIMARY KEY AUTOINCREMENT,\n    \"Day\" TEXT NOT NULL,\n    \"CreatedAt\" TEXT NOT NULL,\n    \"CreatedBy\" TEXT NULL,\n    \"SaleCount\" INTEGER NOT NULL,\n    \"CancelledCount\" INTEGER NOT NULL,\n    \"GrossTotal\" TEXT NOT NULL,\n    \"DiscountTotal\" TEXT NOT NULL,\n    \"TaxTotal\" TEXT NOT NULL,\n    \"GrandTotal\" TEXT NOT NULL,\n    \"CashTotal\" TEXT NOT NULL,\n    \"CardTotal\" TEXT NOT NULL,\n    \"OtherTotal\" TEXT NOT NULL,\n    \"CreditTotal\" TEXT NOT NULL,\n    \"ChangeTotal\" TEXT NOT NULL,\n    \"CancelledTotal\" TEXT NOT NULL,\n    \"ReturnCount\" INTEGER NOT NULL DEFAULT 0,\n    \"ReturnTotal\" TEXT NOT NULL DEFAULT '0',\n    \"ZStatus\" TEXT NULL,\n    \"ZTakenAt\" TEXT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_DayEnds_Day\" ON \"DayEnds\" (\"Day\");\n" +
            "CREATE TABLE IF NOT EXISTS \"StockCountBatches\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_StockCountBatches\" PRIMARY KEY AUTOINCREMENT,\n    \"BatchNumber\" TEXT NOT NULL,\n    \"FinalizedAt\" TEXT NOT NULL,\n    \"Username\" TEXT NULL,\n    \"CountNumbers\" TEXT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_StockCountBatches_BatchNumber\" ON \"StockCountBatches\" (\"BatchNumber\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResAreas\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResAreas\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"IsActive\" INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS \"ResTableGroups\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResTableGroups\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"Color\" TEXT NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"IsActive\" INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS \"ResTables\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResTables\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"Code\" TEXT NOT NULL,\n    \"AreaId\" INTEGER NOT NULL,\n    \"GroupId\" INTEGER NULL,\n    \"Capacity\" INTEGER NOT NULL,\n    \"Status\" TEXT NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"IsActive\" INTEGER NOT NULL);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResTables_AreaId\" ON \"ResTables\" (\"AreaId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResOrders\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResOrders\" PRIMARY KEY AUTOINCREMENT,\n    \"TableId\" INTEGER NOT NULL,\n    \"OrderNo\" TEXT NOT NULL,\n    \"Status\" TEXT NOT NULL,\n    \"OpenedAt\" TEXT NOT NULL,\n    \"ClosedAt\" TEXT NULL,\n    \"WaiterId\" INTEGER NULL,\n    \"WaiterName\" TEXT NULL,\n    \"GrandTotal\" TEXT NOT NULL,\n    \"PaidTotal\" TEXT NOT NULL,\n    \"SaleId\" INTEGER NULL,\n    \"Version\" INTEGER NOT NULL,\n    CONSTRAINT \"FK_ResOrders_ResTables_TableId\" FOREIGN KEY (\"TableId\") REFERENCES \"ResTables\" (\"Id\") ON DELETE RESTRICT);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResOrders_TableId\" ON \"ResOrders\" (\"TableId\");\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_ResOrders_OrderNo\" ON \"ResOrders\" (\"OrderNo\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResOrderItems\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResOrderItems\" PRIMARY KEY AUTOINCREMENT,\n    \"OrderId\" INTEGER NOT NULL,\n    \"ProductId\" INTEGER NULL,\n    \"ProductName\" TEXT NOT NULL,\n    \"Quantity\" TEXT NOT NULL,\n    \"UnitPrice\" TEXT NOT NULL,\n    \"LineTotal\" TEXT NOT NULL,\n    \"Note\" TEXT NULL,\n    \"PaidQuantity\" TEXT NOT NULL,\n    CONSTRAINT \"FK_ResOrderItems_ResOrders_OrderId\" FOREIGN KEY (\"OrderId\") REFERENCES \"ResOrders\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResOrderItems_OrderId\" ON \"ResOrderItems\" (\"OrderId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResPayments\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResPayments\" PRIMARY KEY AUTOINCREMENT,\n    \"OrderId\" INTEGER NOT NULL,\n    \"Method\" TEXT NOT NULL,\n    \"Amount\" TEXT NOT NULL,\n    \"OccurredAt\" TEXT NOT NULL,\n    \"Username\" TEXT NULL,\n    CONSTRAINT \"FK_ResPayments_ResOrders_OrderId\" FOREIGN KEY (\"OrderId\") REFERENCES \"ResOrders\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResPayments_OrderId\" ON \"ResPayments\" (\"OrderId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResActivities\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResActivities\" PRIMARY KEY AUTOINCREMENT,\n    \"TableId\" INTEGER NULL,\n    \"OrderId\" INTEGER NULL,\n    \"UserId\" INTEGER NULL,\n    \"Username\" TEXT NULL,\n    \"Action\" TEXT NOT NULL,\n    \"Detail\" TEXT NULL,\n    \"OccurredAt\" TEXT NOT NULL);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResActivities_OrderId\" ON \"ResActivities\" (\"OrderId\");\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_ResActivities_OccurredAt\" ON \"ResActivities\" (\"OccurredAt\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResSyncs\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResSyncs\" PRIMARY KEY AUTOINCREMENT,\n    \"TransactionId\" TEXT NOT NULL,\n    \"DeviceId\" TEXT NULL,\n    \"Username\" TEXT NULL,\n    \"Type\" TEXT NOT NULL,\n    \"Status\" TEXT NOT NULL,\n    \"Error\" TEXT NULL,\n    \"OccurredAt\" TEXT NOT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_ResSyncs_TransactionId\" ON \"ResSyncs\" (\"TransactionId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"ResFeatures\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResFeatures\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"SortOrder\" INTEGER NOT NULL,\n    \"IsActive\" INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS \"ResPrinters\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResPrinters\" PRIMARY KEY AUTOINCREMENT,\n    \"Name\" TEXT NOT NULL,\n    \"PrinterName\" TEXT NOT NULL,\n    \"IsActive\" INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS \"ResPrinterMaps\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ResPrinterMaps\" PRIMARY KEY AUTOINCREMENT,\n    \"ProductId\" INTEGER NOT NULL,\n    \"PrinterId\" INTEGER NOT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_ResPrinterMaps_ProductId\" ON \"ResPrinterMaps\" (\"ProductId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"CustomerLimitVouchers\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_CustomerLimitVouchers\" PRIMARY KEY AUTOINCREMENT,\n    \"VoucherNo\" TEXT NOT NULL,\n    \"OccurredAt\" TEXT NOT NULL,\n    \"Username\" TEXT NULL,\n    \"TotalAmount\" TEXT NOT NULL,\n    \"Note\" TEXT NULL);\n" +
            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_CustomerLimitVouchers_VoucherNo\" ON \"CustomerLimitVouchers\" (\"VoucherNo\");\n" +
            "CREATE TABLE IF NOT EXISTS \"CustomerLimitItems\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_CustomerLimitItems\" PRIMARY KEY AUTOINCREMENT,\n    \"VoucherId\" INTEGER NOT NULL,\n    \"CustomerId\" INTEGER NOT NULL,\n    \"CustomerName\" TEXT NOT NULL,\n    \"Amount\" TEXT NOT NULL,\n    CONSTRAINT \"FK_CustomerLimitItems_CustomerLimitVouchers_VoucherId\" FOREIGN KEY (\"VoucherId\") REFERENCES \"CustomerLimitVouchers\" (\"Id\") ON DELETE CASCADE);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_CustomerLimitItems_VoucherId\" ON \"CustomerLimitItems\" (\"VoucherId\");\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_CustomerLimitItems_CustomerId\" ON \"CustomerLimitItems\" (\"CustomerId\");\n" +
            "CREATE TABLE IF NOT EXISTS \"CustomerLimitMoves\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_CustomerLimitMoves\" PRIMARY KEY AUTOINCREMENT,\n    \"CustomerId\" INTEGER NOT NULL,\n    \"OccurredAt\" TEXT NOT NULL,\n    \"Kind\" TEXT NOT NULL,\n    \"Amount\" TEXT NOT NULL,\n    \"ReferenceType\" TEXT NOT NULL,\n    \"ReferenceNo\" TEXT NULL,\n    \"Description\" TEXT NULL,\n    CONSTRAINT \"FK_CustomerLimitMoves_Customers_CustomerId\" FOREIGN KEY (\"CustomerId\") REFERENCES \"Customers\" (\"Id\") ON DELETE RESTRICT);\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_CustomerLimitMoves_CustomerId\" ON \"CustomerLimitMoves\" (\"CustomerId\");\n" +
            "CREATE INDEX IF NOT EXISTS \"IX_CustomerLimitMoves_OccurredAt\" ON \"CustomerLimitMoves\" (\"OccurredAt\");";
            // The whole batch runs as one command; an error in any statement stops the ones after
            // it.
            createCmd.ExecuteNonQuery();
        }
        // SQLite cannot add a NOT NULL column without a non-null default, which is why each NOT
        // NULL column added here carries a DEFAULT that fills existing rows.
        EnsureColumn(ctx, "Products", "AverageCost", "TEXT NOT NULL DEFAULT '0'");
        // Ürün grup/terazi/etiket alanları
        EnsureColumn(ctx, "Products", "MainGroup", "TEXT NULL");
        EnsureColumn(ctx, "Products", "SubGroup", "TEXT NULL");
        EnsureColumn(ctx, "Products", "SpecialCode1", "TEXT NULL");
        EnsureColumn(ctx, "Products", "SpecialCode2", "TEXT NULL");
        EnsureColumn(ctx, "Products", "SpecialCode3", "TEXT NULL");
        EnsureColumn(ctx, "Products", "ImagePath", "TEXT NULL");
        EnsureColumn(ctx, "Products", "WeightGrams", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(ctx, "Products", "IsLocalProduction", "INTEGER NOT NULL DEFAULT 0");
        // These ResOrderItems and ResPayments columns only come into play for tables created
        // earlier without them; tables created by the batch above get them added right away on the
        // same run.
        EnsureColumn(ctx, "ResOrderItems", "SentToKitchen", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(ctx, "ResOrderItems", "IsSold", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(ctx, "ResOrderItems", "FiscalQuantity", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(ctx, "ResPayments", "FiscalDocNo", "TEXT NULL");
        EnsureColumn(ctx, "ResOrderItems", "SoldQuantity", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(ctx, "ResPayments", "SaleId", "INTEGER NULL");
        // If a named table does not exist at all, its table_info returns no rows and the ALTER
        // fails, so the exception propagates out of Open.
        EnsureColumn(ctx, "SaleItems", "UnitCost", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(ctx, "InvoiceItems", "UnitCost", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(ctx, "StockMovements", "UnitCost", "TEXT NOT NULL DEFAULT '0'");
        // Addon paketleri (OKC/EkoRes/Garson)
        EnsureColumn(ctx, "LicenseCache", "OkcActive", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(ctx, "LicenseCache", "OkcExpiresAt", "TEXT NULL");
        EnsureColumn(ctx, "LicenseCache", "EkoresActive", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(ctx, "LicenseCache", "EkoresExpiresAt", "TEXT NULL");
        EnsureColumn(ctx, "LicenseCache", "GarsonActive", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(ctx, "LicenseCache", "GarsonExpiresAt", "TEXT NULL");
        EnsureColumn(ctx, "Sales", "FiscalDocumentNo", "TEXT NULL");
        // Kullanıcı yetkileri + profil alanları
        EnsureColumn(ctx, "Users", "Permissions", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(ctx, "Users", "Phone", "TEXT NULL");
        EnsureColumn(ctx, "Users", "IdentityNumber", "TEXT NULL");
        // Sayım gerçekleştirme partileri
        EnsureColumn(ctx, "StockCounts", "BatchId", "INTEGER NULL");
        // Gün Sonu: iade kolonları
        EnsureColumn(ctx, "DayEnds", "ReturnCount", "INTEGER NOT NULL DEFAULT 0");
        // DayEnds created by the batch above already has both return columns, so these two calls
        // only affect tables created before those columns existed.
        EnsureColumn(ctx, "DayEnds", "ReturnTotal", "TEXT NOT NULL DEFAULT '0'");
        // Cari limit sistemi: cari tipi, kart no, limit bakiyesi
        EnsureColumn(ctx, "Customers", "CustomerType", "TEXT NOT NULL DEFAULT 'MUSTERI'");
        // CardNo is added before the index below is created, because the index refers to this
        // column.
        EnsureColumn(ctx, "Customers", "CardNo", "TEXT NULL");
        EnsureColumn(ctx, "Customers", "LimitBalance", "TEXT NOT NULL DEFAULT '0'");
        // Kart no eşsiz — partial; mevcut (boş/NULL) kayıtlarla çakışmaz
        EnsureCardNoIndex(ctx);
    }

    /// <summary>Cari kart no'su için benzersiz indeks (partial WHERE). Mevcut olanı atla.</summary>
    private static void EnsureCardNoIndex(EkoDbContext ctx)
    {
        // Runs after CardNo has been added in EnsureSchemaUpgrades; creating the index earlier on
        // an old Customers table would fail on the missing column.
        using var cmd = ((SqliteConnection)ctx.Database.GetDbConnection()).CreateCommand();
        // The WHERE clause leaves NULL and empty card numbers out of the index, so many customers
        // can have no card while each non-empty number must be unique; if existing rows already
        // share a non-empty number, creating the index fails.
        cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Customers_CardNo\"\n" +
                          "ON \"Customers\" (\"CardNo\") WHERE \"CardNo\" IS NOT NULL AND \"CardNo\" <> '';";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds one column only when the table lacks it; table, column and ddl are inserted as-is into
    /// the SQL text, and callers here pass only literal names.
    /// </summary>
    private static void EnsureColumn(EkoDbContext ctx, string table, string column, string ddl)
    {
        var conn = (SqliteConnection)ctx.Database.GetDbConnection();
        using (var cmd = conn.CreateCommand())
        {
            // table_info returns one row per existing column, with its name in the name field.
            cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
            using var r = cmd.ExecuteReader();
            // The comparison ignores case, matching SQLite's own case-insensitive column names, so
            // "cardno" counts as CardNo already being there.
            while (r.Read())
                if (string.Equals(Convert.ToString(r["name"]), column, StringComparison.OrdinalIgnoreCase))
                    return;
        }
        using var add = conn.CreateCommand();
        // Reached only when no row matched; for example, calling for Users.Phone on a table
        // without it issues ALTER TABLE "Users" ADD COLUMN "Phone" TEXT NULL.
        add.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {ddl};";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Every seed is guarded by an existence check, so repeated runs add only what is missing and
    /// never overwrite values a user has changed.
    /// </summary>
    private static void SeedDefaults(EkoDbContext ctx)
    {
        // Each Any call queries the database, not the pending additions, which works because every
        // key checked here is distinct.
        if (!ctx.Settings.Any(s => s.Key == "schema.version"))
            ctx.Settings.Add(new AppSetting { Key = "schema.version", Value = SchemaVersion.ToString() });

        // Units are seeded as a set only when the table is completely empty; a database with even
        // one unit gets none of these.
        if (!ctx.Units.Any())
        {
            ctx.Units.AddRange(
                new Unit { Code = "ADET", Name = "Adet", Symbol = "ad", AllowsFraction = false },
                new Unit { Code = "KG", Name = "Kilogram", Symbol = "kg", AllowsFraction = true, DecimalPlaces = 3 },
                new Unit { Code = "GR", Name = "Gram", Symbol = "g", AllowsFraction = true },
                new Unit { Code = "LT", Name = "Litre", Symbol = "lt", AllowsFraction = true, DecimalPlaces = 3 },
                new Unit { Code = "PAKET", Name = "Paket", Symbol = "pk", AllowsFraction = false }
            );
        }

        // Stored as one comma-separated string; the parsing is left to whoever reads the setting.
        if (!ctx.Settings.Any(s => s.Key == "tax.rates"))
            ctx.Settings.Add(new AppSetting { Key = "tax.rates", Value = "0,1,10,20" });

        if (!ctx.Settings.Any(s => s.Key == "payment.types"))
            ctx.Settings.Add(new AppSetting { Key = "payment.types", Value = "CASH,KART,VERESIYE" });

        // Pairs of key and initial value; for example, an existing scale.port of COM3 is kept and
        // only an absent key gets COM1.
        var defaults = new[]
        {
            ("shop.name", ""), ("shop.address", ""), ("shop.phone", ""), ("shop.tax_office", ""),
            ("shop.tax_number", ""), ("printer.receipt", ""), ("printer.a4", ""), ("printer.label", ""),
            ("scale.connection", "SERIAL"), ("scale.port", "COM1"), ("scale.baud", "9600"),
            ("license.identity_no", ""), ("stock.allow_negative", "1"), ("stock.warn_on_zero", "0"),
            ("counter.receipt", "0"), ("pos.terminal_no", "1"),
            ("backup.auto_days", "7"), ("backup.last_auto", ""),
            ("receipt.type", "FISCAL"),
            ("garson.api_enabled", "1"), ("garson.api_port", "5288")
        };
        // The tuple pattern splits each pair into the key to check and the value to insert.
        foreach (var (key, val) in defaults)
            if (!ctx.Settings.Any(s => s.Key == key))
                ctx.Settings.Add(new AppSetting { Key = key, Value = val });

        // Checks by code only, so a customer 0001 renamed by the user is left as is.
        if (!ctx.Customers.Any(c => c.Code == "0001"))
            ctx.Customers.Add(new Customer { Code = "0001", Name = "Perakende Satış", CustomerType = "MUSTERI", IsActive = true });

        // One SaveChanges commits every seeded row together; on a fully seeded database it has
        // nothing to write.
        ctx.SaveChanges();
    }

    /// <summary>PRAGMA integrity_check sonucu. "ok" dönmelidir.</summary>
    public static string IntegrityCheck()
    {
        // Goes through Open, so the check also runs permission repair, schema upgrade and seeding
        // first.
        using var ctx = Open();
        using var cmd = ((SqliteConnection)ctx.Database.GetDbConnection()).CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns a single "ok" row on success or one row per problem;
        // ExecuteScalar reads only the first row, so only the first problem is returned.
        return Convert.ToString(cmd.ExecuteScalar()) ?? "bilinmiyor";
    }

    /// <summary>Veritabanını yedekler. Yedek yolunu döndürür.</summary>
    public static string Backup()
    {
        AppPaths.EnsureDirectories();
        // Local time to the second; a second backup within the same second targets an existing
        // file, which VACUUM INTO rejects.
        var file = $"eldaren-{DateTime.Now:yyyyMMdd-HHmmss}.db";
        var dest = Path.Combine(AppPaths.BackupDir, file);
        using var ctx = Open();
        using var cmd = ((SqliteConnection)ctx.Database.GetDbConnection()).CreateCommand();
        // TRUNCATE copies all WAL frames into the main file and empties the WAL before the copy is
        // made.
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
        // VACUUM INTO writes a compacted copy from a consistent read of the database; single
        // quotes in the path are doubled for the SQL string literal, so a folder named A'B becomes
        // A''B.
        cmd.CommandText = $"VACUUM INTO '{dest.Replace("'", "''")}';";
        cmd.ExecuteNonQuery();
        // The log entry is written only after both commands succeed; any failure throws before it.
        FileLogger.Write("Database", "backup", $"Yedek alındı: {dest}");
        return dest;
    }

    /// <summary>Açılışta sessiz yedek — program açıldığında eski olduysa alınır (settings.backup.auto_days gün, 0=kapalı).</summary>
    public static void AutoBackupIfDue()
    {
        // Everything is inside one catch that only logs, so a failed automatic backup never stops
        // the program from starting.
        try
        {
            AppPaths.EnsureDirectories();
            using var ctx = Open();
            // A missing, non-numeric, zero or negative auto_days disables automatic backup.
            if (!int.TryParse(ctx.Settings.Find("backup.auto_days")?.Value, out var days) || days <= 0) return;
            // If the last-backup time is missing or unparsable, the backup is treated as due; for
            // example with auto_days 7, a backup three days old skips and one eight days old runs.
            if (DateTime.TryParse(ctx.Settings.Find("backup.last_auto")?.Value, out var last))
                if ((DateTime.Now - last).TotalDays < days) return;
            // Backup opens its own context and connection, separate from ctx here.
            var dest = Backup();
            var rec = ctx.Settings.Find("backup.last_auto");
            // The time is stored in round-trip "o" format, which DateTime.TryParse reads back on
            // the next start.
            if (rec == null) ctx.Settings.Add(new AppSetting { Key = "backup.last_auto", Value = DateTime.Now.ToString("o") });
            else rec.Value = DateTime.Now.ToString("o");
            // Saved only after Backup returned, so a failed backup does not move the schedule
            // forward and is retried at the next start.
            ctx.SaveChanges();
            FileLogger.Write("Database", "auto-backup", "Otomatik yedek: " + dest);
        }
        catch (Exception ex)
        {
            // Only the message is logged; the exception is not rethrown.
            FileLogger.Write("Database", "auto-backup-error", ex.Message);
        }
    }

    /// <summary>Yedekten geri yükleme. Mevcut veritabanı önce acil durum yedeğine kopyalanır.</summary>
    public static void Restore(string backupFile)
    {
        // Checked before anything is changed, so a wrong path leaves the current database
        // untouched.
        if (!File.Exists(backupFile))
            throw new FileNotFoundException("Yedek dosyası bulunamadı.", backupFile);
        AppPaths.EnsureDirectories();
        // The emergency name carries the current time to the second and is computed even when no
        // database file exists, in which case it is only named in the final log line.
        var emergency = Path.Combine(AppPaths.BackupDir, $"eldaren-onarim-oncesi-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        if (File.Exists(AppPaths.DatabaseFile))
        {
            // WAL'daki son kayıtlar önce ana dosyaya işlenir: acil durum kopyası eksiksiz olur ve açık
            // bağlantılar kapanırken eski sayfaları geri yüklenen dosyanın üstüne yazamaz. Bozuk bir
            // dosya bunu yapamaz; geri yükleme yine de sürer.
            try
            {
                // A fresh context is used here instead of Open, so no schema upgrade or seeding is
                // written into the file just before it is replaced.
                using var ctx = new EkoDbContext(AppPaths.DatabaseFile);
                ctx.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch (SqliteException ex)
            {
                FileLogger.Write("Database", "restore-checkpoint", ex.Message);
            }
            // overwrite: true replaces an emergency copy of the same name made within the same
            // second.
            File.Copy(AppPaths.DatabaseFile, emergency, overwrite: true);
        }
        // Pooled connections keep the database file open; clearing the pools lets File.Copy
        // replace it.
        SqliteConnection.ClearAllPools();
        // Tutamaç sızıntısı/kilitleme: çalışan tüm bağlantıları bırak, dosyayı serbest bırak
        GC.Collect();
        // The emergency copy above is taken before this overwrite, so a restore from a bad backup
        // file can still be undone by hand from that copy. A readable file is overwritten through
        // SQLite's backup under its locks, so frames that another connection still holds in the
        // -wal file are not replayed onto the restored data; a file SQLite cannot read is copied over.
        try
        {
            // The backup file is opened read-only and without pooling, so both handles are
            // released as soon as the using block ends.
            using var source = new SqliteConnection($"Data Source={backupFile};Mode=ReadOnly;Pooling=False");
            // The target connection uses the default create mode, so a missing database file is
            // created before the restore writes into it.
            using var target = new SqliteConnection($"Data Source={AppPaths.DatabaseFile};Pooling=False");
            source.Open();
            target.Open();
            // BackupDatabase copies every page of the source into the target, replacing its whole
            // content.
            source.BackupDatabase(target);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is SQLitePCL.raw.SQLITE_NOTADB or SQLitePCL.raw.SQLITE_CORRUPT)
        {
            // Only the "not a database" and "corrupt" error codes fall back to a raw file copy;
            // every other SQLite error propagates to the caller.
            File.Copy(backupFile, AppPaths.DatabaseFile, overwrite: true);
        }
        // Logs both the restored file and the emergency copy's path, so the previous state can be
        // found by hand.
        FileLogger.Write("Database", "restore", $"Geri yüklendi: {backupFile} (önceki: {emergency})");
    }
}
