/*
 * Shows the contracts that could not be printed as cards in a scrolling stack, above a footer with
 * a hint and a Close button. The window keeps no list of its own: UpdateJobs disposes the old
 * cards and builds new ones from whatever list it is given. Each card's buttons pass that card's
 * FailedContract to the save or remove callback given to the constructor.
 */
namespace LorreTor;

/// <summary>
/// The contracts that could not be printed, newest first, each with its message and the actions
/// to save its original PDF or remove it from the list.
/// </summary>
internal sealed class FailedContractsWindow : Form
{
    /// <summary>
    /// Both callbacks receive the job of the card whose button was clicked.
    /// </summary>
    private readonly Action<FailedContract> _save;
    private readonly Action<FailedContract> _remove;
    private readonly TableLayoutPanel _jobs = CompanionTheme.Stack();

    public FailedContractsWindow(Action<FailedContract> save, Action<FailedContract> remove)
    {
        _save = save;
        _remove = remove;
        Text = "Failed contracts";
        StartPosition = FormStartPosition.CenterScreen;
        // Layout is suspended while the frame is built, so the form lays out once at ResumeLayout.
        SuspendLayout();
        CompanionTheme.SetUp(this, new Size(560, 420), new Size(440, 300));

        // The first column takes the remaining width, so the hint stays at the left and Close sits
        // at the right edge.
        var footer = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle());
        footer.BackColor = CompanionTheme.Surface;
        footer.Padding = new Padding(16, 8, 16, 8);
        var close = CompanionTheme.Action("Close", true);
        close.Click += (_, _) => Close();
        CompanionTheme.AddRow(footer,
            CompanionTheme.Text("Save each original PDF to print it manually.", CompanionTheme.Muted), close);

        CompanionTheme.AttachFrame(this, "Failed contracts", CompanionTheme.Scroller(_jobs), footer, "BrareVan Companion");
        ResumeLayout();
    }

    /// <summary>Rebuilds the list from the jobs, in the order given.</summary>
    public void UpdateJobs(IReadOnlyList<FailedContract> jobs)
    {
        _jobs.SuspendLayout();
        // The controls are copied to a list first, because disposing a control removes it from
        // _jobs.Controls while the loop is running.
        foreach (var control in _jobs.Controls.Cast<Control>().ToList())
            control.Dispose();
        _jobs.RowStyles.Clear();
        // Clearing the row styles and count makes new rows start from zero rather than after the
        // removed ones.
        _jobs.RowCount = 0;
        if (jobs.Count == 0)
            CompanionTheme.AddRow(_jobs, CompanionTheme.Text("There are no failed contracts.", CompanionTheme.Muted));

        foreach (var job in jobs)
        {
            var card = CompanionTheme.Card();
            CompanionTheme.AddRow(card, CompanionTheme.Heading($"Contract {job.Number}"));
            CompanionTheme.AddRow(card, CompanionTheme.Text($"Received {job.ReceivedAt:g}", CompanionTheme.Muted));
            var message = CompanionTheme.Text(job.Message);
            // A fixed width with zero height lets a long message wrap onto more lines inside the
            // card.
            message.MaximumSize = new Size(460, 0);
            CompanionTheme.AddRow(card, message);

            var actions = CompanionTheme.Grid(new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(), new ColumnStyle());
            var save = CompanionTheme.Action("Save original PDF", true);
            save.Margin = new Padding(0, 2, 8, 2);
            var remove = CompanionTheme.Action("Remove");
            // The callbacks rebuild this list, so they run after the click that removes its button.
            save.Click += (_, _) => BeginInvoke(() => _save(job));
            remove.Click += (_, _) => BeginInvoke(() => _remove(job));
            // The empty auto-sized label fills the stretching first column, which pushes both
            // buttons to the right.
            CompanionTheme.AddRow(actions, new Label { AutoSize = true }, save, remove);
            CompanionTheme.AddRow(card, actions);
            CompanionTheme.AddRow(_jobs, card);
        }
        _jobs.ResumeLayout();
    }
}
