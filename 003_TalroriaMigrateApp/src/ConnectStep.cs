/*
 * Builds the connection form for the chosen old system from its adapter descriptor, and collects
 * the Talroria address and sign-in. Picking a source rebuilds the field controls from
 * ConnectionFields. Every field edit runs FieldEdited, which applies the ShowWhen rules and clears
 * the source test result. CaptureInputs copies all control values into State.Connection before
 * each test and when the step is entered, and both tests then call the service with those values.
 * The step counts as complete only after a successful source test; the Talroria result is exposed
 * separately through TalroriaVerified.
 */
using Talroria.Migrate.Sources.Selmetix;

namespace Talroria.Migrate.App;

/// <summary>
/// Step 2: the old system and its location, the Talroria server, and the
/// credentials. Credentials live in this process only: they are not written
/// to the config file, never logged, and are dropped when the app closes.
/// </summary>
public sealed class ConnectStep : StepControl
{
    public override string Title => "Connect";
    public override string Description =>
        "Choose the old system, tell the assistant where its data is and which "
        + "Talroria server to move it into. These details stay in memory only; they are "
        + "never saved to disk and never written to the log.";

    private bool _sourceOk;
    private bool _talroriaOk;
    public override bool IsComplete => _sourceOk; // Talroria sign-in is checked separately (needed to run)

