/*
 * Builds an effectiveness snapshot for a signed-in viewer. The viewer's permissions decide the
 * scope: organization, team or self. That scope limits which current employees are listed and
 * whether cases are loaded beyond the viewer's own. Cases are read page by page and topped up with
 * assessments that no loaded case references. They are then filtered to visible assignees and
 * enriched with workflow events and, for non-terminal cases, object counts. The calculator
 * produces one row per employee, and the rows are returned sorted by name with fixed explanatory
 * notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braverio.Core;
using Braverio.Identity;

namespace Braverio.Application
{
	public sealed class EmployeeEffectivenessService : IEmployeeEffectivenessService
	{
		private const int PageSize = 500;
		private readonly IIdentityService identities;
		private readonly IAssessmentRepository assessments;
		private readonly IValuationCaseRepository cases;
		private readonly IAuthorizationService authorization;

		/// <summary>
		/// Reuses the case repository as the assessment source when it implements that interface.
		/// Otherwise assessments stay null, and the fallback and object-count steps are skipped.
		/// </summary>
		public EmployeeEffectivenessService(IIdentityService identityService, IValuationCaseRepository caseRepository, IAuthorizationService authorizationService)
			: this(identityService, caseRepository as IAssessmentRepository, caseRepository, authorizationService) { }

		public EmployeeEffectivenessService(IIdentityService identityService, IAssessmentRepository assessmentRepository, IValuationCaseRepository caseRepository, IAuthorizationService authorizationService)
		{
			identities = identityService ?? throw new ArgumentNullException("identityService");
			// Assessments may be null, unlike the other dependencies; every use checks for null
			// first.
			assessments = assessmentRepository;
			cases = caseRepository ?? throw new ArgumentNullException("caseRepository");
			authorization = authorizationService ?? throw new ArgumentNullException("authorizationService");
		}

		public EmployeeEffectivenessSnapshot Load(User viewer)
		{
			if (viewer == null || string.IsNullOrWhiteSpace(viewer.Id)) throw new UnauthorizedAccessException("Для просмотра показателей необходимо войти в систему.");
			if (!authorization.HasPermission(viewer, "Effectiveness.ViewSelf")) throw new UnauthorizedAccessException("Нет доступа к показателям эффективности.");
			// The view-self permission must be held before any wider scope is considered.
			var scope = ResolveScope(viewer);
			var employees = VisibleUsers(viewer, scope);
			var visibleIds = new HashSet<string>(employees.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
			// Team scope still loads all cases, even when the viewer has no department. The
			// visibleIds filter below then narrows them to the viewer.
			var includeAll = scope != EmployeeEffectivenessScope.Self;
			var allCases = LoadCases(viewer.Id, includeAll);
			AddAssessmentFallbacks(allCases, viewer.Id, includeAll);
			// Cases with no assignee, or with an assignee outside the visible set, are dropped
			// before any per-case lookups are made.
			var visibleCases = allCases.Where(x => !string.IsNullOrWhiteSpace(x.AssignedTo) && visibleIds.Contains(x.AssignedTo)).ToList();
			var eventsByCase = new Dictionary<string, IList<WorkflowEvent>>(StringComparer.OrdinalIgnoreCase);
			// One events call is made per visible case. A null result becomes an empty list, so
			// the calculator always finds an entry.
			foreach (var item in visibleCases) eventsByCase[item.Id] = cases.ListEvents(item.Id) ?? new List<WorkflowEvent>();
			// Object counts are only computed for cases that are not in a terminal status. Case
			// ids must be unique here, because ToDictionary throws on duplicate keys.
			var objectCountsByCase = visibleCases.Where(x => !EmployeeEffectivenessCalculator.IsTerminalStatus(x.Status))
				.ToDictionary(x => x.Id, CountObjects, StringComparer.OrdinalIgnoreCase);
			var rows = employees
				.Select(employee => EmployeeEffectivenessCalculator.Calculate(employee, visibleCases.Where(x => string.Equals(x.AssignedTo, employee.Id, StringComparison.OrdinalIgnoreCase)), eventsByCase, objectCountsByCase))
				.OrderBy(x => x.FullName, StringComparer.CurrentCultureIgnoreCase)
				.ToList();
			var result = new EmployeeEffectivenessSnapshot { Scope = scope, ScopeCaption = ScopeCaption(viewer, scope), Employees = rows };
			result.DataLimitations.Add("Заказчик и номер показываются по ближайшей по сроку активной заявке; остальные сворачиваются в «ещё N».");
			result.DataLimitations.Add("Объекты суммируются по всем активным заявкам: основной объект и отдельные строения внутри карточки оценки.");
			result.DataLimitations.Add("«Не в срок» включает активные просроченные заявки и завершённые позже срока; карточки без срока не учитываются.");
			result.DataLimitations.Add("Средний цикл считается от принятия заявки оценщиком до первого перехода в статус «Завершена»; ожидание у администратора не включается.");
			result.DataLimitations.Add("Средний цикл выводится только по заявкам, где зафиксированы и принятие в работу, и завершение.");
			// This note matches VisibleUsers, which falls back to the viewer alone when a team
			// viewer has no department.
			if (scope == EmployeeEffectivenessScope.Team && string.IsNullOrWhiteSpace(viewer.Department))
				result.DataLimitations.Add("Подразделение руководителя не указано, поэтому доступны только его личные показатели.");
			return result;
		}

		private EmployeeEffectivenessScope ResolveScope(User viewer)
		{
			// Permissions are checked from widest to narrowest, so a viewer holding several gets
			// the widest scope.
			if (authorization.HasPermission(viewer, "Effectiveness.ViewOrganization")) return EmployeeEffectivenessScope.Organization;
			if (authorization.HasPermission(viewer, "Effectiveness.ViewTeam")) return EmployeeEffectivenessScope.Team;
			return EmployeeEffectivenessScope.Self;
		}

		private IList<User> VisibleUsers(User viewer, EmployeeEffectivenessScope scope)
		{
			var users = identities.ListUsers().Where(IsCurrentEmployee).ToList();
			// The viewer is appended when not found among current employees, for example when
			// dismissed, so their own row is always present.
			if (users.All(x => !string.Equals(x.Id, viewer.Id, StringComparison.OrdinalIgnoreCase))) users.Add(viewer);
			if (scope == EmployeeEffectivenessScope.Organization) return users;
			if (scope == EmployeeEffectivenessScope.Team && !string.IsNullOrWhiteSpace(viewer.Department))
				return users.Where(x => string.Equals(x.Id, viewer.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Department, viewer.Department, StringComparison.CurrentCultureIgnoreCase)).ToList();
			return users.Where(x => string.Equals(x.Id, viewer.Id, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		private List<ValuationCase> LoadCases(string userId, bool includeAll)
		{
			var result = new List<ValuationCase>();
			// Pages are requested until one returns fewer than PageSize items. For example, 1200
			// cases arrive as 500, 500 and 200. An exact multiple of 500 costs one extra, empty
			// request.
			for (int offset = 0; ; offset += PageSize)
			{
				var page = cases.ListCases(userId, includeAll, PageSize, offset) ?? new List<ValuationCase>();
				result.AddRange(page);
				if (page.Count < PageSize) break;
			}
			return result;
		}

		private void AddAssessmentFallbacks(ICollection<ValuationCase> target, string userId, bool includeAll)
		{
			if (assessments == null) return;
			// Assessments already linked to a loaded case are skipped, so each assessment
			// contributes at most once.
			var existingIds = new HashSet<string>(target.Where(x => !string.IsNullOrWhiteSpace(x.AssessmentId)).Select(x => x.AssessmentId), StringComparer.OrdinalIgnoreCase);
			for (int offset = 0; ; offset += PageSize)
			{
				var page = assessments.ListForUser(userId, includeAll, PageSize, offset) ?? new List<AssessmentSummary>();
				foreach (var assessment in page)
				{
					if (assessment == null || string.IsNullOrWhiteSpace(assessment.Id) || existingIds.Contains(assessment.Id)) continue;
					var full = assessments.Get(assessment.Id);
					// The "assessment:" prefix keeps synthetic ids apart from real case ids. If
					// the full assessment cannot be loaded, ModifiedAt stands in for CreatedAt.
					target.Add(new ValuationCase { Id = "assessment:" + assessment.Id, AssessmentId = assessment.Id, Number = assessment.Number, AssignedTo = assessment.OwnerUserId, Status = ParseStatus(assessment.Status), CreatedAt = full == null ? assessment.ModifiedAt : full.CreatedAt, ModifiedAt = assessment.ModifiedAt });
					// Recording the id here skips the same assessment if it appears again on a
					// later page.
					existingIds.Add(assessment.Id);
				}
				if (page.Count < PageSize) break;
			}
		}

		private static ValuationWorkflowStatus ParseStatus(string value)
		{
			foreach (ValuationWorkflowStatus status in Enum.GetValues(typeof(ValuationWorkflowStatus)))
			{
				// A status matches either its Russian label, ignoring case in the current culture,
				// or its enum name; any unmatched text becomes Draft.
				if (string.Equals(WorkflowLabels.Russian(status), value, StringComparison.CurrentCultureIgnoreCase) || string.Equals(status.ToString(), value, StringComparison.OrdinalIgnoreCase)) return status;
			}
			return ValuationWorkflowStatus.Draft;
		}

		private static bool IsCurrentEmployee(User user)
		{
			return user != null && !string.IsNullOrWhiteSpace(user.Id) && user.Status != UserStatus.Dismissed;
		}

		private int CountObjects(ValuationCase item)
		{
			// Cases without a linked assessment, or with no assessment source, count as one
			// object.
			if (item == null || assessments == null || string.IsNullOrWhiteSpace(item.AssessmentId)) return 1;
			return EmployeeEffectivenessCalculator.CountAssessmentObjects(assessments.Get(item.AssessmentId));
		}

		private static string ScopeCaption(User viewer, EmployeeEffectivenessScope scope)
		{
			if (scope == EmployeeEffectivenessScope.Organization) return "Организация";
			if (scope == EmployeeEffectivenessScope.Team && !string.IsNullOrWhiteSpace(viewer.Department)) return "Команда · " + viewer.Department;
			return "Личные показатели";
		}
	}
}
