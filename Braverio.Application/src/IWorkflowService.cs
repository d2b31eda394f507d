/*
 * Contract for reading valuation cases with their event histories and moving a case through its
 * workflow: assignment, acceptance, review, approval, return for revision and completion. Every
 * mutating member takes the acting user's id and display name, and Save takes an action and
 * details text with defaults. Case documents are added and deleted through the same contract.
 */
using Braverio.Core;
using Braverio.Identity;
using Braverio.Sources;
using System;
using System.Collections.Generic;

namespace Braverio.Application;

public interface IWorkflowService
{
    ValuationCase Get(string caseId);
    ValuationCase GetByAssessment(string assessmentId);
    /// <summary>
    /// includeAll widens the listing beyond userId; limit and offset page the result, 500 and 0 by
    /// default.
    /// </summary>
    IList<ValuationCase> List(string userId, bool includeAll, int limit = 500, int offset = 0);
    IList<WorkflowEvent> ListEvents(string caseId);
    CardCompletenessResult CheckCompleteness(ValuationCase value);
    void Save(ValuationCase value, string actorUserId, string actorName, string action = "Карточка обновлена", string details = "");
    void Assign(ValuationCase value, string assigneeUserId, string assigneeName, DateTime dueDate, string actorUserId, string actorName);
    void Accept(ValuationCase value, string actorUserId, string actorName);
    void SendForReview(ValuationCase value, string actorUserId, string actorName);
    void Approve(ValuationCase value, string actorUserId, string actorName, string comment);
    void ReturnForRevision(ValuationCase value, string actorUserId, string actorName, string comment);
    void Complete(ValuationCase value, string actorUserId, string actorName);
    void AddDocument(CaseDocument document, string actorUserId, string actorName);
    void DeleteDocument(string documentId, string actorUserId, string actorName);
}
