/*
 * Describes a file attached to a valuation case, tagged with a kind and linked back to its case by
 * ValuationCaseId.
 */
using System;

namespace Braverio.Core
{
    /// <summary>
    /// CardCompleteness accepts only Ownership or Cadastral as a title document. It detects photos
    /// through IsPhoto, not through the Photo* kinds.
    /// </summary>
    public enum CaseDocumentKind
    {
        Identity = 0,
        Ownership = 1,
        Technical = 2,
        Cadastral = 3,
        PhotoExterior = 4,
        PhotoInterior = 5,
        PhotoLocation = 6,
        Other = 7
    }

    public sealed class CaseDocument
    {
        public CaseDocument()
        {
            Id = Guid.NewGuid().ToString("N");
            // Stamped with local time when the object is created.
            AddedAt = DateTime.Now;
        }

        public string Id { get; set; }
        public string ValuationCaseId { get; set; }
        public CaseDocumentKind Kind { get; set; }
        public string FileName { get; set; }
        public string StoredPath { get; set; }
        public long SizeBytes { get; set; }
        public string AddedBy { get; set; }
        public DateTime AddedAt { get; set; }
        public bool IsPhoto { get; set; }
    }
}
