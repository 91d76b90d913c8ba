namespace Talroria.Migrate;

public sealed class SourceConnection
{
	private readonly Dictionary<string, string> _values;
	private readonly HashSet<string> _secrets;

	/// <summary>
	/// Builds a connection from string values. Keys compare case-insensitively, so `PortNumber` and
	/// `portnumber` name the same value.
	///
	/// <paramref name="secretKeys"/> names the keys whose values are credentials; they are left out of
	/// <see cref="ToString"/>.
	/// </summary>
	public SourceConnection(
		IEnumerable<KeyValuePair<string, string>> values,
		IEnumerable<string>? secretKeys = null)
	{
		// Keys differing only in case count as duplicates here, and any duplicate makes this
		// constructor throw ArgumentException instead of keeping one value.
		_values = values.ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);
		// Secret names also match case-insensitively, so a secret still hides its value whatever
		// casing the key was given; naming an absent key does nothing.
		_secrets = new HashSet<string>(secretKeys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A string value, or empty when the source doesn't declare that key.
	/// </summary>
	public string Get(string key) => _values.TryGetValue(key, out var value) ? value : "";

	/// <summary>A boolean flag, or <paramref name="fallback"/> when absent/unparsable.</summary>
	public bool Flag(string key, bool fallback = false) =>
		_values.TryGetValue(key, out var value) && bool.TryParse(value, out var flag) ? flag : fallback;

	/// <summary>
	/// Declared values rendered as "key=value, ...", skipping empty values and secret keys.
	/// </summary>
	public override string ToString() => string.Join(", ",
		_values
			.Where(k => !_secrets.Contains(k.Key) && !string.IsNullOrEmpty(k.Value))
			.Select(k => $"{k.Key}={k.Value}"));
}
