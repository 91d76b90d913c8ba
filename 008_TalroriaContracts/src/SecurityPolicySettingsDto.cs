/*
 * Holds the sign-in policy stored under one setting key. A normalizing step pulls its numeric
 * limits into fixed ranges. Two checks turn a candidate password or POS PIN into a user-facing
 * error message, or null when it passes. The remaining records list the form and field choices for
 * a security policy catalog.
 */
namespace Talroria.Contracts;

public record AuthPolicySettingsDto(
    int PasswordMinLength = 8,
    bool RequireUppercase = false,
    bool RequireLowercase = false,
    bool RequireDigit = true,
    bool RequireSymbol = false,
    int LockoutThreshold = 5,
    int LockoutWindowMinutes = 10,
    int LockoutMinutes = 15,
    int SessionTimeoutHours = 12,
    int PosPinLength = 4)
{
    public const string SettingKey = "security.auth-policy";

    public const int MinPasswordLength = 6;

    public const int MaxPasswordLength = 64;

    public const int MinPinLength = 4;

    public const int MaxPinLength = 8;

    /// <summary>
    /// Same values as the constructor defaults, exposed as one shared instance.
    /// </summary>
    public static AuthPolicySettingsDto Defaults { get; } = new(
        PasswordMinLength: 8,
        RequireUppercase: false,
        RequireLowercase: false,
        RequireDigit: true,
        RequireSymbol: false,
        LockoutThreshold: 5,
        LockoutWindowMinutes: 10,
        LockoutMinutes: 15,
        SessionTimeoutHours: 12,
        PosPinLength: 4);

    /// <summary>
    /// Clamps only the numeric fields; the Require flags pass through unchanged. For example, a
    /// LockoutThreshold of 1 becomes 3 and a PasswordMinLength of 100 becomes 64.
    /// </summary>
    public AuthPolicySettingsDto Normalized()
    {
        return this with
        {
            PasswordMinLength = Math.Clamp(PasswordMinLength, MinPasswordLength, MaxPasswordLength),
            LockoutThreshold = Math.Clamp(LockoutThreshold, 3, 50),
            LockoutWindowMinutes = Math.Clamp(LockoutWindowMinutes, 1, 1440),
            LockoutMinutes = Math.Clamp(LockoutMinutes, 1, 1440),
            SessionTimeoutHours = Math.Clamp(SessionTimeoutHours, 1, 168),
            PosPinLength = Math.Clamp(PosPinLength, 4, 8)
        };
    }

    /// <summary>
    /// Collects every unmet rule rather than stopping at the first. With the defaults, "abc" yields
    /// "password must contain at least 8 characters, a digit."; null means the password passes. A
    /// null password is checked as empty.
    /// </summary>
    public string? DescribePasswordFailure(string password)
    {
        var current = password ?? "";
        var missing = new List<string>();
        if (current.Length < PasswordMinLength) missing.Add($"at least {PasswordMinLength} characters");
        if (RequireUppercase && !current.Any(char.IsUpper)) missing.Add("an upper-case letter");
        if (RequireLowercase && !current.Any(char.IsLower)) missing.Add("a lower-case letter");
        if (RequireDigit && !current.Any(char.IsDigit)) missing.Add("a digit");
        // All is true for an empty string, so an empty password also fails the symbol rule.
        if (RequireSymbol && current.All(char.IsLetterOrDigit)) missing.Add("a symbol");
        return missing.Count == 0 ? null : $"password must contain {string.Join(", ", missing)}.";
    }

    public string? DescribePinFailure(string pin)
    {
        var current = pin ?? "";
        // char.IsAsciiDigit accepts only 0-9, so digits from other scripts fail even when the
        // length matches.
        return current.Length != PosPinLength || !current.All(char.IsAsciiDigit)
            ? $"posPin must be exactly {PosPinLength} digits."
            : null;
    }
}

public record SecurityPolicyFormOptionDto(string Value, string Label);

public record SecurityPolicyFieldOptionDto(string Path, string Label, string Effect);

public record SecurityPolicyCatalogDto(
    List<SecurityPolicyFormOptionDto> Forms,
    List<SecurityPolicyFieldOptionDto> Fields);
