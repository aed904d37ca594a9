/*
 * Throws a validation error unless the caller may touch a bill opened by a named waiter: an empty
 * owner, a case-insensitive name match, or an active ADMIN account lets the call return.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Persistence;

namespace EldaRen.GarsonApi;

public static class GarsonOwnership
{
    public static async Task DenyUnlessOwnerAsync(EkoDbContext db, string? ownerWaiterName, string? userName)
    {
        var owner = (ownerWaiterName ?? string.Empty).Trim();
        if (owner.Length == 0)
        {
            return;
        }

        var actor = (userName ?? string.Empty).Trim();
        if (actor.Length > 0 && string.Equals(owner, actor, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The query matches the lower-cased name exactly, so only lower-case stored usernames can
        // match.
        var lowered = actor.ToLowerInvariant();
        var user = string.IsNullOrEmpty(lowered)
            ? null
            : await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Username == lowered && u.IsActive);
        if (user is { Role: "ADMIN" })
        {
            return;
        }

        throw new EkoValidationException($"Bu adisyon {owner} tarafından açılmış. Müdahale edemezsiniz.");
    }
}
