// SanitizedImage, the result SafeImage.cs returns; its only other copy is in SafeImage.2.cs, a repeat of
// SafeImage kept out of the build (README).
namespace Talroria.Edge.Printing;

/// <summary>
/// A picture a customer uploads: its full-size print version and its small
/// thumbnail, each a clean re-encode of the picture the customer chose.
/// </summary>
public sealed record SanitizedImage(
    byte[] Full,   int Width,  int Height,
    byte[] Thumb,  int ThumbWidth, int ThumbHeight,
    string Sha256);  // of the Full rendition
