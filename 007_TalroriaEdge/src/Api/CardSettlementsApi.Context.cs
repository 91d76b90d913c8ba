/*
 * Gathers what a card settlement needs for one company and payment mode: the module settings, the
 * mode and its account code, the merchant-fee profile picked by mode code, the bank to clear into,
 * an optional acquirer party and the base currency. Each lookup stops early with an error result,
 * so the returned tuple holds either a context or an error, never both. Callers such as Create
 * check the error before using the context.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    /// <summary>Resolves the merchant-fee profile, clearing bank, acquirer party and base
    /// currency for a payment mode. Returns an error result instead of a context when a
    /// prerequisite is missing.</summary>
    private static async Task<(Ctx? Context, IResult? Error)> ResolveAsync(NpgsqlConnection conn, Guid companyId, Guid modeId, CancellationToken ct)
    {
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct, null);
        if (!settings.Enabled) return (null, NotEnabled());

        var mode = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string AccountCode)?>(new CommandDefinition(
            "SELECT pm.id, pm.code, a.code FROM payment_mode pm JOIN account a ON a.id = pm.account_id\r\n" +
            "WHERE pm.id = @Id AND pm.company_id = @CompanyId AND NOT pm.is_deleted",
            new { Id = modeId, CompanyId = companyId }, cancellationToken: ct));
        // A mode that is deleted or belongs to another company gets the same validation error as
        // an unknown id.
        if (mode is null) return (null, ApiErrors.Validation("The payment mode does not exist."));

        var profile = settings.ProfileForMode(mode.Value.Code);
        if (profile is null)
            return (null, ApiErrors.Conflict("NO_PROFILE", $"Payment mode {mode.Value.Code} has no merchant-fee profile. Add one in Settings > Payment Modes > Merchant fees."));

        // Direct-bank clearing settles into the payment mode's own account.
        string bankCode;
        Guid? bankId = null;
        // Bank ids are left null for direct-bank clearing. Any other clearing value must resolve
        // the profile's bank account code or the request fails.
        if (profile.Clearing == "DIRECT_BANK")
        {
            bankCode = mode.Value.AccountCode;
        }
        else
        {
            var bank = await SystemJournal.ResolveBankAsync(conn, companyId, profile.BankAccountCode, ct);
            if (bank is null)
                return (null, ApiErrors.Conflict("NO_BANK", $"Profile '{profile.Id}' has no usable bank account ({profile.BankAccountCode ?? "none"})."));
            (bankId, bankCode) = bank.Value;
        }

        Guid? acquirerId = null;
        // The party code is matched without regard to case. If no live party matches, acquirerId
        // stays null rather than failing.
        if (profile.AcquirerPartyCode != null)
        {
            acquirerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM party WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted",
                new { CompanyId = companyId, Code = profile.AcquirerPartyCode }, cancellationToken: ct));
        }

        // The base currency is read last, once every other prerequisite has passed.
        var (currency, dp) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        return (new Ctx(settings, mode.Value.Id, mode.Value.Code, mode.Value.AccountCode, profile, bankCode, bankId, acquirerId, currency, dp), null);
    }
}
