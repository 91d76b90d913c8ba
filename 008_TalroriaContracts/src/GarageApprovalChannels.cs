/*
 * Holds five approval channel code strings in a single shared static array.
 */
namespace Talroria.Contracts
{
    public static class GarageApprovalChannels
    {
        public static readonly string[] All = { "IN_PERSON", "PHONE", "WHATSAPP", "EMAIL", "SIGNATURE" };
    }
}
