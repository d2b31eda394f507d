/*
 * Implements the valuation case workflow over the case and assessment repositories. Each
 * transition method checks its preconditions, sets status and related fields on the passed case
 * object, then persists it through SaveCase with an action and details text. The expected order is
 * Assign, Accept, SendForReview, Approve, Complete. ReturnForRevision can interrupt it, and
 * because it clears IsSigned, a returned case needs approval again before Complete succeeds.
 */
using Braverio.Core;
using System;
using System.Collections.Generic;

namespace Braverio.Application;

public sealed class WorkflowService : IWorkflowService
{
    private readonly IValuationCaseRepository cases;
    private readonly IAssessmentRepository assessments;

    /// <summary>
    /// Both repositories are required; a null one throws at construction.
    /// </summary>
    public WorkflowService(IValuationCaseRepository caseRepository, IAssessmentRepository assessmentRepository)
    {
        cases = caseRepository ?? throw new ArgumentNullException(nameof(caseRepository));
        assessments = assessmentRepository ?? throw new ArgumentNullException(nameof(assessmentRepository));
    }

    public ValuationCase Get(string caseId) => cases.GetCase(caseId);
    public ValuationCase GetByAssessment(string assessmentId) => cases.GetCaseByAssessment(assessmentId);
    public IList<ValuationCase> List(string userId, bool includeAll, int limit = 500, int offset = 0) => cases.ListCases(userId, includeAll, limit, offset);
    public IList<WorkflowEvent> ListEvents(string caseId) => cases.ListEvents(caseId);
    /// <summary>
    /// A null case is passed to the completeness check with a null assessment, skipping the
    /// repository lookup.
    /// </summary>
    public CardCompletenessResult CheckCompleteness(ValuationCase value) =>
        CardCompleteness.Check(value, value == null ? null : assessments.Get(value.AssessmentId));

    public void Save(ValuationCase value, string actorUserId, string actorName, string action = "Карточка обновлена", string details = "") =>
        cases.SaveCase(value, actorUserId, actorName, action, details);

    public void Assign(ValuationCase value, string assigneeUserId, string assigneeName, DateTime dueDate, string actorUserId, string actorName)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (string.IsNullOrWhiteSpace(assigneeUserId)) throw new ArgumentException("Выберите оценщика.", nameof(assigneeUserId));
        // Only the date part is compared, so a due date of today is accepted, and the stored due
        // date drops its time of day.
        if (dueDate.Date < DateTime.Today) throw new ArgumentException("Срок выполнения не может быть в прошлом.", nameof(dueDate));
        if (value.Status == ValuationWorkflowStatus.Completed || value.Status == ValuationWorkflowStatus.Cancelled || value.Status == ValuationWorkflowStatus.Archived)
            throw new InvalidOperationException("Завершённую или отменённую заявку нельзя передать в работу.");
        value.AssignedTo = assigneeUserId.Trim();
        value.DueDate = dueDate.Date;
        value.AssignedAt = DateTime.Now;
        // Clearing AcceptedAt means reassignment restarts the cycle: the effectiveness calculator
        // prefers this field when measuring cycle time.
        value.AcceptedAt = null;
        value.Status = ValuationWorkflowStatus.Assigned;
        // The details record the assignee name, or the trimmed id when no name is given, and the
        // due date in dd.MM.yyyy form.
        cases.SaveCase(value, actorUserId, actorName, "Передано оценщику", "Оценщик: " + (string.IsNullOrWhiteSpace(assigneeName) ? value.AssignedTo : assigneeName.Trim()) + "; срок: " + value.DueDate.Value.ToString("dd.MM.yyyy"));
    }

    public void Accept(ValuationCase value, string actorUserId, string actorName)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        // Only the assigned user may accept, with ids compared case-insensitively; anyone else
        // gets UnauthorizedAccessException even if the status is right.
        if (!string.Equals(value.AssignedTo, actorUserId, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Принять заявку может только назначенный оценщик.");
        // This check comes after the identity check, so a wrong user is reported first even when
        // the status is also wrong.
        if (value.Status != ValuationWorkflowStatus.Assigned)
            throw new InvalidOperationException("Заявка должна находиться в статусе «Назначена».");
        value.AcceptedAt = DateTime.Now;
        // The appraiser who accepts the case inspects the object unless an inspector is set.
        if (string.IsNullOrWhiteSpace(value.InspectorUserId)) value.InspectorUserId = value.AssignedTo;
        value.Status = ValuationWorkflowStatus.InProgress;
        cases.SaveCase(value, actorUserId, actorName, "Принято в работу", "Зафиксировано начало рабочего цикла оценщика");
    }

    public void SendForReview(ValuationCase value, string actorUserId, string actorName)
    {
        // The status is changed only after the completeness check passes; an incomplete card
        // throws with the check's summary as the message.
        var check = CheckCompleteness(value);
        if (!check.IsComplete) throw new InvalidOperationException(check.Summary);
        value.Status = ValuationWorkflowStatus.UnderReview;
        cases.SaveCase(value, actorUserId, actorName, "Передано на проверку", "Карточка комплектна");
    }

    /// <summary>
    /// Requires UnderReview. A null comment is stored as an empty string and also used as the saved
    /// details.
    /// </summary>
    public void Approve(ValuationCase value, string actorUserId, string actorName, string comment)
    {
        if (value.Status != ValuationWorkflowStatus.UnderReview)
            throw new InvalidOperationException("Утвердить можно только отчёт, переданный на проверку.");
        value.Status = ValuationWorkflowStatus.Approved;
        value.ApprovedBy = actorUserId;
        value.ReviewComment = comment ?? "";
        cases.SaveCase(value, actorUserId, actorName, "Отчёт утверждён", value.ReviewComment);
    }

    public void ReturnForRevision(ValuationCase value, string actorUserId, string actorName, string comment)
    {
        value.Status = ValuationWorkflowStatus.NeedsRevision;
        value.ReviewComment = string.IsNullOrWhiteSpace(comment) ? "Требуется доработка" : comment.Trim();
        // Each return increments RevisionNumber, so the number equals the count of returns through
        // this method.
        value.RevisionNumber++;
        // Clearing the signature forces the case back through approval, since Complete accepts
        // only a signed or approved case.
        value.IsSigned = false;
        cases.SaveCase(value, actorUserId, actorName, "Возвращено на доработку", value.ReviewComment);
    }

    public void Complete(ValuationCase value, string actorUserId, string actorName)
    {
        // Completion needs either a signature or the Approved status; having one of them is
        // enough.
        if (!value.IsSigned && value.Status != ValuationWorkflowStatus.Approved)
            throw new InvalidOperationException("Сначала передайте отчёт на проверку и утвердите его.");
        value.Status = ValuationWorkflowStatus.Completed;
        cases.SaveCase(value, actorUserId, actorName, "Заявка завершена", "Отчёт готов к передаче");
    }

    /// <summary>
    /// Document changes go straight to the repository with no status checks here.
    /// </summary>
    public void AddDocument(CaseDocument document, string actorUserId, string actorName) => cases.AddDocument(document, actorUserId, actorName);
    public void DeleteDocument(string documentId, string actorUserId, string actorName) => cases.DeleteDocument(documentId, actorUserId, actorName);
}
