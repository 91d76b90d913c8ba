/*
 * Declares the three operation kinds that the posting engine tells apart internally.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    internal enum PostingOp
    {
        Submit,
        Amend,
        Cancel,
    }
}
