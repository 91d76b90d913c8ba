namespace Talroria.Edge.Api;

internal static partial class MigrationApi
{
}
