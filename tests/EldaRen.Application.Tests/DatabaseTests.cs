/*
 * Checks opening, upgrading, backup and restore of the SQLite file at AppPaths.DatabaseFile, using
 * the Db context from the DbTest base. The first test expects seed rows exactly once. The second
 * builds an older-schema file by hand and expects Open to add the missing columns and tables while
 * keeping the existing rows. The third expects only one automatic backup when it is due, and
 * expects Restore to bring back the backed-up rows while another connection holds an open read.
 */
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using Microsoft.EntityFrameworkCore;
using EldaRen.TestSupport;
using Xunit;

namespace EldaRen.Application.Tests;

public class DatabaseTests : DbTest
{
    [Fact]
    public void OpenCreatesFileAndSeedsUnitsSettingsAndWalkInCustomer()
    {
        Assert.True(File.Exists(AppPaths.DatabaseFile));
        // Sorting makes the check independent of insertion order.
        Assert.Equal(new[] { "ADET", "GR", "KG", "LT", "PAKET" }, Db.Units.Select(u => u.Code).OrderBy(c => c).ToArray());
        Assert.Equal("0,1,10,20", Db.Settings.Find("tax.rates")!.Value);
        Assert.Equal("5288", Db.Settings.Find("garson.api_port")!.Value);
        Assert.Equal("Perakende Satış", Db.Customers.Single(c => c.Code == "0001").Name);
        Assert.Equal("ok", EkoDatabase.IntegrityCheck());

        // A second open seeds nothing twice.
        using (EkoDatabase.Open()) { }
        // Still exactly five units and one customer after the extra Open.
        Assert.Equal(5, Db.Units.Count());
        Assert.Equal(1, Db.Customers.Count());
    }

    [Fact]
    public void OpenUpgradesAnOlderFileWithoutLosingRows()
    {
        // A GUID-named data folder gives this test a fresh database file to build by hand.
        Environment.SetEnvironmentVariable("ELDAREN_DATA_DIR", Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N")));
        AppPaths.EnsureDirectories();
        // An older file: columns added by EnsureColumn are missing and some tables do not exist yet.
        using (var old = new EkoDbContext(AppPaths.DatabaseFile))
        {
            // The current schema is created first; the SQL below then removes parts of it to
            // imitate an older file.
            old.Database.EnsureCreated();
            // Decimal values are written as text, the form EF Core's SQLite provider stores them
            // in.
            old.Database.ExecuteSqlRaw(
                "ALTER TABLE Products DROP COLUMN AverageCost; ALTER TABLE Products DROP COLUMN MainGroup; " +
                "ALTER TABLE Customers DROP COLUMN CustomerType; ALTER TABLE Customers DROP COLUMN LimitBalance; " +
                "ALTER TABLE Users DROP COLUMN Permissions; DROP TABLE DayEnds; DROP TABLE ResOrderItems; DROP TABLE ResOrders; " +
                "INSERT INTO Products (Code, Name, ShortName, UnitCode, TaxRate, BuyPrice, SalePrice, StockQuantity, MinStock, MaxStock, " +
                " IsActive, WeightGrams, IsLocalProduction, IsScaleProduct, IsWeighted, Version) " +
                "VALUES ('ESKI', 'Eski Ürün', 'Eski', 'ADET', '20', '5', '10', '7', '0', '0', 1, '0', 0, 0, 0, 0);" +
                "INSERT INTO Customers (Code, Name, Balance, CreditLimit, IsActive, Version) VALUES ('0001', 'Eski Perakende', '12.5', '0', 1, 3);" +
                "INSERT INTO Users (Username, DisplayName, PasswordHash, Role, IsActive, CreatedAt) VALUES ('eski', 'Eski', 'x', 'CASHIER', 1, '2020-01-01');");
        }

        using var db = EkoDatabase.Open();
        var p = db.Products.Single();
        // The old row keeps its values, while the added AverageCost column reads 0 and MainGroup
        // reads null.
        Assert.Equal(("ESKI", 7m, 0m, (string?)null), (p.Code, p.StockQuantity, p.AverageCost, p.MainGroup));
        var c = db.Customers.Single();
        // Single also shows that no second customer coded 0001 was seeded over the existing one.
        Assert.Equal(("Eski Perakende", 12.5m, "MUSTERI", 0m), (c.Name, c.Balance, c.CustomerType, c.LimitBalance));
        // The added Permissions column reads as empty for existing users.
        Assert.Equal("", db.Users.Single().Permissions);
        // The dropped tables come back empty.
        Assert.Equal(0, db.DayEnds.Count());
        Assert.Empty(db.ResOrders);
        Assert.Equal("ok", EkoDatabase.IntegrityCheck());
    }

    [Fact]
    public void AutoBackupIsTakenWhenDueAndRestoreBringsItBack()
    {
        Db.Categories.Add(new Category { Code = "A", Name = "Önce" });
        Db.SaveChanges();

        EkoDatabase.AutoBackupIfDue();
        // The second call finds the backup not yet due again, so exactly one file exists.
        EkoDatabase.AutoBackupIfDue();
        var backup = Assert.Single(Directory.GetFiles(AppPaths.BackupDir));
        // AsNoTracking reads the setting from the file rather than from an entity the context
        // already tracks.
        Assert.True(DateTime.TryParse(Db.Settings.AsNoTracking().Single(s => s.Key == "backup.last_auto").Value, out _));

        // Another program (the waiter API) still reads the file, so the row written after its read
        // began stays in the -wal file through the restore.
        var other = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={AppPaths.DatabaseFile};Pooling=False");
        other.Open();
        using (var read = other.CreateCommand())
        {
            // The read transaction is never committed; it stays open until the connection is
            // disposed after the restore.
            read.CommandText = "BEGIN; SELECT COUNT(*) FROM Categories;";
            read.ExecuteScalar();
        }
        // Row B is written after the backup and must not survive the restore.
        Db.Categories.Add(new Category { Code = "B", Name = "Sonra" });
        Db.SaveChanges();
        EkoDatabase.Restore(backup);
        other.Dispose();
        // The program shuts down after a restore; its open context goes with it.
        Db.Dispose();

        using var db = EkoDatabase.Open();
        Assert.Equal(new[] { "A" }, db.Categories.Select(c => c.Code).ToArray());
        // Restore also keeps a copy of the file as it was before restoring.
        Assert.Contains(Directory.GetFiles(AppPaths.BackupDir), f => f.Contains("onarim-oncesi"));
        // Restoring from a missing backup raises FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => EkoDatabase.Restore(backup + ".yok"));
    }
}
