/*
 * Positional record stating whether approval proof is required, which kinds are accepted, whether
 * a photo is needed, and an optional total shown next to a fixed threshold, plus a sentence.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    public record ApprovalProofRequirementDto(
        bool Required,
        string? Preset,
        List<string> Accepted,
        bool NeedsPhoto,
        decimal? Total,
        decimal Threshold,
        string? Currency,
        string Sentence
    );
}
