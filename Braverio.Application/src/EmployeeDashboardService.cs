/*
 * Builds an employee's dashboard and a team list from the assessment and user repositories, and
 * deletes a task after an ownership check. Each public method runs on the thread pool through
 * Task.Run and checks the cancellation token once, before any repository call. LoadAsync maps up
 * to 500 assessments into display items, fills in placeholder labels for blank fields, then
 * tallies the items into counters by exact status text. A status outside the fixed label sets is
 * still listed but adds to no counter.
 */
using Braverio.Core;
using Braverio.Identity;

namespace Braverio.Application;

/// <summary>
/// Display row for one assessment. LoadAsync fills Object and Type from the same PropertyType value
/// and never sets DueDate.
/// </summary>
public sealed class DashboardItem { public string? Id { get; set; } public string? Number { get; set; } public string? Object { get; set; } public string? Address { get; set; } public string? Type { get; set; } public string? Status { get; set; } public string? Responsible { get; set; } public DateTime ModifiedAt { get; set; } public DateTime? DueDate { get; set; } }
/// <summary>
/// LocalDrafts counts items with the draft label, which includes assessments whose stored status
/// was blank, because LoadAsync substitutes that label for them.
/// </summary>
public sealed class DashboardSnapshot { public int NewTasks { get; set; } public int InProgress { get; set; } public int UnderReview { get; set; } public int NeedsRevision { get; set; } public int CompletedThisMonth { get; set; } public int LocalDrafts { get; set; } public IList<DashboardItem> Items { get; set; } = new List<DashboardItem>(); }
public sealed class TeamMemberSnapshot { public string? FullName { get; set; } public string? Role { get; set; } public string? Position { get; set; } public string? Status { get; set; } public DateTime? LastLoginAt { get; set; } public int ActiveValuations { get; set; } }

public sealed class EmployeeDashboardService : IEmployeeDashboardService
{
    private readonly IAssessmentRepository assessments; private readonly IUserRepository users;
    public EmployeeDashboardService(IAssessmentRepository assessmentRepository, IUserRepository userRepository) { assessments = assessmentRepository; users = userRepository; }
    /// <summary>
    /// Only the ChiefAdministrator and Director role ids get the privileged flag; a null user gets
    /// false and a null id. Responsible falls back to the unassigned label when the owner id is
    /// blank or not among the listed users. CompletedThisMonth compares ModifiedAt with the first
    /// day of the current month. For example, on the 15th an approved item modified on the 2nd
    /// counts, but one modified on the last day of the previous month does not.
    /// </summary>
    public Task<DashboardSnapshot> LoadAsync(User user, CancellationToken cancellationToken = default) => Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); var privileged = user is not null && (user.RoleId == "ChiefAdministrator" || user.RoleId == "Director"); var items = assessments.ListForUser(user?.Id, privileged, 500, 0); var names = users.ListUsers().ToDictionary(x => x.Id, x => x.FullName); var list = items.Select(x => new DashboardItem { Id = x.Id, Number = x.Number, Object = string.IsNullOrWhiteSpace(x.PropertyType) ? "Объект оценки" : x.PropertyType, Address = x.Address, Type = x.PropertyType, Status = string.IsNullOrWhiteSpace(x.Status) ? "Черновик" : x.Status, Responsible = !string.IsNullOrWhiteSpace(x.OwnerUserId) && names.ContainsKey(x.OwnerUserId) ? names[x.OwnerUserId] : "Не назначен", ModifiedAt = x.ModifiedAt }).ToList(); return new DashboardSnapshot { NewTasks = list.Count(x => x.Status == "Новая" || x.Status == "Назначена"), InProgress = list.Count(x => x.Status == "В работе" || x.Status == "Поиск аналогов" || x.Status == "Корректировки"), UnderReview = list.Count(x => x.Status == "На проверке" || x.Status == "Готова к проверке"), NeedsRevision = list.Count(x => x.Status == "Требует доработки"), CompletedThisMonth = list.Count(x => (x.Status == "Завершена" || x.Status == "Утверждена") && x.ModifiedAt >= new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)), LocalDrafts = list.Count(x => x.Status == "Черновик"), Items = list }; }, cancellationToken);
    /// <summary>
    /// Every status other than Active, Vacation and Blocked is shown with the last label.
    /// ActiveValuations is always 0 here.
    /// </summary>
    public Task<IList<TeamMemberSnapshot>> LoadTeamAsync(CancellationToken cancellationToken = default) => Task.Run<IList<TeamMemberSnapshot>>(() => { cancellationToken.ThrowIfCancellationRequested(); return users.ListUsers().Select(x => new TeamMemberSnapshot { FullName = x.FullName, Role = SystemRoles.Russian(x.RoleId), Position = x.JobTitle, Status = x.Status == UserStatus.Active ? "Активен" : x.Status == UserStatus.Vacation ? "Отпуск" : x.Status == UserStatus.Blocked ? "Заблокирован" : "Уволен", LastLoginAt = x.LastLoginAt, ActiveValuations = 0 }).ToList(); }, cancellationToken);
    /// <summary>
    /// A missing assessment returns silently, without an error. Deletion goes ahead only for the
    /// ChiefAdministrator role or for the owner, with ids compared case-insensitively. A null user
    /// is always refused with UnauthorizedAccessException.
    /// </summary>
    public Task DeleteTaskAsync(string assessmentId, User? user, CancellationToken cancellationToken = default) => Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); var item = assessments.Get(assessmentId); if (item is null) return; if (user?.RoleId != "ChiefAdministrator" && (user is null || !string.Equals(item.OwnerUserId, user.Id, StringComparison.OrdinalIgnoreCase))) throw new UnauthorizedAccessException("Можно удалять только собственные задачи."); assessments.Delete(assessmentId); }, cancellationToken);
}
