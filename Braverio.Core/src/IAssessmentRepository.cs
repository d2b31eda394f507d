/*
 * Defines the storage contract for assessments. Full records are returned by id, and lightweight
 * summary rows are paged by limit and offset, optionally filtered to one owner.
 */
using System.Collections.Generic;

namespace Braverio.Core
{
    public interface IAssessmentRepository
    {
        void Initialize();
        void Save(Assessment assessment);
        Assessment Get(string id);
        IList<AssessmentSummary> List(int limit, int offset);
        IList<AssessmentSummary> ListForUser(string userId, bool includeAll, int limit, int offset);
        void Delete(string id);
    }
}
