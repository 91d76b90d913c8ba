namespace Talroria.Contracts;

/// <summary>
/// D-091 (Fas 20): inkommande till <c>POST /api/settings/backup/probe-folder</c> - kollar
/// att en vald molnmapp är skrivbar innan ett schema sätts (paritet med
/// <see cref="ShareFolderProbeDto"/>).
/// </summary>
public record CloudFolderProbeDto(string Path);

/// <summary>
/// D-091 (Fas 20): svar från <c>POST /api/settings/backup/probe-folder</c>. Avsiktligt
/// INTE ett påstående om att mappen är synkad till molnet.
/// </summary>
public record CloudFolderProbeResultDto(bool Ok, string Path, string Provider, string Note);
