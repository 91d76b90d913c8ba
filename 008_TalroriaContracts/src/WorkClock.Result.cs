/*
 * Immutable record carrying a work clock's state, timestamp, workflow outcome and warnings.
 */
using System.Collections.Generic;


namespace Talroria.Contracts;


public record WorkClockResult(
    string State,
    string At,
    bool WorkflowMoved,
    string WorkflowState,
    List<string> Warnings);
