/*
 * A base class that gives each test its own empty data folder and a context opened by
 * EkoDatabase.Open. Its helpers create products, customers and a sale service over that same
 * context. Parallel test runs are disabled because the folder is chosen through a process-wide
 * environment variable.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;
using Microsoft.Data.Sqlite;
using EldaRen.TestSupport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaRen.Application.Tests;

/// <summary>Her test, programın yaptığı gibi EkoDatabase.Open() ile dosyasız boş bir klasörden başlar.</summary>
public abstract class DbTest : IDisposable
{
    protected readonly EkoDbContext Db;

    protected DbTest()
    {
        Environment.SetEnvironmentVariable("ELDAREN_DATA_DIR", Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N")));
        Db = EkoDatabase.Open();
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled SQLite connections keep the file open; clearing them lets the folder be deleted,
        // and a failed delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(TestEnvironment.Root, recursive: true); } catch (IOException) { }
    }

    protected Task<Product> NewProductAsync(string code, decimal salePrice, decimal stock = 0m,
        decimal buyPrice = 0m, string barcode = "") =>
        new ProductService(Db).SaveAsync(new ProductEditModel
        {
            Code = code, Name = "Ürün " + code, SalePrice = salePrice, BuyPrice = buyPrice,
            StockQuantity = stock, PrimaryBarcode = barcode,
        }, "test");

    protected Task<Customer> NewCustomerAsync(string code, decimal creditLimit = 0m) =>
        new CustomerService(Db).SaveAsync(new CustomerEditModel { Code = code, Name = "Cari " + code, CreditLimit = creditLimit });

    /// <summary>
    /// A new service is built on each access, but every one shares Db, so entities returned by one
    /// service are the same tracked instances the others see.
    /// </summary>
    protected SaleService Sales => new(Db, new CustomerService(Db));
}
