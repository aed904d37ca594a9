using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>Cari kartı + para hareketi (cari ekstresi) servisleri.</summary>
public sealed class CustomerService
{
    /// <summary>
    /// Every method reads and writes through this one context. Entities loaded with FindAsync or
    /// FirstOrDefaultAsync stay tracked on it and are persisted by the next SaveChangesAsync on the
    /// same instance.
    /// </summary>
    private readonly EkoDbContext db;

    public CustomerService(EkoDbContext db) => this.db = db;

    /// <summary>Metin aramalı sayfalı liste (kod/ad/telefon/kart no).</summary>
    public async Task<PagedResult<CustomerRow>> SearchAsync(string? query, bool? activeOnly, int page,
        int pageSize, CancellationToken ct = default)
    {
        // Page numbers below 1 become 1 and page size is clamped to 10..500. A request for page 0
        // with size 5 is served as page 1 with size 10, and the returned PagedResult carries these
        // adjusted values, not the requested ones.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);

        // Results are projected into CustomerRow and not edited, so change tracking is skipped.
        var q = db.Customers.AsNoTracking().AsQueryable();
        // Both null and false mean no filter; only true limits the list to active customers.
        if (activeOnly == true) q = q.Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(query))
        {
            // The trimmed text is matched as a substring against code, name, phone and card
            // number. Phone and card number are null-checked because they are optional. Unlike the
            // card lookup below, the search text is not upper-cased here.
            var t = query.Trim();
            q = q.Where(c => c.Code.Contains(t) || c.Name.Contains(t) ||
                             (c.Phone != null && c.Phone.Contains(t)) ||
                             (c.CardNo != null && c.CardNo.Contains(t)));
        }

