/*
 * Manages user accounts through the EF context: creation, login, password changes and resets,
 * editing, and activation. Usernames are trimmed and lower-cased at each entry point, so stored
 * names and lookups use the same form. Roles are reduced to ADMIN, GARSON or CASHIER. Permissions
 * are stored as one comma-separated string of module codes, which HasPermission splits. Each
 * change is saved at once and logged through FileLogger, and rule violations raise
 * EkoValidationException. SetActiveAsync routes through UpdateUserAsync, so it is bound by the
 * same self-edit and last-admin rules.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

public sealed class UserService
{
    private readonly EkoDbContext db;
    public UserService(EkoDbContext db) { this.db = db; }

    /// <summary>
    /// Counts inactive users too, so this is true whenever any row exists.
    /// </summary>
    public Task<bool> HasAnyUserAsync(CancellationToken ct = default) => db.Users.AnyAsync(ct);

    /// <summary>Yetki denetimi: ADMIN her şeyi; diğer roller listedeki modüllere erişir.</summary>
    public static bool HasPermission(User user, string module)
    {
        // The exact comparison relies on roles having been stored through NormalizeRole.
        if (user.Role == "ADMIN") return true;
        var list = (user.Permissions ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Eski kayıt (yetki alanı boş): geriye dönük olarak tam yetki ver.
        if (list.Length == 0) return true;
        // For Permissions "stok, fatura", module "STOK" is allowed and "cari" is refused.
        return list.Contains(module, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Roller: ADMIN, CASHIER, GARSON. Eski "YÖNETİCİ"/boş değerler anlamlı role çevrilir.</summary>
    public static string NormalizeRole(string? role)
    {
        // Unknown, empty or null input becomes CASHIER. For example, " admin " becomes ADMIN and
        // null becomes CASHIER.
        return (role ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "ADMIN" or "YÖNETİCİ" => "ADMIN",
            "GARSON" => "GARSON",
            _ => "CASHIER"
        };
    }

    /// <summary>Yetki alanları (kod, görünen ad). Yönetici her şeyi görür; diğerleri seçimlidir.</summary>
    public static readonly (string Code, string Label)[] Modules =
    {
        ("panel", "Panel"), ("satis", "Hızlı Satış"), ("stok", "Stok"), ("cari", "Cari"),
        ("fatura", "Fatura"), ("etiket", "Etiket"), ("terazi", "Terazi"),
        ("raporlar", "Raporlar"), ("ayarlar", "Ayarlar"), ("restoran", "Restoran"),
        ("fiyat", "Fiyat Değiştir"), ("satiriskonto", "Satır İskontosu")
    };
    /// <summary>
    /// Returns tracked entities including inactive users, ordered by username. ListActiveAsync
    /// returns untracked active users ordered by display name.
    /// </summary>
    public Task<List<User>> ListAllAsync(CancellationToken ct = default) =>
        db.Users.OrderBy(u => u.Username).ToListAsync(ct);

    public Task<List<User>> ListActiveAsync(CancellationToken ct = default) =>
        db.Users.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.DisplayName).ToListAsync(ct);

    /// <summary>Kullanıcı adı küçük harfe çevrilip kırpılır; rol anlamlıya çevrilir.</summary>
    public async Task<User> CreateAsync(string username, string displayName, string password,
        string role, string? phone = null, string? identityNumber = null, CancellationToken ct = default)
    {
        // The password is never trimmed; only its length is checked. The role is normalized after
        // the checks, so any input is accepted as a role.
        username = (username ?? string.Empty).Trim().ToLowerInvariant();
        displayName = (displayName ?? string.Empty).Trim();
        if (username.Length < 3) throw new EkoValidationException("Kullanıcı adı en az 3 karakter olmalı.");
        if (displayName.Length == 0) throw new EkoValidationException("Ad soyad zorunludur.");
        if ((password ?? string.Empty).Length < 4) throw new EkoValidationException("Şifre en az 4 karakter olmalı.");
        role = NormalizeRole(role);

        // The uniqueness check covers inactive users too, so a deactivated name cannot be reused.
        if (await db.Users.AnyAsync(u => u.Username == username, ct).ConfigureAwait(false))
            throw new EkoValidationException("Bu kullanıcı adı zaten kullanılıyor.");

        // The phone is stored as the trimmed original text, while the identity number is stored as
        // digits only. For example, "123 456 7890" is stored as "1234567890".
        var user = new User
        {
            Username = username,
            DisplayName = displayName,
            PasswordHash = PasswordHasher.Hash(password ?? string.Empty),
            Role = role,
            CreatedAt = DateTime.Now,
            Phone = NormalizeContact(ValidatePhone(phone)),
            IdentityNumber = NormalizeContact(ValidateIdentity(identityNumber)),
        };
        db.Users.Add(user);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("User", "create", $"Kullanıcı açıldı: {username} ({role})");
        return user;
    }

    /// <summary>Aktif kullanıcı ile giriş; şifre doğrulanır.</summary>
    public async Task<User> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        username = (username ?? string.Empty).Trim().ToLowerInvariant();
        // Only active users can log in. A missing user and a wrong password give the same message.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct).ConfigureAwait(false);
        if (user is null || !PasswordHasher.Verify(password ?? string.Empty, user.PasswordHash))
        {
            FileLogger.Write("User", "login-fail", "Başarısız giriş: " + username);
            throw new EkoValidationException("Kullanıcı adı veya şifre hatalı.");
        }

        FileLogger.Write("User", "login", "Giriş: " + username);
        return user;
    }

    public async Task ChangePasswordAsync(int userId, string oldPassword, string newPassword, CancellationToken ct = default)
    {
        // The old password is verified before the new password's length is checked.
        var user = await db.Users.FindAsync(new object[] { userId }, ct).ConfigureAwait(false)
                   ?? throw new EkoValidationException("Kullanıcı bulunamadı.");
        if (!PasswordHasher.Verify(oldPassword ?? string.Empty, user.PasswordHash))
            throw new EkoValidationException("Mevcut şifre hatalı.");
        if ((newPassword ?? string.Empty).Length < 4) throw new EkoValidationException("Yeni şifre en az 4 karakter olmalı.");

        user.PasswordHash = PasswordHasher.Hash(newPassword ?? string.Empty);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("User", "password-change", "Şifre değişti: " + user.Username);
    }

    /// <summary>Kullanıcı düzenle: ad, rol, aktif ve yetki alanları. Son aktif yönetici korunur.</summary>
    public async Task UpdateUserAsync(int id, string displayName, string role, bool isActive, IEnumerable<string> permissions,
        int actorId, string? phone = null, string? identityNumber = null, bool contactTouched = false, CancellationToken ct = default)
    {
        var user = await db.Users.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                   ?? throw new EkoValidationException("Kullanıcı bulunamadı.");
        displayName = (displayName ?? string.Empty).Trim();
        if (displayName.Length == 0) throw new EkoValidationException("Ad soyad zorunludur.");
        role = NormalizeRole(role);

        // Kendi rolünüzü değiştirmeyin, hesabınızı pasife almayın.
        if (id == actorId)
        {
            if (role != user.Role) throw new EkoValidationException("Kendi rolünüzü değiştiremezsiniz.");
            if (!isActive) throw new EkoValidationException("Kendi hesabınızı pasife alamazsınız.");
        }

        // The count includes the edited user. With two active admins one can be demoted; with only
        // one, both the demotion and deactivation are rejected.
        int activeAdmins = await db.Users.CountAsync(u => u.Role == "ADMIN" && u.IsActive, ct).ConfigureAwait(false);
        if (user.Role == "ADMIN" && role != "ADMIN" && activeAdmins <= 1)
            throw new EkoValidationException("Son aktif yönetici düşürülemez.");
        if (user.Role == "ADMIN" && !isActive && activeAdmins <= 1)
            throw new EkoValidationException("Son aktif yönetici pasife alınamaz.");

        user.DisplayName = displayName;
        user.Role = role;
        user.IsActive = isActive;
        // İletişim bilgileri yalnız düzenlendiyse değişsin.
        if (contactTouched)
        {
            user.Phone = NormalizeContact(ValidatePhone(phone));
            user.IdentityNumber = NormalizeContact(ValidateIdentity(identityNumber));
        }
        // Yönetici her şeyi görür: yetki alanı boş. Diğer roller seçilen alanlara sınırlı.
        user.Permissions = role == "ADMIN"
            ? string.Empty
            : string.Join(",", (permissions ?? Array.Empty<string>()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct());
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("User", "update", $"Kullanıcı güncellendi: {user.Username} ({role})");
    }

    /// <summary>Yönetici bir kullanıcının şifresini SIFIRLAR (mevcut şifreyi bilmeden).</summary>
    public async Task AdminResetPasswordAsync(int id, string newPassword, CancellationToken ct = default)
    {
        // No current password is required here, unlike ChangePasswordAsync.
        var user = await db.Users.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                   ?? throw new EkoValidationException("Kullanıcı bulunamadı.");
        if ((newPassword ?? string.Empty).Length < 4) throw new EkoValidationException("Yeni şifre en az 4 karakter olmalı.");
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("User", "password-reset", "Şifre sıfırlandı: " + user.Username);
    }

    /// <summary>
    /// Şifremi unuttum: kullanıcı adı + sicil (T.C./vergi no) + telefon eşleşirse şifreyi sıfırlar.
    /// Eşleşme bilgisi kullanıcı adı bilmeyene söylenmez.
    /// </summary>
    public async Task ResetPasswordWithIdentityAsync(string username, string identityNumber, string phone,
        string newPassword, CancellationToken ct = default)
    {
        username = (username ?? string.Empty).Trim().ToLowerInvariant();
        // Only an active user with both an identity number and a phone on record can pass.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct).ConfigureAwait(false);

        // Hem kullanıcı yoksa hem bilgiler tutmuyorsa aynı belirsiz hata (bilgi sızdırma yok).
        bool identityOk = user is not null && !string.IsNullOrEmpty(user.IdentityNumber)
                          && NormalizeIdentity(identityNumber) == NormalizeContact(user.IdentityNumber);
        // Both phone numbers are reduced to digits without leading zeros, so "0532 111 2233"
        // matches "5321112233".
        bool phoneOk = user is not null && !string.IsNullOrEmpty(user.Phone)
                       && NormalizePhone(phone) == NormalizePhone(user.Phone);

        if (!identityOk || !phoneOk)
        {
            FileLogger.Write("User", "identity-reset-fail", "Eşleşmedi: " + username);
            throw new EkoValidationException(
                "Bilgiler eşleşmedi. T.C./vergi no ve telefonu kontrol edin.");
        }

        // A mismatch is reported before the new password's length is checked.
        if ((newPassword ?? string.Empty).Length < 4)
            throw new EkoValidationException("Yeni şifre en az 4 karakter olmalı.");

        // user is non-null here, because identityOk can only be true when a user was found.
        user!.PasswordHash = PasswordHasher.Hash(newPassword);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("User", "identity-reset", "Kimlikle şifre sıfırlandı: " + user.Username);
    }

    public static string NormalizePhone(string? phone)
        => new string((phone ?? string.Empty).Where(char.IsDigit).ToArray()).TrimStart('0');

    public static string NormalizeIdentity(string? identity)
        => new((identity ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Maps null, empty or whitespace input to null, so blank contact fields are stored as null.
    /// </summary>
    private static string? NormalizeContact(string? value)
    {
        value = (value ?? string.Empty).Trim();
        return value.Length == 0 ? null : value;
    }

    private static string? ValidatePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        // At least 7 digits must remain after leading zeros are dropped.
        if (NormalizePhone(phone).Length < 7)
            throw new EkoValidationException("Telefon en az 7 rakam içermeli.");
        return phone.Trim();
    }

    private static string? ValidateIdentity(string? identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return null;
        string digits = NormalizeIdentity(identity);
        // Only digit counts of 10 or 11 are accepted, after all non-digits are removed.
        if (digits.Length is not 10 and not 11)
            throw new EkoValidationException("T.C. 11, vergi no 10 hane olmalı.");
        return digits;
    }

    /// <summary>Aktif/pasif (geri uyumluluk; düzenleme diyaloğundan yapılır).</summary>
    public async Task SetActiveAsync(int id, bool isActive, int actorId, CancellationToken ct = default)
    {
        var user = await db.Users.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                   ?? throw new EkoValidationException("Kullanıcı bulunamadı.");

        // Mevcut alanları koru, yalnız aktiflik değişir.
        var current = (user.Permissions ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Passes the current name, role and permissions so that only the active flag changes.
        // contactTouched stays false, so contact details are kept.
        await UpdateUserAsync(id, user.DisplayName, user.Role, isActive, current, actorId, ct: ct);
    }
}
