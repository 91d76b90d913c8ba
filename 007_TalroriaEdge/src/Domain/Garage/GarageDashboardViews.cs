using System;
using System.Collections.Generic;
using System.Linq;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

// The catalogue of dashboard views: which views exist, which one to land on, and
// which ones a given person may open.

public static class GarageDashboardViews
{
    // The catalogue. Order is the order the views are offered in, and the first
    // allowed one is the fallback when the preferred view is not open to a person.
    public static readonly IReadOnlyList<(string Id, string Display)> All =
    [
        (Owner, "Owner"),
        (Workshop, "Workshop"),
        (Money, "Money"),
        (Advisor, "Advisor"),
        (Parts, "Parts"),
        (Customers, "Customers")
    ];
    /// <summary>
    /// These are constants, so declaring them after All does not leave its entries null. Each id
    /// must also appear in the MayOpen switch, because any id missing there falls to false and is
    /// never allowed.
    /// </summary>
    public const string Owner = "owner", Workshop = "workshop", Money = "money",
        Advisor = "advisor", Parts = "parts", Customers = "customers";

    // The right each view is built on. Money opens with either the prices right
    // OR the accounting right. Workshop and Parts need only the garage view right.
    private const string View = "garage.view", Prices = "garage.prices.view",
        Accounting = "accounting.view", Create = "garage.create",
        Manager = "settings.amend";

    // Is this one of the known views?
    public static bool Exists(string id) => All.Any(v => v.Id == id);

    // May this person OPEN this view? `has` reads the caller's rights.
    public static bool MayOpen(string id, Func<string, bool> has) => id switch
    {
        Owner    => has(Prices),
        Workshop => has(View),
        Money    => has(Prices) || has(Accounting),
        Advisor  => has(Create),
        Parts    => has(View),
        Customers => has(Prices),
        _        => false
    };

    // The views this person may open, in catalogue order.
    public static IReadOnlyList<DashboardViewDto> Allowed(Func<string, bool> has)
        => All.Where(v => MayOpen(v.Id, has))
              .Select(v => new DashboardViewDto(v.Id, v.Display)).ToList();

    // The id they should land on first.
    public static string Default(Func<string, bool> has)
    {
        // By right: a manager with prices gets Owner, else accounting with prices
        // gets Money, else create with prices gets Advisor, else prices alone gets
        // Owner, else Workshop. If that view is not allowed, the first allowed one,
        // or empty when none is.
        string best = has(Manager) && has(Prices) ? Owner
                    : has(Accounting) && has(Prices) ? Money
                    : has(Create) && has(Prices) ? Advisor
                    : has(Prices) ? Owner
                    : Workshop;

        // The ranked choice can name a view the person may not open. With only the accounting
        // right, best is Workshop, which needs the view right, so allowed is [Money] and "money"
        // is returned. With no rights at all, allowed is empty and the result is "", so callers
        // must handle an empty id.
        var allowed = Allowed(has);
        return allowed.Any(v => v.Id == best)
            ? best
            : (allowed.FirstOrDefault()?.Id ?? "");
    }
}
