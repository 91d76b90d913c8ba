namespace Talroria.Contracts;

/// <summary>
/// Company setting for printing a product's cost in coded form on its label. Off by default.
/// </summary>
/// <remarks>
/// Deliberately tolerant, like every other settings record here: the flag is absent on every
/// deployment until someone opts in, so a deserialise of <c>{}</c> has to land on the <c>false</c>
/// default rather than failing.
/// </remarks>
public record LabelSecretCostSettings(bool Enabled = false)
{
    /// <summary>
    /// Records compare by value, so this equals any record deserialised from an empty object. Note
    /// the singular name, unlike Defaults on the other records.
    /// </summary>
    public static LabelSecretCostSettings Default { get; } = new();

    /// <summary>Returns a copy in canonical form. The flag is already canonical; kept so the
    /// setting follows the same normalise-then-store contract as every other company setting.</summary>
    public LabelSecretCostSettings Normalized() => this;
}
