using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// One org-level fact for the setup checklist. Bays/Technicians
/// come back as counts (the wire consumers only ever need counts);
/// Jobs counts the last-30-days CCC-job cache; Demo mirrors the org
/// row's <c>is_demo_org</c> flag.
/// </summary>
public record GarageSetupFactsDto(
    int Bays,
    int Technicians,
    int Jobs = 0,
    bool Demo = false);

/// <summary>
/// The garage setup checklist panel: derived status (shown to a
/// fresh garage, hidden once a human has acted), a one-shot
/// auto-open flag, and the per-step/remaining lists derived
/// purely from org state — nothing here is stored.
///
/// <para>Steps run 1-5 (steps 1-4 auto-derive from org data;
/// step 5 is human-confirmed). An org reads as set up once steps
/// 1-4 hold (<c>Status == complete</c>). A second <c>complete</c>
/// derived state arrives once step 5 is confirmed — the panel
/// sources its visibility from here, not just the boolean
/// <c>Show</c>.</para></summary>
public record GarageSetupDto(
    string Status,
    bool Show,
    bool AutoOpen,
    Dictionary<string, string> Steps,
    List<string> Remaining,
    GarageSetupFactsDto Facts,
    string CompletedAt);
