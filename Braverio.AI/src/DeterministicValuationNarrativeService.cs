/*
 * Builds a fixed-template Russian summary of a valuation from an assessment and its optional
 * result snapshot using only string formatting; a missing result yields a fixed message instead.
 */
using Braverio.Core;

namespace Braverio.AI;

public sealed class DeterministicValuationNarrativeService : IValuationNarrativeService
{
    public string CreateSummary(Assessment assessment, ValuationResultSnapshot? result)
    {
        ArgumentNullException.ThrowIfNull(assessment);
        if (result is null) return "Автоматическая оценка ещё не выполнена.";
        // A blank or whitespace address falls back to a generic property phrase rather than
        // producing an empty address clause.
        var address = string.IsNullOrWhiteSpace(assessment.Address) ? "объекта недвижимости" : $"объекта по адресу {assessment.Address}";
        return $"Расчёт {address} основан на {result.RecommendedCount} отобранных аналогах. Рыночная стоимость: {result.MarketValue:N0} ₽, диапазон: {result.LowerBound:N0}–{result.UpperBound:N0} ₽. Уверенность модели: {result.ConfidenceScore}%.";
    }
}
