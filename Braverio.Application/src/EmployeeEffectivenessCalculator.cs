/*
 * Computes one employee's effectiveness row from their valuation cases and per-case workflow
 * events, without touching storage. Calculate copies the event and object-count maps into
 * case-insensitive dictionaries and sets aside the non-terminal cases as active. It then walks
 * every case once to count completions, revision returns, deadline hits and cycle times. Events
 * are recognised by their target status text, either the Russian label or the enum name, or by
 * word stems in their action text. CountAssessmentObjects is a separate helper that counts the
 * objects in one assessment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braverio.Core;
using Braverio.Identity;

namespace Braverio.Application;

/// <summary>Чистый расчёт карты эффективности; не зависит от WPF и БД.</summary>
public static class EmployeeEffectivenessCalculator
{
    /// <summary>
    /// Only employee is required. Null cases, events or object counts act as empty, and
    /// referenceDate defaults to today, truncated to a date.
    /// </summary>
    public static EmployeeEffectivenessRow Calculate(
        User employee,
        IEnumerable<ValuationCase> employeeCases,
        IDictionary<string, IList<WorkflowEvent>> eventsByCase,
        IDictionary<string, int> objectCountsByCase = null,
        DateTime? referenceDate = null)
    {
        if (employee == null) throw new ArgumentNullException(nameof(employee));
        var caseList = (employeeCases ?? Enumerable.Empty<ValuationCase>()).ToList();
        // Copying with OrdinalIgnoreCase lets case ids match event keys whatever their letter
        // case.
        var events = eventsByCase == null
            ? new Dictionary<string, IList<WorkflowEvent>>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, IList<WorkflowEvent>>(eventsByCase, StringComparer.OrdinalIgnoreCase);
        var objectCounts = objectCountsByCase == null
            ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(objectCountsByCase, StringComparer.OrdinalIgnoreCase);
        DateTime today = (referenceDate ?? DateTime.Today).Date;
        // Cases without a due date sort last because they use DateTime.MaxValue, so
        // FormatActiveCases shows the case due soonest, with ties broken by creation time.
        List<ValuationCase> active = caseList.Where(x => !IsTerminal(x.Status))
            .OrderBy(x => x.DueDate ?? DateTime.MaxValue)
            .ThenBy(x => x.CreatedAt)
            .ToList();

        int completed = 0, revisionReturns = 0, overdue = 0;
        // Ends true only if there is at least one case and every case has at least one event;
        // otherwise RevisionReturns is reported as null rather than 0.
        bool hasEventHistory = caseList.Count > 0;
        int deadlineSamples = 0, onTime = 0;
        var cycleTimes = new List<TimeSpan>();
        foreach (ValuationCase value in caseList)
        {
            IList<WorkflowEvent> caseEvents = events.ContainsKey(value.Id) && events[value.Id] != null
                ? events[value.Id]
                : new List<WorkflowEvent>();
            if (caseEvents.Count == 0) hasEventHistory = false;
            // The earliest completion event is the one used, so a case completed, reopened and
            // completed again is timed from its first completion.
            var completion = caseEvents.Where(IsCompletion).OrderBy(x => x.OccurredAt).FirstOrDefault();
            DateTime? acceptedAt = ResolveAcceptedAt(value, caseEvents);
            // A case counts as completed either by its current status or by a completion event in
            // its history, so a reopened case that was once completed still counts.
            if (value.Status == ValuationWorkflowStatus.Completed || completion != null) completed++;
            foreach (WorkflowEvent item in caseEvents)
                if (IsRevisionReturn(item)) revisionReturns++;
            // Cases never completed add nothing to deadline or cycle statistics.
            if (completion == null) continue;
            if (value.DueDate != null)
            {
                deadlineSamples++;
                // Only calendar dates are compared, so finishing at any time on the due day counts
                // as on time. A late case reopened since is counted below among the active ones.
                if (completion.OccurredAt.Date <= value.DueDate.Value.Date) onTime++;
                else if (IsTerminal(value.Status)) overdue++;
            }
            // The cycle runs from acceptance to first completion; a completion dated before
            // acceptance gives a negative span and is skipped.
            if (acceptedAt != null && completion.OccurredAt >= acceptedAt.Value)
                cycleTimes.Add(completion.OccurredAt - acceptedAt.Value);
        }
        // Late finished cases still closed were counted above. This adds active cases whose due date is
        // strictly before today; a case due today is not yet overdue.
        overdue += active.Count(x => x.DueDate != null && x.DueDate.Value.Date < today);
        // Example: 4 deadline samples with 3 on time give OnTimePercent 75. With no samples it is
        // null, not 0.
        return new EmployeeEffectivenessRow
        {
            UserId = employee.Id,
            FullName = string.IsNullOrWhiteSpace(employee.FullName) ? employee.UserName : employee.FullName,
            JobTitle = employee.JobTitle,
            Department = employee.Department,
            Role = SystemRoles.Russian(employee.RoleId),
            CustomerDisplay = FormatCustomers(active),
            ActiveCaseDisplay = FormatActiveCases(active),
            ActiveObjectCount = active.Sum(x => objectCounts.TryGetValue(x.Id, out int count) && count > 0 ? count : 1),
            OverdueCases = overdue,
            ActiveCases = active.Count,
            CompletedCases = completed,
            RevisionReturns = hasEventHistory ? revisionReturns : null,
            OnTimePercent = deadlineSamples == 0 ? null : onTime * 100d / deadlineSamples,
            DeadlineSampleSize = deadlineSamples,
            CycleSampleSize = cycleTimes.Count,
            AverageCycleTime = Average(cycleTimes),
            MedianCycleTime = Median(cycleTimes)
        };
    }

    /// <summary>
    /// A null assessment counts as 1. For a land type, matched by either stem in PropertyType, the
    /// plot adds 1 to the non-null buildings: 2 buildings give 3. For any other type the result is
    /// the building count with a floor of 1, so 0 buildings give 1.
    /// </summary>
    public static int CountAssessmentObjects(Assessment assessment)
    {
        if (assessment == null) return 1;
        int buildings = assessment.Buildings == null ? 0 : assessment.Buildings.Count(x => x != null);
        string type = assessment.PropertyType ?? string.Empty;
        bool land = type.IndexOf("зем", StringComparison.CurrentCultureIgnoreCase) >= 0
                    || type.IndexOf("участ", StringComparison.CurrentCultureIgnoreCase) >= 0;
        return land ? 1 + buildings : Math.Max(1, buildings);
    }

    public static bool IsTerminalStatus(ValuationWorkflowStatus status) => IsTerminal(status);

    /// <summary>
    /// Blank names are dropped and duplicates removed ignoring case. Names "A", "a", "B" become the
    /// first name plus " · ещё 1"; no names gives a dash.
    /// </summary>
    private static string FormatCustomers(IList<ValuationCase> activeCases)
    {
        var names = activeCases.Select(x => (x.CustomerName ?? string.Empty).Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (names.Count == 0) return "—";
        return names.Count == 1 ? names[0] : names[0] + " · ещё " + (names.Count - 1);
    }

    private static string FormatActiveCases(IList<ValuationCase> activeCases)
    {
        if (activeCases == null || activeCases.Count == 0) return "нет";
        ValuationCase first = activeCases[0];
        // Uses the first non-blank of number, title and address, falling back to a fixed label.
        string title = FirstNotEmpty(first.Number, first.Title, first.Address, "без номера");
        return activeCases.Count == 1 ? title : title + " · ещё " + (activeCases.Count - 1);
    }

    private static string FirstNotEmpty(params string[] values) =>
        values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

    /// <summary>
    /// Completed, Cancelled and Archived are terminal; every other status counts the case as
    /// active.
    /// </summary>
    private static bool IsTerminal(ValuationWorkflowStatus status) =>
        status == ValuationWorkflowStatus.Completed || status == ValuationWorkflowStatus.Cancelled
        || status == ValuationWorkflowStatus.Archived;

    /// <summary>
    /// Matches either the localized label or the literal enum name, so events written with either
    /// form are recognised.
    /// </summary>
    private static bool IsCompletion(WorkflowEvent value) =>
        value != null
        && (string.Equals(value.ToStatus, WorkflowLabels.Russian(ValuationWorkflowStatus.Completed), StringComparison.CurrentCultureIgnoreCase)
            || string.Equals(value.ToStatus, "Completed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The case's own AcceptedAt takes priority; only when it is null is the earliest acceptance
    /// event used.
    /// </summary>
    private static DateTime? ResolveAcceptedAt(ValuationCase item, IEnumerable<WorkflowEvent> events)
    {
        if (item != null && item.AcceptedAt != null) return item.AcceptedAt.Value;
        WorkflowEvent accepted = (events ?? Enumerable.Empty<WorkflowEvent>()).Where(IsAcceptance)
            .OrderBy(x => x.OccurredAt)
            .FirstOrDefault();
        return accepted == null ? null : accepted.OccurredAt;
    }

    /// <summary>
    /// An action text counts as acceptance only when it contains both stems, not just one.
    /// </summary>
    private static bool IsAcceptance(WorkflowEvent value) =>
        value != null && (string.Equals(value.ToStatus, WorkflowLabels.Russian(ValuationWorkflowStatus.InProgress), StringComparison.CurrentCultureIgnoreCase)
            || string.Equals(value.ToStatus, "InProgress", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(value.Action)
                && value.Action.IndexOf("принят", StringComparison.CurrentCultureIgnoreCase) >= 0
                && value.Action.IndexOf("работ", StringComparison.CurrentCultureIgnoreCase) >= 0));

    /// <summary>
    /// A single event can match by status or by action text, but it is counted once.
    /// </summary>
    private static bool IsRevisionReturn(WorkflowEvent value) =>
        value != null && (string.Equals(value.ToStatus, WorkflowLabels.Russian(ValuationWorkflowStatus.NeedsRevision), StringComparison.CurrentCultureIgnoreCase)
            || string.Equals(value.ToStatus, "NeedsRevision", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(value.Action) && value.Action.IndexOf("доработ", StringComparison.CurrentCultureIgnoreCase) >= 0));

    private static TimeSpan? Average(IList<TimeSpan> values)
    {
        if (values == null || values.Count == 0) return null;
        // The mean is taken in ticks as a double and rounded back to whole ticks.
        return TimeSpan.FromTicks((long)Math.Round(values.Average(x => x.Ticks)));
    }

    private static TimeSpan? Median(IList<TimeSpan> values)
    {
        if (values == null || values.Count == 0) return null;
        long[] ticks = values.Select(x => x.Ticks).OrderBy(x => x).ToArray();
        int middle = ticks.Length / 2;
        // For an even count, the two middle values are averaged with Math.Round. Ticks [1, 3, 4,
        // 10] give (3 + 4) / 2 = 3.5, which rounds to 4.
        if (ticks.Length % 2 == 1) return TimeSpan.FromTicks(ticks[middle]);
        return TimeSpan.FromTicks((long)Math.Round((ticks[middle - 1] + (double)ticks[middle]) / 2));
    }
}
