/*
 * Declares what a replay plan gets from the running tool. IReplayHost supplies logging, run
 * settings, identity-map lookups and API reads. IReplayHooks runs work before planning and after a
 * document is created.
 */
using System.Text.Json.Nodes;
using Talroria.Contracts;

namespace Talroria.Migrate;

public interface IReplayHost {
  ILog Log { get; }
  bool DryRun { get; }
  bool HasDestination { get; }
  string? ReceivableCode { get; }
  string? PayableCode { get; }
  ISet<string> PaymentModes { get; }
  Task<Dictionary<string, MapEntry>> LookupAsync(string table, IEnumerable<string> ids, CancellationToken ct);
  Task<JsonNode> GetAsync(string path, CancellationToken ct);
}

public interface IReplayHooks {
  Task PreloadAsync(IReadOnlyDictionary<string, Dictionary<string, MapEntry>> maps, IReplayHost host, CancellationToken ct);
  /// <summary>
  /// docId is nullable, so a hook must cope with having no id.
  /// </summary>
  Task AfterCreatedAsync(ReplayEval evaluated, DocSubmitRequest submitted, Guid? docId, IReplayHost host, CancellationToken ct);
}

public partial interface ILog {
}

public enum Support { ThisTime, WithReview, ArchivedOnly }
