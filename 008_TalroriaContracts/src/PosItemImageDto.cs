namespace Talroria.Contracts;

/// <summary>Bay moun pou koresponsad foto tan ke byte</summary>
public record PosItemImageDto(
    byte[] Image);
