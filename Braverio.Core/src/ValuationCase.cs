/*
 * Models the workflow side of a valuation. A ValuationCase links to one Assessment by AssessmentId
 * and carries assignment, review, signature and customer data, plus its comments, documents and
 * event history. The status enum orders the stages, and WorkflowLabels maps each stage to a
 * Russian caption. CardCompleteness scores a case together with its assessment against eight
 * required items, giving a rounded percent and the captions of what is missing;
 * CardCompletenessResult.Summary joins these into one line.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Core
{
    /// <summary>
    /// Each member's number is fixed explicitly, so adding or reordering members leaves the other
    /// values unchanged. Draft is 0, the default of an uninitialized field.
    /// </summary>
    public enum ValuationWorkflowStatus
    {
        Draft = 0,
        New = 1,
        Assigned = 2,
        InProgress = 3,
        SearchingComparables = 4,
        Adjustments = 5,
        ReadyForReview = 6,
        UnderReview = 7,
        NeedsRevision = 8,
        Approved = 9,
        Completed = 10,
        Archived = 11,
        Cancelled = 12
    }

    public sealed class ValuationCase
    {
        public ValuationCase()
        {
            Id = Guid.NewGuid().ToString("N");
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Status = ValuationWorkflowStatus.Draft;
            // RevisionNumber and Version both start at 1, not 0.
            RevisionNumber = 1;
            Version = 1;
            Comments = new List<ValuationComment>();
            Documents = new List<CaseDocument>();
            Events = new List<WorkflowEvent>();
        }

        public string Id { get; set; }
        public string AssessmentId { get; set; }
        public string Number { get; set; }
        public string Title { get; set; }
        public string Address { get; set; }
        public string PropertyType { get; set; }
        public ValuationWorkflowStatus Status { get; set; }
        public string CreatedBy { get; set; }
        public string AssignedTo { get; set; }
        public string InspectorUserId { get; set; }
        public string Reviewer { get; set; }
        public string ApprovedBy { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public string Source { get; set; }
        public string ExternalNumber { get; set; }
        public string SourceMessageId { get; set; }
        public string ReviewComment { get; set; }
        public string ReportPath { get; set; }
        public bool IsSigned { get; set; }
        public string SignedBy { get; set; }
        public DateTime? SignedAt { get; set; }
        public string SignatureThumbprint { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? AssignedAt { get; set; }
        public DateTime? AcceptedAt { get; set; }
        public int RevisionNumber { get; set; }
        public long Version { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        /// <summary>
        /// The private setters keep these list instances fixed; whatever fills them changes only
        /// their contents.
        /// </summary>
        public List<ValuationComment> Comments { get; private set; }
        public List<CaseDocument> Documents { get; private set; }
        public List<WorkflowEvent> Events { get; private set; }
    }

    public sealed class CardCompletenessResult
    {
        public CardCompletenessResult()
        {
            Missing = new List<string>();
        }

        public int Percent { get; set; }
        public bool IsComplete { get; set; }
        public List<string> Missing { get; private set; }

        public string Summary
        {
            get
            {
                // When incomplete, the missing captions follow a Russian prefix, separated by a
                // comma and a space.
                return IsComplete ? "Карточка заполнена" : "Не хватает: " + string.Join(", ", Missing);
            }
        }
    }

    public static class CardCompleteness
    {
        /// <summary>
        /// Either argument may be null. Each check that needs the null object then fails and adds
        /// its caption to Missing, so null input gives a low score instead of an exception.
        /// </summary>
        public static CardCompletenessResult Check(ValuationCase value, Assessment assessment)
        {
            var result = new CardCompletenessResult();
            // Must equal the number of Need calls below. If a check is added without raising this
            // value, Percent can exceed 100 and ready == total can never hold.
            int total = 8;
            int ready = 0;

            Need(!string.IsNullOrWhiteSpace(value == null ? null : value.CustomerName), "заказчик", result, ref ready);
            Need(!string.IsNullOrWhiteSpace(value == null ? null : value.AssignedTo), "оценщик", result, ref ready);
            Need(!string.IsNullOrWhiteSpace(value == null ? null : value.InspectorUserId), "осмотрщик", result, ref ready);
            Need(assessment != null && !string.IsNullOrWhiteSpace(assessment.Address), "адрес", result, ref ready);
            Need(assessment != null && !string.IsNullOrWhiteSpace(assessment.PropertyType), "тип объекта", result, ref ready);
            // A null TotalArea counts as 0, so null, zero and negative areas all fail this item.
            Need(assessment != null && (assessment.TotalArea ?? 0) > 0, "площадь", result, ref ready);
            // Only an Ownership or Cadastral document satisfies this item; any other kind does
            // not.
            Need(value != null && value.Documents.Exists(delegate(CaseDocument x) { return x.Kind == CaseDocumentKind.Ownership || x.Kind == CaseDocumentKind.Cadastral; }), "правоустанавливающий документ", result, ref ready);
            // Uses the IsPhoto flag, not the Photo* kinds, so a photo counts only if IsPhoto is
            // set.
            Need(value != null && value.Documents.Exists(delegate(CaseDocument x) { return x.IsPhoto; }), "фотографии осмотра", result, ref ready);

            // Example: 5 of 8 ready gives 62.5, which Math.Round's default round-half-to-even rule
            // turns into 62; 7 of 8 gives 87.5, which rounds to 88.
            result.Percent = (int)Math.Round(ready * 100.0 / total);
            result.IsComplete = ready == total;
            return result;
        }

        /// <summary>
        /// Each call either counts one ready item or records its caption, so Missing keeps the
        /// order of the checks.
        /// </summary>
        private static void Need(bool condition, string caption, CardCompletenessResult result, ref int ready)
        {
            if (condition)
            {
                ready++;
            }
            else
            {
                result.Missing.Add(caption);
            }
        }
    }

    public sealed class ValuationComment
    {
        public string Id { get; set; }
        public string ValuationCaseId { get; set; }
        public string AuthorUserId { get; set; }
        public string Text { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool InternalOnly { get; set; }
    }

    public static class WorkflowLabels
    {
        /// <summary>
        /// Draft has no case of its own; like any value outside the enum, it falls to the default
        /// draft caption.
        /// </summary>
        public static string Russian(ValuationWorkflowStatus status)
        {
            switch (status)
            {
                case ValuationWorkflowStatus.New: return "Новая";
                case ValuationWorkflowStatus.Assigned: return "Назначена";
                case ValuationWorkflowStatus.InProgress: return "В работе";
                case ValuationWorkflowStatus.SearchingComparables: return "Поиск аналогов";
                case ValuationWorkflowStatus.Adjustments: return "Корректировки";
                case ValuationWorkflowStatus.ReadyForReview: return "Готова к проверке";
                case ValuationWorkflowStatus.UnderReview: return "На проверке";
                case ValuationWorkflowStatus.NeedsRevision: return "Требует доработки";
                case ValuationWorkflowStatus.Approved: return "Утверждена";
                case ValuationWorkflowStatus.Completed: return "Завершена";
                case ValuationWorkflowStatus.Archived: return "Архив";
                case ValuationWorkflowStatus.Cancelled: return "Отменена";
                default: return "Черновик";
            }
        }
    }
}
