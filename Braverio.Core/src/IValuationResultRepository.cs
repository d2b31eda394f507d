/*
 * Defines storage for valuation result snapshots keyed by assessment; only the latest snapshot is
 * read back.
 */
namespace Braverio.Core
{
    public interface IValuationResultRepository
    {
        void SaveValuationResult(ValuationResultSnapshot result);
        ValuationResultSnapshot GetLatestValuationResult(string assessmentId);
    }
}
