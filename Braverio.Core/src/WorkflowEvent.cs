/*
 * Records one entry in a valuation case's history: who acted, the action and its details, and the
 * status before and after as text. Each event gets a hex GUID id and a local-time timestamp when
 * constructed.
 */
using System;

namespace Braverio.Core
{
    public sealed class WorkflowEvent
    {
        public WorkflowEvent() { Id = Guid.NewGuid().ToString("N"); OccurredAt = DateTime.Now; }
        public string Id { get; set; }
        public string ValuationCaseId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Action { get; set; }
        public string Details { get; set; }
        public string FromStatus { get; set; }
        public string ToStatus { get; set; }
        public DateTime OccurredAt { get; set; }
    }
}
