using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

// PICTURES FOR AN ITEM.
// An item can have five pictures, each in a slot (position 0 to 4); the one in
// slot 0 is the main one. The main one's thumbnail is copied onto the item row
// as its `image`, so everything that reads the item row keeps working without
// knowing about this table.
//
// WHAT IS STORED
//   content  - the cleaned picture, kept only in this table, so picking up the
//              items does not carry it.
//   thumb    - a small view of the same; the main one's goes on the item row.
// A picture is cleaned once, on the server, before it is stored.
// And position is the SLOT, so a replacement keeps the slot it replaced.

public static class ItemImagesApi
{
    /// <summary>How many pictures of one item, main included.</summary>
    public const int MaxPictures = 5;

    public static IEndpointRouteBuilder MapTalroriaItemImages(this IEndpointRouteBuilder api)
    {
        api.MapGet("/items/thumbs", ThumbsAsync);
        api.MapGet("/items/{id:guid}/images", ListAsync);
        api.MapPost("/items/{id:guid}/images", UploadAsync);
        api.MapPut("/items/{id:guid}/images/{imageId:guid}/main", MakeMainAsync);
        api.MapDelete("/items/{id:guid}/images/{imageId:guid}", DeleteAsync);
        return api;
    }

    // -- queries -----------------------------------------------------------

