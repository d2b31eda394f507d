/*
 * Defines storage for valuation cases, their attached documents and a per-case WorkflowEvent
 * history. The write methods take the acting user's id and name, and SaveCase also takes an action
 * label and details text.
 */
using System.Collections.Generic;

namespace Braverio.Core
{
    public interface IValuationCaseRepository
    {
        void SaveCase(ValuationCase value, string actorUserId, string actorName, string action, string details);
        ValuationCase GetCase(string id);
        ValuationCase GetCaseByAssessment(string assessmentId);
        IList<ValuationCase> ListCases(string userId, bool includeAll, int limit, int offset);
        void AddDocument(CaseDocument document, string actorUserId, string actorName);
        void DeleteDocument(string documentId, string actorUserId, string actorName);
        IList<CaseDocument> ListDocuments(string caseId);
        IList<WorkflowEvent> ListEvents(string caseId);
    }
}
