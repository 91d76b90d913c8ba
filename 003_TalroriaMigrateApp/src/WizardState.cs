namespace Talroria.Migrate.App;

/// <summary>
/// What the wizard's steps share: the connection details, the chosen scope and each step's result.
/// Held in memory only; Wipe drops the credentials when the wizard closes.
/// </summary>
public sealed class WizardState
{
    public ConnectionSettings Connection { get; } = new();

    /// <summary>The adapter of the source chosen on the Connect step.</summary>
    public ISourceAdapter Adapter => SourceRegistry.Get(Connection.SourceId);

    /// <summary>A migration service over the current connection details.</summary>
    public MigrationService Service(ILog? log = null) => new(Connection, log);

    public bool Connected { get; set; }

    public InspectResult? Inspect { get; set; }
    public CleanReportResult? Cleaning { get; set; }
    public MastersResult? Masters { get; set; }
    public ReplayResult? Replay { get; set; }
    public ReconcileResult? Reconcile { get; set; }

    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool DryRun { get; set; } = true;
    public bool RunMasters { get; set; } = true;
    public List<string> DocumentTypes { get; } = new();

    /// <summary>Where the Excel exports are offered to be saved.</summary>
    public string OutputFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Talroria Migration");

    /// <summary>Drops the source connection values and the Talroria credentials.</summary>
    public void Wipe()
    {
        Connection.Source.Clear();
        Connection.TalroriaUser = "";
        Connection.TalroriaPassword = "";
        Connected = false;
    }
}
