/*
 * Holds the sign-in policy as one immutable record, with default values that apply when a setting
 * is missing, and checks candidate passwords and PINs against it. Normalized returns a copy whose
 * numeric limits are clamped into their ranges. The two Describe methods read the record's own
 * values as they stand, not the clamped ones, and return null or one message listing every reason
 * for rejection. The last three records only carry the labels and descriptions that make up the
 * operator's policy form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts
{
    /// <summary>
    /// Global authentication and access policy settings.
    /// </summary>
    /// <param name="PasswordMinLength">Minimum password length, 6–64.</param>
    /// <param name="RequireUppercase">Password must contain an upper-case letter.</param>
    /// <param name="RequireLowercase">Password must contain a lower-case letter.</param>
    /// <param name="RequireDigit">Password must contain a digit.</param>
    /// <param name="RequireSymbol">Password must contain a non-alphanumeric character.</param>
    /// <param name="LockoutThreshold">Failed logins before lockout, 3–50.</param>
    /// <param name="LockoutWindowMinutes">Lockout window, 1–1440 minutes.</param>
    /// <param name="LockoutMinutes">Lockout duration, 1–1440 minutes.</param>
    /// <param name="SessionTimeoutHours">Browser session lifetime, 1–168 hours.</param>
    /// <param name="PosPinLength">PIN length for POS sign-in and authorization, 4–8.</param>
    /// <param name="EmailResetEnabled">Enables the email password reset fallback. Off by default.</param>
    /// <param name="PasswordHistoryCount">Number of previous passwords a user may not reuse; 0 disables the
    /// check. Capped at 12.</param>
    /// <param name="PasswordMaxAgeDays">Days after which a password expires; 0 disables expiry, otherwise 7–3650.</param>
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
        int PosPinLength = 4,
        bool EmailResetEnabled = false,
        int PasswordHistoryCount = 0,
        int PasswordMaxAgeDays = 0)
    {
        /// <summary>The shared key this record is stored under.</summary>
        public const string SettingKey = "security.auth-policy";

        /// <summary>Lower bound for <see cref="PasswordMinLength"/>.</summary>
        public const int MinPasswordLength = 6;
        /// <summary>Upper bound for <see cref="PasswordMinLength"/>.</summary>
        public const int MaxPasswordLength = 64;

        /// <summary>Lower bound for <see cref="PosPinLength"/>.</summary>
        public const int MinPinLength = 4;
        /// <summary>Upper bound for <see cref="PosPinLength"/>.</summary>
        public const int MaxPinLength = 8;

        /// <summary>Clamps every value into its supported range.</summary>
        public AuthPolicySettingsDto Normalized() => this with
        {
            PasswordMinLength = Math.Clamp(PasswordMinLength, MinPasswordLength, MaxPasswordLength),
            LockoutThreshold = Math.Clamp(LockoutThreshold, 3, 50),
            LockoutWindowMinutes = Math.Clamp(LockoutWindowMinutes, 1, 1440),
            LockoutMinutes = Math.Clamp(LockoutMinutes, 1, 1440),
            SessionTimeoutHours = Math.Clamp(SessionTimeoutHours, 1, 168),
            PosPinLength = Math.Clamp(PosPinLength, MinPinLength, MaxPinLength),
            PasswordHistoryCount = Math.Clamp(PasswordHistoryCount, 0, 12),
            PasswordMaxAgeDays = PasswordMaxAgeDays <= 0 ? 0 : Math.Clamp(PasswordMaxAgeDays, 7, 3650),
        };

        /// <summary>
        /// Describes why <paramref name="password"/> fails the current complexity rules, or null if it passes.
        /// </summary>
        public string? DescribePasswordFailure(string? password)
        {
            // A null password is checked as an empty string, so it fails the length rule instead
            // of throwing; with the defaults it also fails the digit rule.
            var value = password ?? "";
            // The checks gather every failure rather than stopping at the first, so one message
            // can name all the missing parts.
            var failures = new List<string>();

            // This compares against PasswordMinLength as stored; a value of 2 is not raised to 6
            // here unless the caller used Normalized first.
            if (value.Length < PasswordMinLength) failures.Add($"at least {PasswordMinLength} characters");
            // char.IsUpper and char.IsLower are Unicode-aware, so accented and non-Latin letters
            // count toward these rules.
            if (RequireUppercase && !value.Any(char.IsUpper)) failures.Add("an upper-case letter");
            if (RequireLowercase && !value.Any(char.IsLower)) failures.Add("a lower-case letter");
            // char.IsDigit accepts any Unicode decimal digit, not only 0–9, unlike the ASCII-only
            // PIN check below.
            if (RequireDigit && !value.Any(char.IsDigit)) failures.Add("a digit");
            // Any character that is neither a letter nor a digit counts as a symbol, including a
            // space. All returns true on an empty string, so an empty password with RequireSymbol
            // on always lists a symbol as missing.
            if (RequireSymbol && value.All(char.IsLetterOrDigit)) failures.Add("a symbol");

            // With the defaults, "abc" yields "password must contain at least 8 characters, a
            // digit."; an empty list returns null.
            return failures.Count == 0 ? null : "password must contain " + string.Join(", ", failures) + ".";
        }

        /// <summary>Describes why <paramref name="pin"/> fails the configured PIN length, or null if it passes.</summary>
        public string? DescribePinFailure(string? pin, string field = "posPin")
        {
            // A null PIN becomes an empty string, which can never match PosPinLength because
            // PosPinLength is at least 4 after normalization.
            var value = pin ?? "";
            // The PIN passes only if it has exactly the configured length and every character is
            // 0–9. With PosPinLength 4, "12345" and "12a4" both fail, and the message names the
            // caller's field, for example "posPin must be exactly 4 digits."
            return value.Length == PosPinLength && value.All(char.IsAsciiDigit)
                ? null
                : $"{field} must be exactly {PosPinLength} digits.";
        }

        /// <summary>The default settings.</summary>
        public static AuthPolicySettingsDto Defaults { get; } = new();
    }

    /// <summary>A selectable option in a security policy select field.</summary>
    /// <param name="Value">Stored option value.</param>
    /// <param name="Label">Operator-facing option label.</param>
    public record SecurityPolicyFormOptionDto(string Value, string Label);

    /// <summary>An editable field in the security policy form.</summary>
    /// <param name="Path">Policy property name edited by the field.</param>
    /// <param name="Label">Operator-facing field label.</param>
    /// <param name="Effect">Description of the field's effect.</param>
    public record SecurityPolicyFieldOptionDto(string Path, string Label, string Effect);

    /// <summary>The catalog of editable fields and option labels for the security policy form.</summary>
    /// <param name="Forms">Form option definitions.</param>
    /// <param name="Fields">Editable field definitions.</param>
    public record SecurityPolicyCatalogDto(
        List<SecurityPolicyFormOptionDto> Forms,
        List<SecurityPolicyFieldOptionDto> Fields);
}
