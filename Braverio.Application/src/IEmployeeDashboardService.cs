/*
 * Declares two service contracts: one loads a user's dashboard snapshot and the team list and
 * deletes a task by assessment id; the other loads an effectiveness snapshot for a viewer.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braverio.Core;
using Braverio.Identity;

namespace Braverio.Application;

public interface IEmployeeDashboardService
{
    Task<DashboardSnapshot> LoadAsync(User user, CancellationToken cancellationToken = default);
    Task<IList<TeamMemberSnapshot>> LoadTeamAsync(CancellationToken cancellationToken = default);
    Task DeleteTaskAsync(string assessmentId, User user, CancellationToken cancellationToken = default);
}

public interface IEmployeeEffectivenessService
{
    /// <summary>
    /// Synchronous, unlike the dashboard methods, and takes no cancellation token.
    /// </summary>
    EmployeeEffectivenessSnapshot Load(User viewer);
}
