/*
 * Records for a stored item image and for a request to upload one.
 */
using System;

namespace Talroria.Contracts;

public record ItemImageDto(Guid Id, int Position, int Width, int Height, int Bytes, string Thumb, string Full);
public record UploadItemImageRequest(string Data, int? Position = null);
