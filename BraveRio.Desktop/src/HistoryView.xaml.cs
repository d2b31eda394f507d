/*
 * Lists workflow events across the user's cases, newest first. Refresh fetches up to 500 cases,
 * either the user's own or all cases when the flag allows. It loads each case's events and
 * flattens them into HistoryRow items, each carrying the case number, a fallback user name and a
 * compact status-change text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Braverio.Core;
using Braverio.Database;

namespace BraveRio.Desktop;

internal sealed class HistoryRow
{
    public DateTime OccurredAt { get; set; }
    /// <summary>
    /// Formats as day.month.year with 24-hour hours and minutes.
    /// </summary>
    public string OccurredAtText => OccurredAt.ToString("dd.MM.yyyy HH:mm");
    public string CaseNumber { get; set; }
    public string UserName { get; set; }
    public string Action { get; set; }
    public string StatusChange { get; set; }
    public string Details { get; set; }
}

public partial class HistoryView : UserControl, IDisposable
{
    private readonly AssessmentRepository repository;
    private readonly string userId;
    private readonly bool includeAll;

    public HistoryView(string currentUserId, bool canViewAll, AssessmentRepository sharedRepository)
    {
        InitializeComponent();
        userId = currentUserId;
        includeAll = canViewAll;
        repository = sharedRepository ?? throw new ArgumentNullException(nameof(sharedRepository));
        Loaded += (_, _) => Refresh();
    }

    internal void Refresh()
    {
        // Events are requested per case, so one refresh makes one ListEvents call for each listed
        // case.
        var rows = repository.ListCases(userId, includeAll, limit: 500)
            .SelectMany(value => repository.ListEvents(value.Id).Select(item => new HistoryRow
            {
                OccurredAt = item.OccurredAt,
                CaseNumber = value.Number,
                UserName = string.IsNullOrWhiteSpace(item.UserName) ? "Система" : item.UserName,
                Action = item.Action,
                StatusChange = StatusChange(item),
                Details = item.Details
            }))
            .OrderByDescending(item => item.OccurredAt)
            .ToList();

        EventsGrid.ItemsSource = rows;
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// When both statuses are set they are joined with an arrow, so from "A" to "B" gives "A → B".
    /// With one side blank the other is shown alone, and with both blank a dash is shown.
    /// </summary>
    private static string StatusChange(WorkflowEvent item)
    {
        if (string.IsNullOrWhiteSpace(item.FromStatus) && string.IsNullOrWhiteSpace(item.ToStatus))
        {
            return "—";
        }

        if (string.IsNullOrWhiteSpace(item.FromStatus))
        {
            return item.ToStatus;
        }

        if (string.IsNullOrWhiteSpace(item.ToStatus))
        {
            return item.FromStatus;
        }

        return item.FromStatus + " → " + item.ToStatus;
    }

    public void Dispose()
    {
    }
}
