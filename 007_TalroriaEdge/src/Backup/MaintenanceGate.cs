/*
 * Counts nested maintenance sections under one lock. Each Enter raises a depth and records the
 * latest reason, and disposing the handle it returns lowers that depth, so the gate reports active
 * until every handle has been disposed.
 */
using System;
using System.Threading;

namespace Talroria.Edge.Backup;

public sealed class MaintenanceGate : IMaintenanceGate
{
    private readonly object _lock = new();
    private int _depth;
    private string? _reason;

    public bool IsActive { get { lock (_lock) return _depth > 0; } }
    public string? Reason { get { lock (_lock) return _reason; } }

    public IDisposable Enter(string reason)
    {
        lock (_lock) { _depth++; _reason = reason; }   // nested restores keep the gate closed
        return new Exit(this);
    }

    private void Leave()
    {
        // Reason is cleared only when depth reaches zero. With Enter("a") then Enter("b") and the
        // inner handle disposed, Reason stays "b" until the outer handle is disposed too.
        lock (_lock) { if (_depth > 0) _depth--; if (_depth == 0) _reason = null; }
    }

    private sealed class Exit : IDisposable   // Dispose-once: a double call must not open the gate early
    {
        private MaintenanceGate gate; private int _done;
        public Exit(MaintenanceGate gate) => this.gate = gate;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) gate.Leave(); }
    }
}
