/*
 * Signals a restore request made while another restore is already running.
 */
using System;

namespace Talroria.Edge.Backup;

public sealed class RestoreBusyException : Exception
{
    public RestoreBusyException() : base("A restore is already running on this computer. Wait for it to finish.") { }
}