    private static async Task<bool> ItemExistsAsync(NpgsqlConnection conn, Guid companyId, Guid itemId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM item WHERE id = @Id AND company_id = @C AND NOT is_deleted)",
            new { Id = itemId, C = companyId }, cancellationToken: ct));

    // One item's pictures, in slot order. The thumbnail always comes back; the
    // full picture only when asked.
    internal static async Task<List<ItemImageDto>> LoadAsync(
        NpgsqlConnection conn, Guid companyId, Guid itemId, bool full, CancellationToken ct)
    {
        // When full is false, content is replaced by a typed NULL. The large column is then never
        // read, and Content maps to null.
        var sql =
            "SELECT id AS Id, position::int AS Position, COALESCE(width, 0) AS Width, COALESCE(height, 0) AS Height, byte_size AS ByteSize,\r\n" +
            "       thumb AS Thumb, " + (full ? "content" : "NULL::bytea") + " AS Content\r\n" +
            "FROM item_image WHERE item_id = @ItemId AND company_id = @C AND NOT is_deleted ORDER BY position";

        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            sql, new { ItemId = itemId, C = companyId }, cancellationToken: ct));

        // Thumb is always encoded, and Content is encoded only when it was selected.
        return rows.Select(r => new ItemImageDto(
            r.Id, r.Position, r.Width, r.Height, r.ByteSize,
            Convert.ToBase64String(r.Thumb),
            r.Content is null ? null : Convert.ToBase64String(r.Content))).ToList();
    }

    private sealed class Row
    {
        public Guid Id { get; set; }
        public int Position { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ByteSize { get; set; }
        public byte[]? Content { get; set; }
        /// <summary>
        /// Thumb starts empty rather than null, so Convert.ToBase64String always gets an array.
        /// </summary>
        public byte[] Thumb { get; set; } = Array.Empty<byte>();
    }

    public static async Task<IResult> ListAsync(Guid id, bool? full, NpgsqlDataSource db,
        RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        if (!await ItemExistsAsync(conn, companyId, id, ct))
            return ApiErrors.NotFound("That item no longer exists.");

        return Results.Ok(await LoadAsync(conn, companyId, id, full ?? false, ct));
    }

    // The main pictures' thumbnails of a list of items, by id, at most 100 ids
    // per call. An item with no main picture is absent from the answer.
    public static async Task<IResult> ThumbsAsync(string? ids, NpgsqlDataSource db,
        RequestScope rs, CancellationToken ct)
    {
        // Blank entries, unparsable ids and the empty GUID are dropped, and duplicates are removed
        // before the cap. For example, "a,,a,x" with one valid id "a" gives one id.
        var list = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries
                                          | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).Distinct().Take(100).ToArray();
        // An empty or all-invalid list answers with an empty map without opening a connection.
        if (list.Length == 0) return Results.Ok(new ItemThumbsDto(new Dictionary<Guid, string>()));

        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<(Guid ItemId, byte[] Thumb)>(new CommandDefinition(
            "SELECT item_id, thumb FROM item_image WHERE company_id = @C AND position = 0 AND NOT is_deleted AND item_id = ANY(@Ids)",
            new { C = companyId, Ids = list }, cancellationToken: ct));
        // Only slot 0 rows are selected, so each item id appears at most once and ToDictionary
        // gets no duplicate keys.
        return Results.Ok(new ItemThumbsDto(rows.ToDictionary(r => r.ItemId, r => Convert.ToBase64String(r.Thumb))));
    }

    // -- mutations ---------------------------------------------------------

    public static async Task<IResult> UploadAsync(Guid id, UploadItemImageRequest req, NpgsqlDataSource db,
        RequestScope rs, CancellationToken ct)
    {
        // Both a data URL and plain base64 are taken; then the picture is
        // cleaned, and only the cleaned picture is stored.
        var data = req.Data?.Trim() ?? "";
        // The prefix is cut only when the text starts with "data:" and has a comma. Plain base64
        // never contains a comma, so it is passed through unchanged.
        var comma = data.IndexOf(',');
        if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            data = data[(comma + 1)..];

        byte[] raw;
        // The decode failure is turned into a validation error, so malformed input never reaches
        // the image cleaner.
        try { raw = Convert.FromBase64String(data); }
        catch (FormatException) { return ApiErrors.Validation("The picture did not arrive intact. Try again."); }

        // On a null result, rejection holds the reason if the cleaner gave one. Otherwise a
        // generic message is sent.
        var clean = SafeImage.Process(raw, out var rejection);
        if (clean is null) return ApiErrors.Validation(rejection ?? "That picture could not be used.");

        // The slot is checked against 0 to 4 before any database work. A null Position skips this
        // check and means "any free slot".
        if (req.Position is < 0 or >= MaxPictures)
            return ApiErrors.Validation($"A picture slot is 1 to {MaxPictures}.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId    = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx   = await conn.BeginTransactionAsync(ct);

        if (!await ItemExistsAsync(conn, companyId, id, ct)) return ApiErrors.NotFound("That item no longer exists.");

        // Two uploads of the same item at the same moment must not land on the
        // same slot.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended(@K, 0))",
            new { K = "item_image:" + id }, tx, cancellationToken: ct));

        // One read decides both which slot the picture goes in and whether there
        // is room at all.
        var used = (await conn.QueryAsync<int>(new CommandDefinition(
            "SELECT position::int FROM item_image WHERE item_id = @Id AND NOT is_deleted",
            new { Id = id }, tx, cancellationToken: ct))).ToHashSet();

        // With no slot asked for, the lowest free slot is taken. For example, slots {0, 1, 3} in
        // use give slot 2. The fallback -1 means all five are full.
        var slot = req.Position ?? Enumerable.Range(0, MaxPictures)
            .FirstOrDefault(p => !used.Contains(p), -1);
        // A full item is refused only when no slot was named. An explicit slot always replaces
        // whatever is in it.
        if (slot < 0)
            return ApiErrors.Validation($"An item can have up to {MaxPictures} pictures. Remove one first, or replace one.");

        // When the slot is already taken, the old picture is soft-deleted, so the new one takes
        // over that slot instead of adding a sixth.
        if (used.Contains(slot))
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE item_image SET is_deleted = true, updated_by = @U WHERE item_id = @Id AND position = @P AND NOT is_deleted",
                new { Id = id, P = (short)slot, U = userId }, tx, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO item_image (company_id, item_id, position, content, thumb, width, height, byte_size, content_sha256, updated_by)\r\n" +
            "VALUES (@C, @Id, @P, @Content, @Thumb, @W, @H, @Size, @Sha, @U)",
            new { C = companyId, Id = id, P = (short)slot, Content = clean.Full, Thumb = clean.Thumb,
                  W = clean.Width, H = clean.Height, Size = clean.Full.Length, Sha = clean.Sha256, U = userId },
            tx, cancellationToken: ct));

        // This must run before commit and after the insert, so that a new upload into slot 0
        // becomes the item row's image.
        await SyncPrimaryAsync(conn, tx, id, userId, ct);
        await tx.CommitAsync(ct);
        // The list is read after commit on the same connection, so it shows the stored result
        // without full content.
        return Results.Created($"/api/v1/items/{id}/images", await LoadAsync(conn, companyId, id, false, ct));
    }

    public static async Task<IResult> MakeMainAsync(Guid id, Guid imageId, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId    = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx   = await conn.BeginTransactionAsync(ct);

        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended(@K, 0))",
            new { K = "item_image:" + id }, tx, cancellationToken: ct));

        // The picture must belong to both this item and this company. Otherwise the request gets a
        // not-found answer.
        var picked = await conn.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
            "SELECT position::int FROM item_image WHERE id = @I AND item_id = @Id AND company_id = @C AND NOT is_deleted",
            new { I = imageId, Id = id, C = companyId }, tx, cancellationToken: ct));
        if (picked is null) return ApiErrors.NotFound("That picture no longer exists - reload the item.");

        // A picture already in slot 0 is the main one, so nothing moves and the item row is left
        // as it is.
        if (picked != 0)
        {
            // The picked picture is parked at position 9 first, so the swap
            // never puts two pictures in the same slot.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE item_image SET position = 9, updated_by = @U WHERE id = @I",
                new { I = imageId, U = userId }, tx, cancellationToken: ct));
            // The old main takes the slot the picked picture left. For example, picking slot 3
            // moves it to 9, the old main from 0 to 3, then the picked one from 9 to 0.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE item_image SET position = @P, updated_by = @U WHERE item_id = @Id AND position = 0 AND NOT is_deleted",
                new { Id = id, P = (short)picked.Value, U = userId }, tx, cancellationToken: ct));
            // This runs only after slot 0 has been vacated by the update above, so the picked
            // picture never shares slot 0 with the old main.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE item_image SET position = 0, updated_by = @U WHERE id = @I",
                new { I = imageId, U = userId }, tx, cancellationToken: ct));
            // The item row follows slot 0 inside the same transaction, so readers never see a new
            // main with the old thumbnail.
            await SyncPrimaryAsync(conn, tx, id, userId, ct);
        }

        await tx.CommitAsync(ct);
        return Results.Ok(await LoadAsync(conn, companyId, id, false, ct));
    }

    public static async Task<IResult> DeleteAsync(Guid id, Guid imageId, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId    = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx   = await conn.BeginTransactionAsync(ct);

        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended(@K, 0))",
            new { K = "item_image:" + id }, tx, cancellationToken: ct));

        // The picture's existence is checked in the same statement that deletes it, so a second
        // delete of the same picture affects 0 rows.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item_image SET is_deleted = true, updated_by = @U WHERE id = @I AND item_id = @Id AND company_id = @C AND NOT is_deleted",
            new { I = imageId, Id = id, C = companyId, U = userId }, tx, cancellationToken: ct));
        // Returning here disposes the transaction uncommitted, so nothing changes.
        if (n == 0) return ApiErrors.NotFound("That picture no longer exists - reload the item.");

        // Deleting the main promotes the first remaining one. No pictures left
        // is not an error.
        var next = await conn.QuerySingleOrDefaultAsync<(Guid Id, int Position)?>(new CommandDefinition(
            "SELECT id, position::int FROM item_image WHERE item_id = @Id AND NOT is_deleted ORDER BY position LIMIT 1",
            new { Id = id }, tx, cancellationToken: ct));
        // The lowest remaining slot moves to 0 only when slot 0 is empty. If slot 0 still holds a
        // picture, the deleted one was not the main and nothing moves. Other slots keep their
        // numbers, so gaps are allowed.
        if (next is { Position: > 0 })
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE item_image SET position = 0, updated_by = @U WHERE id = @I",
                new { I = next.Value.Id, U = userId }, tx, cancellationToken: ct));

        // This runs even when nothing is left, so the subquery yields NULL and the item's image is
        // cleared.
        await SyncPrimaryAsync(conn, tx, id, userId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(await LoadAsync(conn, companyId, id, false, ct));
    }

    // Puts the main picture's thumbnail onto the item row, or clears it when
    // there is none.
    private static Task<int> SyncPrimaryAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid itemId, Guid? userId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE item SET image = (SELECT thumb FROM item_image WHERE item_id = @Id AND position = 0 AND NOT is_deleted), updated_by = COALESCE(@U, updated_by)\r\n" +
            "WHERE id = @Id",
            new { Id = itemId, U = userId }, tx, cancellationToken: ct));
}