        // The total is counted on the filtered query before paging, so the caller can work out the
        // page count. For example, page 3 with size 50 skips 100 rows and returns rows 101–150 in
        // name order.
        var total = await q.CountAsync(ct).ConfigureAwait(false);
        var rows = await q.OrderBy(c => c.Name).Skip((page - 1) * pageSize).Take(pageSize)
            .Select(c => new CustomerRow(c.Id, c.Code, c.Name, c.Phone, c.Balance, c.CustomerType, c.IsActive, c.CardNo, c.CreditLimit, c.LimitBalance))
            .ToListAsync(ct).ConfigureAwait(false);
        return new PagedResult<CustomerRow>(rows, total, page, pageSize);
    }

    /// <summary>Tek cari kartı (yoksa null) — formu açarken.</summary>
    public Task<Customer?> GetAsync(int id, CancellationToken ct = default) =>
        db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>Kart numarasından carıyı bulur (POS kart tanıma). Pasifleri çözmez; yoksa null.</summary>
    public Task<Customer?> GetByCardNoAsync(string cardNo, CancellationToken ct = default)
    {
        // Card numbers are normalized the way SaveAsync stores them, trimmed and upper-cased, so "
        // ab12 " finds a card saved as "AB12". Null or blank input returns null without a query,
        // and inactive customers are not matched.
        var t = (cardNo ?? string.Empty).Trim().ToUpperInvariant();
        if (t.Length == 0) return Task.FromResult<Customer?>(null);
        return db.Customers.FirstOrDefaultAsync(c => c.CardNo == t && c.IsActive, ct);
    }

    /// <summary>Ekleme (Id==0) veya güncelleme. Kod/kart benzersiz olmalı, ad boş olamaz.
    /// Limit değişince LimitBalance farkı kadar kayar (sıfırın altına düşmez);
    /// her limit değişikliği limit hareketi olarak yazılır.</summary>
    public async Task<Customer> SaveAsync(CustomerEditModel m, CancellationToken ct = default)
    {
        // Code and card number are trimmed and upper-cased before the uniqueness checks, so "ab1"
        // and "AB1 " count as the same code. The normalized code and type are also written back
        // into the model.
        m.Code = (m.Code ?? string.Empty).Trim().ToUpperInvariant();
        m.Name = (m.Name ?? string.Empty).Trim();
        if (m.Code.Length == 0) throw new EkoValidationException("Cari kodu zorunludur.");
        if (m.Name.Length == 0) throw new EkoValidationException("Cari adı zorunludur.");
        // Validation runs before any database access, so a rejected model throws
        // EkoValidationException without touching the context.
        if (m.CreditLimit < 0) throw new EkoValidationException("Limit negatif olamaz.");

        var cardNo = (m.CardNo ?? string.Empty).Trim().ToUpperInvariant();
        m.CustomerType = (m.CustomerType ?? string.Empty).Trim().ToUpperInvariant();
        // Only these three type codes are accepted after normalization; an empty or differently
        // spelled type is rejected.
        if (m.CustomerType != "MUSTERI" && m.CustomerType != "SATICI" && m.CustomerType != "IKISI")
            throw new EkoValidationException("Cari tipi Müşteri, Satıcı veya ikisi olmalı.");

        Customer entity;
        if (m.Id == 0)
        {
            // A new record's code must not be used by any customer, and neither may a non-empty
            // card number. An empty card number skips the check because it is stored as null.
            if (await db.Customers.AnyAsync(c => c.Code == m.Code, ct).ConfigureAwait(false))
                throw new EkoValidationException("Bu cari kodu zaten kullanılıyor: " + m.Code);
            if (cardNo.Length > 0 && await db.Customers.AnyAsync(c => c.CardNo == cardNo, ct).ConfigureAwait(false))
                throw new EkoValidationException("Bu kart numarası zaten kullanılıyor: " + cardNo);
            // The new entity is added empty and filled by the shared assignment block below, so
            // insert and update follow the same field path.
            entity = new Customer();
            db.Customers.Add(entity);
        }
        else
        {
            entity = await db.Customers.FirstOrDefaultAsync(c => c.Id == m.Id, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Kayıt bulunamadı. Başka bir kullanıcı silmiş olabilir.");
            // The Version sent with the form must equal the stored one. Every successful save
            // increments Version, so a form opened before another save is rejected here.
            if (entity.Version != m.Version)
                throw new EkoValidationException("Bu kart başka bir ekranda değiştirilmiş. Yenileyip tekrar deneyin.");
            // These checks exclude the record itself, so saving a customer with its own unchanged
            // code or card passes.
            if (await db.Customers.AnyAsync(c => c.Id != m.Id && c.Code == m.Code, ct).ConfigureAwait(false))
                throw new EkoValidationException("Bu cari kodu zaten kullanılıyor: " + m.Code);
            if (cardNo.Length > 0 && await db.Customers.AnyAsync(c => c.Id != m.Id && c.CardNo == cardNo, ct).ConfigureAwait(false))
                throw new EkoValidationException("Bu kart numarası zaten kullanılıyor: " + cardNo);
        }

        entity.Code = m.Code;
        entity.Name = m.Name;
        // Blank turns empty or whitespace-only optional texts into null and trims the rest.
        entity.Contact = Blank(m.Contact);
        entity.Phone = Blank(m.Phone);
        entity.Mobile = Blank(m.Mobile);
        entity.Email = Blank(m.Email);
        entity.Address = Blank(m.Address);
        entity.TaxOffice = Blank(m.TaxOffice);
        entity.TaxNumber = Blank(m.TaxNumber);
        entity.IdentityNumber = Blank(m.IdentityNumber);
        // LimitBalance shifts by the same amount as the limit, floored at zero. With limit 1000
        // and LimitBalance 200, a new limit of 500 gives diff -500, and 200-500 is floored to 0.
        // Raising 500 to 800 with LimitBalance 0 gives diff 300 and LimitBalance 300. diff must be
        // computed before CreditLimit is overwritten.
        var newLimit = MoneyCalculationService.Round(m.CreditLimit);
        var diff = MoneyCalculationService.Round(newLimit - entity.CreditLimit);
        entity.CreditLimit = newLimit;
        if (diff != 0m) entity.LimitBalance = MoneyCalculationService.Round(Math.Max(0m, entity.LimitBalance + diff));
        // An empty card number is stored as null, which matches the uniqueness checks above that
        // ignore empty card numbers.
        entity.CardNo = cardNo.Length == 0 ? null : cardNo;
        entity.CustomerType = m.CustomerType;
        entity.Description = Blank(m.Description);
        entity.IsActive = m.IsActive;
        // Version is incremented on both insert and update, which is what the Version comparison
        // above relies on.
        entity.Version++;

        try
        {
            // The customer is saved first, so entity.Id is filled for a new customer before the
            // limit move references it. The move is written in a second save only when the limit
            // actually changed. For a new customer with a positive limit, diff is the whole limit.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            if (diff != 0m)
            {
                // Kind DUZELTME and ReferenceType CARI_KART mark the move as coming from the card
                // form. Amount is the signed difference, and the description shows it with two
                // decimals and an explicit plus sign for increases.
                db.CustomerLimitMoves.Add(new CustomerLimitMove
                {
                    CustomerId = entity.Id, OccurredAt = DateTime.Now, Kind = "DUZELTME",
                    Amount = diff, ReferenceType = "CARI_KART",
                    Description = $"Karttan limit düzeltme ({(diff > 0 ? "+" : "")}{diff:N2})"
                });
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict raised during save is reported with the same message as the
            // Version mismatch above.
            throw new EkoValidationException("Bu kart başka bir ekranda değiştirilmiş. Yenileyip tekrar deneyin.");
        }
        catch (Exception ex) when (ex is not EkoValidationException)
        {
            // Any other failure is logged in full and rethrown wrapped in
            // InvalidOperationException. The filter lets EkoValidationException pass through
            // unchanged.
            FileLogger.Write("Customer", "save-error", ex.ToString());
            throw new InvalidOperationException("Cari kaydedilemedi. İşlem veritabanına yazılmadı.", ex);
        }
        // The success log line is written only after both saves complete.
        FileLogger.Write("Customer", "save", "Cari kaydedildi: " + entity.Code);
        return entity;
    }

    /// <summary>Silme — hareketi, satışı veya faturası olan cari silinmez (pasife alınmalı).</summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // Deletion is refused if the customer has any transaction, sale or invoice; in that case
        // the caller must deactivate the customer instead. The checks run in that order, so the
        // message names the first kind found.
        var entity = await db.Customers.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Kayıt bulunamadı.");
        if (await db.CustomerTransactions.AnyAsync(t => t.CustomerId == id, ct).ConfigureAwait(false))
            throw new EkoValidationException("Bu carinin hareketi var, silinemez. Pasife alın.");
        if (await db.Sales.AnyAsync(s => s.CustomerId == id, ct).ConfigureAwait(false))
            throw new EkoValidationException("Bu carinin satışı var, silinemez. Pasife alın.");
        if (await db.Invoices.AnyAsync(i => i.CustomerId == id, ct).ConfigureAwait(false))
            throw new EkoValidationException("Bu carinin faturası var, silinemez. Pasife alın.");

        db.Customers.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("Customer", "delete", "Cari silindi: " + entity.Code);
    }

    /// <summary>Cari hareketleri (cari ekstresi) — en yeni üstte, son <paramref name="take"/> kayıt.</summary>
    public Task<List<CustomerTransaction>> ListTransactionsAsync(int customerId, int take = 200,
        CancellationToken ct = default) =>
        db.CustomerTransactions.AsNoTracking().Where(t => t.CustomerId == customerId)
            .OrderByDescending(t => t.OccurredAt).ThenByDescending(t => t.Id)
            .Take(Math.Clamp(take, 1, 1000)).ToListAsync(ct);

    /// <summary>Elden tahsilat / elden ödeme. Tahsilat ALACAK, ödeme BORC hareketi yazar;
    /// bakiye BORC ise artar, ALACAK ise azalır. Hareket ve bakiye aynı transaction'da yazılır.</summary>
    public async Task<CustomerTransaction> AddManualMoveAsync(int customerId, bool isCollection,
        string method, decimal amount, DateTime occurredAt, string? description, string? username,
        CancellationToken ct = default)
    {
        // Inputs are validated and the customer loaded before the transaction starts, so a
        // rejected request never opens one. An inactive customer cannot receive a new move.
        if (amount <= 0m) throw new EkoValidationException("Tutar sıfırdan büyük olmalı.");
        method = (method ?? string.Empty).Trim();
        if (method.Length == 0) throw new EkoValidationException("Tahsilat/ödeme türü seçin.");
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Müşteri bulunamadı.");
        if (!customer.IsActive) throw new EkoValidationException("Müşteri pasif.");

        // A collection is written as ALACAK and lowers the balance; a payment is written as BORC
        // and raises it. With a balance of 100, a collection of 40 leaves 60, while a payment of
        // 40 gives 140.
        var direction = isCollection ? "ALACAK" : "BORC";
        // The method is stored as a bracketed prefix, "[method] text", which ParseMethod and
        // StripMethod later split apart. With an empty description, the outer Trim leaves just
        // "[method]".
        var entry = new CustomerTransaction
        {
            CustomerId = customerId, OccurredAt = occurredAt, Direction = direction,
            Amount = MoneyCalculationService.Round(amount),
            ReferenceType = isCollection ? "TAHSILAT" : "ODEME",
            ReferenceNo = null,
            Description = ("[" + method + "] " + (description ?? string.Empty).Trim()).Trim()
        };
        // Bakiye/limit kontrolü yapılmaz: serbest elden para hareketi.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        // The move, the new balance and the Version bump are saved in one SaveChangesAsync and
        // committed in one transaction. Either the move and the balance both persist, or neither
        // does.
        try
        {
            db.CustomerTransactions.Add(entry);
            customer.Balance = MoneyCalculationService.Round(
                customer.Balance + (direction == "BORC" ? entry.Amount : -entry.Amount));
            customer.Version++;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On any failure the transaction is rolled back and the error logged. The caller
            // receives InvalidOperationException with the original exception as its inner
            // exception.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Customer", "move-error", ex.ToString());
            throw new InvalidOperationException("İşlem kaydedilemedi.", ex);
        }
        FileLogger.Write("Customer", "move",
            $"{customer.Code} {(isCollection ? "tahsilat" : "ödeme")} {entry.Amount:N2} ({method})");
        return entry;
    }

    /// <summary>Carinin TÜM hareketleri (filtreleme/dönem hesabı için sınırsız, en eski üstte).</summary>
    public Task<List<CustomerTransaction>> ListAllTransactionsAsync(int customerId, CancellationToken ct = default) =>
        db.CustomerTransactions.AsNoTracking().Where(t => t.CustomerId == customerId)
          .OrderBy(t => t.OccurredAt).ThenBy(t => t.Id).ToListAsync(ct);

    /// <summary>Tek hareket (detay penceresi).</summary>
    public Task<CustomerTransaction?> GetTransactionAsync(int id, CancellationToken ct = default) =>
        db.CustomerTransactions.FirstOrDefaultAsync(t => t.Id == id, ct);

    // ---- Genel Fiş Takibi: elden tahsilat/ödeme (GİB olmayan) hareketleri ----

    /// <summary>Liste satırı (Genel Fiş Takibi'nde "Tahsilat/Ödeme" türü için).</summary>
    public sealed record ManualMoveRow(int Id, int CustomerId, string CustomerCode, string CustomerName,
        DateTime OccurredAt, bool IsCollection, string Method, decimal Amount, string? Description);

    /// <summary>Elden tahsilat (ReferenceType=TAHSILAT) ve elden ödeme (ODEME) hareketlerini
    /// döndürür. Başlangıç yoksa son 30 gün, bitiş yoksa bugün alınır; ters girilen tarihler
    /// yer değiştirir. Tür: "" hepsi / "TAHSILAT" / "ODEME". Sayfalı.</summary>
    public async Task<PagedResult<ManualMoveRow>> SearchManualMovesAsync(DateTime? from, DateTime? to,
        string kind, string? query, int page, int pageSize, CancellationToken ct = default)
    {
        // Dates are cut to whole days. A missing start defaults to 30 days before today, a missing
        // end defaults to today, and reversed dates are swapped. The end bound is exclusive at
        // midnight after toD, so an end date of the 10th keeps OccurredAt before the 11th at 00:00
        // and includes the whole last day.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);
        var fromD = (from ?? DateTime.Today.AddDays(-30)).Date;
        var toD = (to ?? DateTime.Today).Date;
        if (toD < fromD) (fromD, toD) = (toD, fromD);
        var endD = toD.AddDays(1);

        // Include loads the customer so each row can show its code and name. Only the TAHSILAT and
        // ODEME reference types that AddManualMoveAsync writes are selected.
        var q = db.CustomerTransactions.AsNoTracking().Include(x => x.Customer)
            .Where(x => (x.ReferenceType == "TAHSILAT" || x.ReferenceType == "ODEME")
                        && x.OccurredAt >= fromD && x.OccurredAt < endD);
        // Any other kind value, including an empty string, keeps both types in the result.
        if (kind == "TAHSILAT" || kind == "ODEME") q = q.Where(x => x.ReferenceType == kind);
        if (!string.IsNullOrWhiteSpace(query))
        {
            // The search text and the compared fields are both upper-cased, so matching ignores
            // case. The whole Description is searched, including its "[method]" prefix, so
            // searching for a method name also matches.
            var s = query.Trim().ToUpperInvariant();
            q = q.Where(x => (x.Customer != null && x.Customer.Name.ToUpper().Contains(s))
                             || (x.Description != null && x.Description.ToUpper().Contains(s)));
        }
        var total = await q.CountAsync(ct).ConfigureAwait(false);
        // Paging runs in the query, then rows are mapped in memory because ParseMethod and
        // StripMethod are C# methods. Rows whose customer is missing show "-" for code and name.
        var rows = (await q.OrderByDescending(x => x.OccurredAt).ThenByDescending(x => x.Id)
                .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct).ConfigureAwait(false))
            .Select(x => new ManualMoveRow(
                x.Id, x.CustomerId, x.Customer?.Code ?? "-", x.Customer?.Name ?? "-", x.OccurredAt,
                x.ReferenceType == "TAHSILAT", ParseMethod(x.Description), x.Amount, StripMethod(x.Description)))
            .ToList();
        return new PagedResult<ManualMoveRow>(rows, total, page, pageSize);
    }

    /// <summary>Hareketin `Description` alanındaki `[yöntem]` önekinden okunan yöntem
    /// (AddManualMoveAsync `[" + method + "] " + description` formatına uyumlu).
    /// Önek yoksa boş döner (eski/bilinmeyen biçim).</summary>
    private static string ParseMethod(string? description)
    {
        // The method is the text between a leading '[' and the first ']', so "[X] note" gives "X".
        // If ']' is missing or sits right after '[' as in "[]", end is not above 1 and the result
        // is empty.
        var d = (description ?? string.Empty).Trim();
        if (d.StartsWith('['))
        {
            var end = d.IndexOf(']');
            if (end > 1) return d.Substring(1, end - 1);
        }
        return string.Empty;
    }

    /// <summary>`[yöntem] ` önekini atar; asıl açıklama (varsa) kalır, yoksa null.</summary>
    private static string? StripMethod(string? description)
    {
        // Everything up to the first ']' is dropped and the rest trimmed: "[X] note" gives "note",
        // while "[X]" gives an empty string, not null. Text without a valid prefix comes back
        // trimmed, and null or empty input gives null.
        var d = (description ?? string.Empty).Trim();
        if (d.StartsWith('['))
        {
            var end = d.IndexOf(']');
            if (end > 1) return d.Substring(end + 1).Trim();
        }
        return string.IsNullOrEmpty(d) ? null : d;
    }

    /// <summary>AddManualMoveAsync ile aynı muhasebe mantığı: eski hareketin bakiye etkisi geri alınıp
    /// yenisi uygulanır, hareket yerinde güncellenir. YALNIZCA elden tahsilat/ödeme fişleri
    /// (ReferenceType=TAHSILAT/ODEME) düzeltilebilir.</summary>
    public async Task UpdateManualMoveAsync(int id, string method, decimal amount, DateTime occurredAt,
        string? description, CancellationToken ct = default)
    {
        // Validation and loading happen outside the transaction. Only TAHSILAT/ODEME moves are
        // editable, and the direction is kept; only amount, date and description change.
        if (amount <= 0m) throw new EkoValidationException("Tutar sıfırdan büyük olmalı.");
        method = (method ?? string.Empty).Trim();
        if (method.Length == 0) throw new EkoValidationException("Tür seçin.");
        var entry = await db.CustomerTransactions.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                    ?? throw new EkoValidationException("Fiş bulunamadı.");
        if (entry.ReferenceType != "TAHSILAT" && entry.ReferenceType != "ODEME")
            throw new EkoValidationException("Yalnızca elden tahsilat/ödeme fişleri düzeltilebilir.");
        var customer = await db.Customers.FindAsync(new object[] { entry.CustomerId }, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Müşteri bulunamadı.");
        var rounded = MoneyCalculationService.Round(amount);

        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // The balance moves by the difference of the two impacts under the stored direction,
            // with BORC positive and ALACAK negative. An ALACAK move of 40 changed to 60 on a
            // balance of 60 gives 60 - (-40) + (-60) = 40.
            var oldImpact = entry.Direction == "BORC" ? entry.Amount : -entry.Amount;
            var newImpact = entry.Direction == "BORC" ? rounded : -rounded;
            customer.Balance = MoneyCalculationService.Round(customer.Balance - oldImpact + newImpact);
            customer.Version++;

            // The move is changed in place on the tracked entity and saved in the same transaction
            // as the balance.
            entry.Amount = rounded;
            entry.OccurredAt = occurredAt;
            // The description is rebuilt in the same "[method] text" form as AddManualMoveAsync,
            // so ParseMethod and StripMethod keep working on it.
            entry.Description = ("[" + method + "] " + (description ?? string.Empty).Trim()).Trim();

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Rolling back leaves neither the balance change nor the edited move in the database.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Customer", "move-update-error", ex.ToString());
            throw new InvalidOperationException("Düzeltme kaydedilemedi.", ex);
        }
        FileLogger.Write("Customer", "move-update", $"Fiş düzeltildi: {entry.Id}");
    }

    /// <summary>Elden tahsilat/ödeme fişini siler, bakiyeyi geri alır (UpdateManualMoveAsync ile
    /// aynı kapsam sınırı).</summary>
    public async Task DeleteManualMoveAsync(int id, CancellationToken ct = default)
    {
        // The same scope rule as the update applies: only hand-entered collection and payment
        // moves can be deleted here.
        var entry = await db.CustomerTransactions.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                    ?? throw new EkoValidationException("Fiş bulunamadı.");
        if (entry.ReferenceType != "TAHSILAT" && entry.ReferenceType != "ODEME")
            throw new EkoValidationException("Yalnızca elden tahsilat/ödeme fişleri silinebilir.");
        var customer = await db.Customers.FindAsync(new object[] { entry.CustomerId }, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Müşteri bulunamadı.");

        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // The move's impact is reversed, so deleting a BORC payment of 40 from a balance of
            // 140 leaves 100. Both the balance and the removal are committed together.
            var impact = entry.Direction == "BORC" ? entry.Amount : -entry.Amount;
            customer.Balance = MoneyCalculationService.Round(customer.Balance - impact);
            customer.Version++;
            db.CustomerTransactions.Remove(entry);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Customer", "move-delete-error", ex.ToString());
            throw new InvalidOperationException("Fiş silinemedi.", ex);
        }
        FileLogger.Write("Customer", "move-delete", $"Fiş silindi: {entry.Id}");
    }

    /// <summary>Cari bakiyesini hareketlerden YENİDEN hesaplar (BORC: +, ALACAK: -). Bakiye
    /// kaymışsa düzeltmek için.</summary>
    public async Task<decimal> RecalculateBalanceAsync(int customerId, CancellationToken ct = default)
    {
        // All of the customer's moves are loaded and summed in memory. Only BORC is tested, so
        // every other direction is subtracted: BORC 100, BORC 50 and ALACAK 30 give 120.
        var txs = await db.CustomerTransactions.AsNoTracking().Where(t => t.CustomerId == customerId)
            .ToListAsync(ct).ConfigureAwait(false);
        var balance = txs.Sum(t => t.Direction == "BORC" ? t.Amount : -t.Amount);
        // If the customer does not exist, nothing is saved but the sum is still returned. The
        // stored balance is rounded, while the returned value is the raw sum.
        var c = await db.Customers.FindAsync(new object[] { customerId }, ct).ConfigureAwait(false);
        if (c != null)
        {
            c.Balance = MoneyCalculationService.Round(balance);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        return balance;
    }

    /// <summary>
    /// A null, empty or whitespace-only value becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
