/*
 * Wraps calls to the accounting service's versioned API with bearer-token sign-in, retries and
 * JSON parsing into ApiResult. Every call goes through SendAsync, which signs in on first use and
 * signs in again after a 401, so callers never handle the token. The identity-map helpers build on
 * PostAsync: they split id lists into fixed-size batches and tag every row with the client's
 * source system. Map calls throw on failure, while Get, Post, Put and intake return the ApiResult
 * for the caller to check.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>
/// Thin client for the Talroria API, authenticated as a named identity. It sends the source system with every identity-map call.
/// </summary>
public sealed class TalroriaClient : IDisposable {
  private readonly HttpClient _http;
  private readonly string _user;
  private readonly string _password;
  /// <summary>
  /// Null until the first sign-in; SendAsync checks it so that it signs in only when needed.
  /// </summary>
  private string? _token;

  public TalroriaClient(string baseUrl, string user, string password, string sourceSystem = "SELMETIX") {
    SourceSystem = sourceSystem;
    _http = new HttpClient {
      BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
      Timeout = TimeSpan.FromMinutes(5)
    };
    // Marks every request as a migration run, so the Edge keeps the source's own master codes.
    _http.DefaultRequestHeaders.Add("X-Talroria-Import", "migration");
    _user = user;
    _password = password;
  }

  public string SourceSystem { get; }

  /// <summary>
  /// Uses TALRORIA_MIGRATE_USER and TALRORIA_MIGRATE_PASSWORD, the account the run submits as. Nothing falls back to another
  /// account, so an unset account is an error.
  /// </summary>
  public static TalroriaClient FromEnvironment(string baseUrl) {
    var user = Environment.GetEnvironmentVariable("TALRORIA_MIGRATE_USER");
    var password = Environment.GetEnvironmentVariable("TALRORIA_MIGRATE_PASSWORD");
    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) {
      throw new InvalidOperationException("Set TALRORIA_MIGRATE_USER and TALRORIA_MIGRATE_PASSWORD (the account the migration runs as) in the environment.");
    }

    // The client is built with the default source system.
    return new TalroriaClient(baseUrl, user, password);
  }

  public async Task SignInAsync(CancellationToken ct = default) {
    var response = await _http.PostAsJsonAsync("api/v1/auth/login", new AuthLoginRequest(_user, _password, "web"), Json, ct);
    if (!response.IsSuccessStatusCode) {
      throw new InvalidOperationException($"Sign-in to Talroria failed (HTTP {(int)response.StatusCode}).");
    }

    var session = await response.Content.ReadFromJsonAsync<AuthSessionDto>(Json, ct);
    // The header is set on the shared HttpClient, so every later request carries the new token.
    _token = session!.AccessToken;
    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
  }

  public async Task<ApiResult> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default) {
    if (_token is null) {
      await SignInAsync(ct);
    }

    // There are at most three attempts. A 401 signs in again, a 5xx waits 500 then 1000 ms, and a
    // network exception waits 1000 then 2000 ms. On the third attempt the response is returned
    // whatever its status, and a network exception propagates.
    for (var attempt = 1; ; attempt++) {
      try {
        // The request is rebuilt on every pass because HttpClient will not send the same
        // HttpRequestMessage twice.
        using var req = new HttpRequestMessage(method, "api/v1/" + path.TrimStart('/'));
        if (body is not null) {
          // A string body is sent as-is, taken to be JSON already; anything else is serialized
          // with the shared options.
          req.Content = new StringContent(body is string s ? s : JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }

        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized && attempt < 3) {
          await SignInAsync(ct);
          continue;
        }

        if ((int)res.StatusCode >= 500 && attempt < 3) {
          await Task.Delay(500 * attempt, ct);
          continue;
        }

        JsonNode? node = null;
        try {
          // An empty or non-JSON body leaves Body null but keeps Raw, so Message can still show
          // the text.
          if (raw.Length > 0) {
            node = JsonNode.Parse(raw);
          }
        } catch (JsonException) { }

        return new ApiResult((int)res.StatusCode, node, raw);
      } catch (HttpRequestException) when (attempt < 3) {
        await Task.Delay(1000 * attempt, ct);
      }
    }
  }

  public Task<ApiResult> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, ct);
  public Task<ApiResult> PostAsync(string path, object? body, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Post, path, body, ct);
  public Task<ApiResult> PutAsync(string path, object? body, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Put, path, body, ct);

  public async Task<Dictionary<string, MapEntry>> LookupAsync(string table, IEnumerable<string> ids, CancellationToken ct = default) {
    var result = new Dictionary<string, MapEntry>(StringComparer.Ordinal);
    // Ids go out 4000 per request, so 9000 ids make three calls of 4000, 4000 and 1000. Any failed
    // batch throws, and the partial result is dropped.
    foreach (var batch in ids.Chunk(4000)) {
      var response = await PostAsync("migration/map/lookup", new { sourceSystem = SourceSystem, sourceTable = table, ids = batch }, ct);
      if (!response.Ok) {
        throw new InvalidOperationException("legacy map lookup failed: " + response.Message);
      }

      foreach (var item in response.Body!.AsArray()) {
        // A sourceId that comes back twice keeps its last entry. An entityId that does not parse
        // as a Guid becomes null.
        result[item!["sourceId"]!.GetValue<string>()] = new MapEntry(
          item["sourceId"]!.GetValue<string>(),
          item["status"]!.GetValue<string>(),
          item["entityType"]?.GetValue<string>(),
          Guid.TryParse(item["entityId"]?.GetValue<string>(), out var entityId) ? entityId : null,
          item["contentHash"]?.GetValue<string>());
      }
    }

    return result;
  }

  /// <summary>Upserts identity-map rows under the given batch reference.</summary>
  public async Task WriteMapAsync(IReadOnlyCollection<MapWrite> items, string batchRef, CancellationToken ct = default) {
    // Returning early also skips signing in when there is nothing to write.
    if (items.Count == 0) {
      return;
    }

    foreach (var batch in items.Chunk(2000)) {
      var response = await PostAsync("migration/map/upsert", new {
        items = batch.Select(i => new {
          sourceSystem = SourceSystem,
          sourceTable = i.SourceTable,
          sourceId = i.SourceId,
          entityType = i.EntityType,
          entityId = i.EntityId,
          status = i.Status,
          contentHash = i.ContentHash,
          batchRef,
          message = i.Message
        }).ToArray()
      }, ct);
      // Chunks already sent stay written when a later chunk fails.
      if (!response.Ok) {
        throw new InvalidOperationException("legacy map write failed: " + response.Message);
      }
    }
  }

  /// <summary>Posts one intake item to the exception queue.</summary>
  public Task<ApiResult> IntakeAsync(object item, CancellationToken ct = default) =>
      PostAsync("migration/exceptions/intake", new { items = new object[] { item } }, ct);

  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
  /// of request bodies, so an unset EntityId or Message is omitted instead of being sent as null.
  /// </summary>
  public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
  };

  public void Dispose() => _http.Dispose();
}

/// <summary>Parsed API response: the status, the parsed body when there is one, and the raw text.</summary>
public sealed record ApiResult(int Status, JsonNode? Body, string Raw) {
  public bool Ok => Status is >= 200 and < 300;
  public string Code => Body?["code"]?.GetValue<string>() ?? "";
  /// <summary>
  /// Uses the body's message field when present, otherwise the raw text cut to its first 300
  /// characters.
  /// </summary>
  public string Message => Body?["message"]?.GetValue<string>() ?? (Raw.Length <= 300 ? Raw : Raw[..300]);
}