    private readonly ComboBox _source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = Ui.Body };
    private readonly Label _sourceInfo = Ui.Text("");
    private readonly GroupBox _sourceBox = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12), Font = Ui.Bold };
    private readonly Panel _sourceFields = new() { Dock = DockStyle.Top, AutoSize = true, Font = Ui.Body };
    private readonly Dictionary<string, Control> _controls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Button _testSource = Ui.Secondary("Test connection");
    private readonly Label _sourceResult = Ui.Text("");
    private readonly TextBox _edge = Ui.Input(false, "for example http://localhost:8443");
    private readonly TextBox _talroriaUser = Ui.Input(false);
    private readonly TextBox _talroriaPassword = Ui.Input(true);
    private readonly Button _testTalroria = Ui.Secondary("Test Talroria sign-in");
    private readonly Label _talroriaResult = Ui.Text("");

    /// <summary>
    /// Kept in the same order as the items of _source, so a dropdown index is also an index into
    /// this list.
    /// </summary>
    private IReadOnlyList<ISourceAdapter> _adapters = [];

    public ConnectStep(WizardState state) : base(state)
    {
        _edge.Text = State.Connection.EdgeUrl;
        _adapters = SourceRegistry.All();
        foreach (var adapter in _adapters)
            _source.Items.Add(adapter.Descriptor.DisplayName);
        // FindIndex gives -1 when the saved source id matches no adapter, and Math.Max then
        // selects the first one.
        var at = _adapters.ToList().FindIndex(a =>
            string.Equals(a.Descriptor.Id, State.Connection.SourceId, StringComparison.OrdinalIgnoreCase));
        if (_source.Items.Count > 0)
            _source.SelectedIndex = Math.Max(0, at);

        var sourceRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Font = Ui.Body, Padding = new Padding(0, 0, 0, 6) };
        sourceRow.Controls.Add(new Label { Text = "Old system", AutoSize = true, Margin = new Padding(0, 6, 16, 0) });
        sourceRow.Controls.Add(_source);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 0), Font = Ui.Body };
        actions.Controls.AddRange(new Control[] { _testSource, _sourceResult });

        _sourceBox.Controls.Add(actions);
        _sourceBox.Controls.Add(_sourceFields);
        _sourceBox.Controls.Add(_sourceInfo);
        _sourceBox.Controls.Add(sourceRow);

        var talroriaBox = new GroupBox { Text = "2. Talroria (the new system)", Dock = DockStyle.Top, AutoSize = true,
                                      Padding = new Padding(12), Font = Ui.Bold, Margin = new Padding(0, 12, 0, 0) };
        var talroriaForm = Ui.Form(
            ("Talroria address", _edge), ("Talroria user", _talroriaUser), ("Talroria password", _talroriaPassword));
        talroriaForm.Font = Ui.Body;
        var talroriaActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 0), Font = Ui.Body };
        talroriaActions.Controls.AddRange(new Control[] { _testTalroria, _talroriaResult });
        var note = Ui.Text(
            "The Talroria user needs the 'Migration review' permission and the right to create and "
            + "submit sales invoices. You can look at the data without signing in to Talroria; "
            + "signing in is needed to run.");
        talroriaBox.Controls.Add(note);
        talroriaBox.Controls.Add(talroriaActions);
        talroriaBox.Controls.Add(talroriaForm);

        var column = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        column.Controls.Add(_sourceBox);
        column.Controls.Add(talroriaBox);
        Controls.Add(column);
        column.BringToFront();

        // The handler is attached after the initial selection above, so the fields for that
        // selection are built by the explicit call at the end of the constructor.
        _source.SelectedIndexChanged += (_, _) => BuildSourceFields();
        // Any change to the Talroria address or credentials voids an earlier successful sign-in
        // test.
        foreach (var box in new[] { _edge, _talroriaUser, _talroriaPassword })
            box.TextChanged += (_, _) => { _talroriaOk = false; _talroriaResult.Text = ""; };
        _testSource.Click += async (_, _) => await TestSourceAsync();
        _testTalroria.Click += async (_, _) => await TestTalroriaAsync();
        BuildSourceFields();
    }

    /// <summary>
    /// Null when nothing is selected or the index falls outside the adapter list.
    /// </summary>
    private ISourceAdapter? Chosen =>
        _source.SelectedIndex >= 0 && _source.SelectedIndex < _adapters.Count
            ? _adapters[_source.SelectedIndex]
            : null;

    private void BuildSourceFields()
    {
        var adapter = Chosen;
        if (adapter is null)
            return;
        // The chosen source id is written to the shared state as soon as the selection changes,
        // before any test.
        State.Connection.SourceId = adapter.Descriptor.Id;
        _sourceBox.Text = "1. The old system (" + adapter.Descriptor.DisplayName + ", read-only)";
        _sourceInfo.Text = adapter.Descriptor.Description;
        // The old controls are copied to a list first, because disposing a control removes it from
        // its parent's collection, which would change the collection being enumerated.
        foreach (var old in _controls.Values.Concat(_sourceFields.Controls.Cast<Control>()).ToList())
            old.Dispose();
        _controls.Clear();
        _sourceFields.Controls.Clear();
        var layout = new List<(string Label, Control Control)>();
        foreach (var field in adapter.Descriptor.ConnectionFields)
        {
            // Secret fields become masked inputs and Choice fields a fixed drop-down list. Flag
            // fields become a checkbox that starts checked only when the default is "true" in any
            // case, and any other kind becomes a text input given the field's help text.
            Control control = field.Kind switch
            {
                FieldKind.Secret => Ui.Input(true),
                FieldKind.Choice => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.Body },
                FieldKind.Flag => new CheckBox { Text = "", AutoSize = true,
                    Checked = string.Equals(field.Default, "true", StringComparison.OrdinalIgnoreCase) },
                _ => Ui.Input(false, field.Help ?? ""),
            };
            if (control is ComboBox combo && field.Choices is not null)
            {
                combo.Items.AddRange(field.Choices.Cast<object>().ToArray());
                if (combo.Items.Count > 0)
                    combo.SelectedIndex = 0;
            }
            if (control is TextBox text && field.Default is not null && field.Kind != FieldKind.Flag)
                text.Text = field.Default;
            // Keys match without regard to case, so a repeated key replaces the earlier control in
            // the dictionary while both controls still appear in the layout.
            _controls[field.Key] = control;
            layout.Add((field.Label, control));
            // The field is kept on the control so FieldEdited can read its ShowWhen rule.
            control.Tag = field;
            switch (control)
            {
                case TextBox t: t.TextChanged += (_, _) => FieldEdited(); break;
                case CheckBox c: c.CheckedChanged += (_, _) => FieldEdited(); break;
                case ComboBox combo2: combo2.SelectedIndexChanged += (_, _) => FieldEdited(); break;
            }
        }
        var form = Ui.Form(layout.ToArray());
        form.Font = Ui.Body;
        _sourceFields.Controls.Add(form);
        // Applies the ShowWhen rules once to the fresh controls and resets any earlier test
        // result.
        FieldEdited();
    }

    private void FieldEdited()
    {
        foreach (var control in _controls.Values)
        {
            if (control.Tag is not ConnectionField field || string.IsNullOrEmpty(field.ShowWhen))
                continue;
            // ShowWhen has the form key=value and is split at the first '=' only, so the value may
            // itself contain '='. With "mode=server", the control is enabled only while the
            // control keyed "mode" reads "server" in any case. A rule without '=' or naming an
            // unknown key leaves the control disabled.
            var parts = field.ShowWhen.Split('=', 2);
            control.Enabled = parts.Length == 2
                              && _controls.TryGetValue(parts[0], out var other)
                              && string.Equals(ValueOf(other), parts[1], StringComparison.OrdinalIgnoreCase);
        }
        // After any edit the last test no longer describes the current inputs, so the step falls
        // back to incomplete and the shared connected flag is cleared.
        _sourceOk = false;
        _sourceResult.Text = "";
        State.Connected = false;
        Changed();
    }

    /// <summary>
    /// Checkbox values are "true" or "false", so they compare with ShowWhen values and Flag
    /// defaults in the same form.
    /// </summary>
    private static string ValueOf(Control c) => c switch
    {
        CheckBox b => b.Checked ? "true" : "false",
        ComboBox combo => combo.SelectedItem?.ToString() ?? "",
        TextBox text => text.Text,
        _ => "",
    };

    private void CaptureInputs()
    {
        var connection = State.Connection;
        if (Chosen is not null)
            connection.SourceId = Chosen.Descriptor.Id;
        // Masked inputs are stored exactly as typed, while other values are trimmed; entries are
        // set key by key and existing ones are not cleared first.
        foreach (var (key, control) in _controls)
            connection.Source[key] = control is TextBox { UseSystemPasswordChar: true } tb ? tb.Text : ValueOf(control).Trim();
        connection.EdgeUrl = _edge.Text.Trim();
        connection.TalroriaUser = _talroriaUser.Text.Trim();
        // The password is not trimmed, unlike the address and user name.
        connection.TalroriaPassword = _talroriaPassword.Text;
    }

    /// <summary>
    /// The last argument disables the test button while the call runs.
    /// </summary>
    public Task TestSourceAsync() => RunAsync("Connecting to the old system...", async () =>
    {
        CaptureInputs();
        try
        {
            var summary = await State.Service().TestSourceAsync();
            _sourceOk = true;
            State.Connected = true;
            _sourceResult.ForeColor = Ui.Success;
            _sourceResult.Text = "Connected: " + summary;
            Say("Connected to " + State.Adapter!.Descriptor.DisplayName + " (read-only).");
        }
        catch
        {
            // On failure the step is marked incomplete, and the exception is rethrown so RunAsync
            // still receives it.
            _sourceOk = false;
            _sourceResult.ForeColor = Ui.Danger;
            _sourceResult.Text = "Not connected";
            throw;
        }
    }, on => _testSource.Enabled = !on);

    public Task TestTalroriaAsync() => RunAsync("Signing in to Talroria...", async () =>
    {
        CaptureInputs();
        try
        {
            var summary = await State.Service().TestTalroriaAsync();
            _talroriaOk = true;
            _talroriaResult.ForeColor = Ui.Success;
            _talroriaResult.Text = summary;
            Say(summary);
        }
        catch
        {
            _talroriaOk = false;
            _talroriaResult.ForeColor = Ui.Danger;
            _talroriaResult.Text = "Not signed in";
            throw;
        }
    }, on => _testTalroria.Enabled = !on);

    /// <summary>
    /// True only after a successful Talroria sign-in test with no later edit to the Talroria
    /// fields.
    /// </summary>
    public bool TalroriaVerified => _talroriaOk;

    public override Task OnEnterAsync()
    {
        // Only copies the current values into State.Connection; no connection is tested here.
        CaptureInputs();
        return Task.CompletedTask;
    }
}
