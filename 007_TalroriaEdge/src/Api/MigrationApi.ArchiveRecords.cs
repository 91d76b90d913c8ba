using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class MigrationApi
{

	/// <summary>One archived source row: its key, its JSON payload and optional plain text.</summary>
	public sealed record ArchiveRow(string Key, JsonElement Payload, string Text = null);

	/// <summary>A batch of archive rows for one source system and table.</summary>
	public sealed record ArchiveIngest(string SourceSystem, string SourceTable, List<ArchiveRow> Rows);
}
