namespace Talroria.Edge.Api;

public static partial class PosApi
{
}
