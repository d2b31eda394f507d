/*
 * Estimates a market value for an assessed property from selected comparable listings. Calculate
 * filters the comparables and has ApplyExplainableAdjustments write a list of named percentage
 * adjustments onto each one. It then takes either the median adjusted price per square meter times
 * the subject's area or a weighted median of adjusted prices, and derives a range and a confidence
 * score from the spread of prices. The comparables are changed in place: their Adjustments lists
 * and TotalAdjustmentPercent are written during the run. Subject and listing characteristics are
 * free-text strings parsed leniently; a value that does not parse reads as 0, empty or unknown,
 * and its adjustment is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Braverio.Core;

namespace Braverio.Valuation;

/// <summary>
/// Result of one Calculate run; MarketValue is already rounded to a multiple of 10,000.
/// </summary>
public sealed class ValuationCalculation
{
    public long MarketValue { get; set; }

    public long LowerBound { get; set; }

    public long UpperBound { get; set; }

    /// <summary>
    /// Market value divided by the subject's total area and truncated; 0 when the area is missing
    /// or not positive.
    /// </summary>
    public long PricePerSquareMeter { get; set; }

    /// <summary>
    /// Clamped to 15–96 before rounding.
    /// </summary>
    public int ConfidenceScore { get; set; }

    public string Rationale { get; set; }
}

public sealed class ValuationEngine
{
    /// <summary>
    /// Throws InvalidOperationException with a user-facing message when no comparable is included,
    /// has a property and has a positive adjusted price.
    /// </summary>
    public ValuationCalculation Calculate(Assessment subject, IEnumerable<ComparableProperty> source)
    {
        var included = source.Where(x => x.Included && x.Property is not null && x.AdjustedPrice > 0).ToList();
        if (included.Count == 0)
            throw new InvalidOperationException("Для расчёта нужны выбранные аналоги.");

        // Adjustments are recorded on every comparable before any price or area is read below;
        // comparables that already carry adjustments keep them.
        foreach (var item in included)
            ApplyExplainableAdjustments(subject, item);

        double subjectArea = subject.TotalArea ?? 0;
        var sqmValues = included.Where(x => x.Property.Area > 0).Select(x => x.AdjustedPrice / x.Property.Area).OrderBy(x => x).ToList();
        // The per-m² method needs a subject area and at least max(3, half the included count)
        // comparables with an area, so 8 included need 4 and 4 included need 3; otherwise the
        // weighted median of whole prices is used.
        bool perSquareMeter = subjectArea > 0 && sqmValues.Count >= Math.Max(3, included.Count / 2);
        long marketValue = RoundTenThousand(perSquareMeter
            ? Percentile(sqmValues, .5) * subjectArea
            : WeightedMedian(included));

        var values = included.Select(x => x.AdjustedPrice).OrderBy(x => x).ToList();
        // Bounds are order statistics at the 15th and 85th percentile positions, floored and
        // ceiled; with 5 values the indexes are floor(0.6)=0 and ceil(3.4)=4, so small sets give
        // the full min–max range. They are taken on the same basis as the value: adjusted price
        // per m² times the subject area when the value was computed that way.
        var basis = perSquareMeter ? sqmValues.Select(x => (long)Math.Round(x * subjectArea)).ToList() : values;
        long lower = basis[Math.Max(0, (int)Math.Floor((basis.Count - 1) * .15))];
        long upper = basis[Math.Min(basis.Count - 1, (int)Math.Ceiling((basis.Count - 1) * .85))];
        // Mean and spread are always taken on whole adjusted prices, even when the value came from
        // per-m² figures.
        double mean = values.Average(x => (double)x);
        // Coefficient of variation: population standard deviation divided by the mean.
        double cv = mean <= 0 ? 1 : Math.Sqrt(values.Average(x => Math.Pow(x - mean, 2))) / mean;
        // Starts at 28, gains 5 per comparable up to 30, adds 0.38 of the mean similarity and
        // loses 65 per unit of cv; 6 comparables, similarity 80 and cv 0.1 give 28 + 30 + 30.4 −
        // 6.5 = 81.9, which rounds to 82.
        int confidence = (int)Math.Round(Math.Max(15, Math.Min(96, 28 + Math.Min(30, included.Count * 5) + included.Average(x => x.SimilarityScore) * .38 - cv * 65)));

        return new ValuationCalculation
        {
            MarketValue = marketValue,
            LowerBound = lower,
            UpperBound = upper,
            PricePerSquareMeter = subject.TotalArea > 0 ? (long)(marketValue / subject.TotalArea.Value) : 0,
            ConfidenceScore = confidence,
            Rationale = $"Использовано {included.Count} аналогов. Итог рассчитан по медиане скорректированной удельной стоимости; применённые корректировки видимы для каждого аналога."
        };
    }

    /// <summary>
    /// Builds the explainable adjustment list for one comparable, each entry a signed percent with
    /// its reason, and stores their sum as TotalAdjustmentPercent. A positive percent means the
    /// subject is better on that point.
    /// </summary>
    private static void ApplyExplainableAdjustments(Assessment subject, ComparableProperty item)
    {
        // An existing list is kept as is, so adjustments are generated only once per comparable;
        // only the total is recomputed, here without rounding.
        if (item.Adjustments.Count > 0)
        {
            item.TotalAdjustmentPercent = item.Adjustments.Sum(x => x.Percent);
            return;
        }

        // Fixed −3% discount from asking price to expected sale price, added for every comparable
        // on a fresh run.
        Add(item, "Торг", -3, "Типичная поправка от цены предложения к ожидаемой цене сделки.");
        double subjectArea = subject.TotalArea ?? 0;
        double itemArea = item.Property.Area;
        if (subjectArea > 0 && itemArea > 0)
        {
            // Relative area gap scaled by 8 and capped at ±8%: a 60 m² subject against a 50 m²
            // comparable gives 0.2 × 8 = +1.6%.
            double value = (subjectArea - itemArea) / itemArea;
            Add(item, "Площадь", Clamp(value * 8, -8, 8), "Поправка за различие общей площади.");
        }

        double subjectLand = subject.Land?.AreaSotka ?? 0;
        double itemLand = item.Property.LandAreaSotka;
        if (subjectLand > 0 && itemLand > 0)
        {
            // Same scheme for land plots, scaled by 10 and capped at ±10%.
            double value = (subjectLand - itemLand) / itemLand;
            Add(item, "Площадь участка", Clamp(value * 10, -10, 10), "Поправка за различие площади земельного участка.");
        }

        // Only distance beyond 3 km counts: 7 km gives −(4 × 0.45) = −1.8%, with the penalty
        // capped at 8%.
        if (item.DistanceKm > 3)
            Add(item, "Местоположение", -Math.Min(8, (item.DistanceKm - 3) * .45), "Снижение сопоставимости при удалении аналога от объекта оценки.");

        int subjectYear = CharacteristicInt(subject, "BuildingYear");
        int itemYear = item.Property.BuildingYear ?? 0;
        // Years at or below 1800 count as unknown; a subject 20 years newer gets 20 × 0.15 = +3%,
        // capped at ±6%.
        if (subjectYear > 1800 && itemYear > 1800)
            Add(item, "Год постройки", Clamp((subjectYear - itemYear) * .15, -6, 6), $"Поправка за различие возраста зданий: объект {subjectYear} г., аналог {itemYear} г.");

        int subjectFloor = CharacteristicInt(subject, "Floor");
        int subjectFloorsTotal = CharacteristicInt(subject, "FloorsTotal");
        if (subjectFloor > 0 && item.Property.Floor > 0)
        {
            // A first or last floor counts as a border floor; the subject's last floor is only
            // recognized when its total floor count is known.
            bool subjectBorder = subjectFloor == 1 || (subjectFloorsTotal > 0 && subjectFloor == subjectFloorsTotal);
            bool itemBorder = item.Property.Floor == 1 || (item.Property.FloorsTotal == item.Property.Floor);
            if (subjectBorder != itemBorder)
                Add(item, "Этаж", subjectBorder ? -2.5 : 2.5, "Поправка за первый или последний этаж.");
        }

        string subjectCondition = Characteristic(subject, "Condition");
        if (!string.IsNullOrWhiteSpace(subjectCondition) && !string.IsNullOrWhiteSpace(item.Property.Condition))
        {
            // Ranks run from 1 to 4, so the difference times 3 stays within ±9%.
            int diff = ConditionRank(subjectCondition) - ConditionRank(item.Property.Condition);
            if (diff != 0) Add(item, "Состояние и ремонт", Clamp(diff * 3, -9, 9), "Сопоставление состояния отделки объекта и аналога.");
        }

        int subjectMetro = CharacteristicInt(subject, "MetroMinutes");
        int itemMetro = ExtraInt(item.Property, "MetroMinutes");
        // A subject closer to the metro gets a positive adjustment: 10 minutes against 18 gives 8
        // × 0.25 = +2%.
        if (subjectMetro > 0 && itemMetro > 0)
            Add(item, "Доступность метро", Clamp((itemMetro - subjectMetro) * .25, -5, 5), "Поправка за разницу времени до метро.");

        double subjectHeight = CharacteristicDouble(subject, "CeilingHeight");
        double itemHeight = ExtraDouble(item.Property, "CeilingHeight");
        // Heights of 1.8 m or less, including unparsed values, are skipped; 2.8 m against 2.5 m
        // gives 0.3 × 6 = +1.8%.
        if (subjectHeight > 1.8 && itemHeight > 1.8)
            Add(item, "Высота потолков", Clamp((subjectHeight - itemHeight) * 6, -4, 4), "Поправка за различие высоты потолков.");

        ApplyBooleanFeature(subject, item, "Balcony", "Балкон / лоджия", 2);
        ApplyBooleanFeature(subject, item, "Parking", "Парковка", 3);

        if (item.Property.PublishedAt != default)
        {
            // Age is in 30.4-day months from today, so results shift with the run date; future
            // dates count as 0.
            double ageMonths = Math.Max(0, (DateTime.Today - item.Property.PublishedAt.Date).TotalDays / 30.4);
            // Only age beyond 2 months counts: 12 months gives −(10 × 0.18) = −1.8%, with the
            // penalty capped at 4%.
            if (ageMonths > 2)
                Add(item, "Дата предложения", -Math.Min(4, (ageMonths - 2) * .18), "Поправка за давность рыночного предложения.");
        }

        // Applies only when both gas states are known and differ, ±4% in the subject's favour.
        if (subject.Land is not null && subject.Land.Gas != TriState.Unknown && item.Property.Gas != TriState.Unknown && subject.Land.Gas != item.Property.Gas)
            Add(item, "Газоснабжение", subject.Land.Gas == TriState.Yes ? 4 : -4, "Различие наличия газоснабжения.");

        // Percent factors entered for the subject are applied unchanged to every comparable.
        foreach (var factor in subject.Factors.Where(x => x.ImpactPercent.HasValue))
            Add(item, factor.Name, factor.ImpactPercent!.Value, string.IsNullOrWhiteSpace(factor.Comment) ? "Фактор задан оценщиком." : factor.Comment);
        item.TotalAdjustmentPercent = Math.Round(item.Adjustments.Sum(x => x.Percent), 2);
    }

    private static string Characteristic(Assessment subject, string key)
        => subject?.Characteristics.TryGetValue(key, out var value) == true ? value : "";

    /// <summary>
    /// Keeps only digit characters before parsing, so "12 мин" reads as 12; empty or digit-free
    /// text gives 0.
    /// </summary>
    private static int CharacteristicInt(Assessment subject, string key)
        => int.TryParse(new string((Characteristic(subject, key) ?? "").Where(char.IsDigit).ToArray()), out var value) ? value : 0;

    private static double CharacteristicDouble(Assessment subject, string key)
        => Number(Characteristic(subject, key));

    private static int ExtraInt(MarketProperty property, string key)
        => property?.ExtraProperties.TryGetValue(key, out var value) == true && int.TryParse(new string((value ?? "").Where(char.IsDigit).ToArray()), out var result) ? result : 0;

    private static double ExtraDouble(MarketProperty property, string key)
        => property?.ExtraProperties.TryGetValue(key, out var value) == true ? Number(value) : 0;

    /// <summary>
    /// Accepts a comma as the decimal mark, so "2,7" reads as 2.7; unparsable text gives 0.
    /// </summary>
    private static double Number(string value)
        => double.TryParse((value ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;

    private static bool? Boolean(string value)
    {
        var text = (value ?? "").Trim().ToLowerInvariant();
        // Unrecognized text returns null, which makes ApplyBooleanFeature skip the feature.
        if (text is "да" or "есть" or "true" or "1") return true;
        if (text is "нет" or "false" or "0") return false;
        return null;
    }

    private static void ApplyBooleanFeature(Assessment subject, ComparableProperty item, string key, string title, double impact)
    {
        var subjectValue = Boolean(Characteristic(subject, key));
        // A missing key on the listing is treated as unknown.
        var itemValue = item.Property.ExtraProperties.TryGetValue(key, out var value) ? Boolean(value) : null;
        if (subjectValue is not null && itemValue is not null && subjectValue != itemValue)
            Add(item, title, subjectValue == true ? impact : -impact, $"Поправка за различие характеристики «{title}».");
    }

    private static int ConditionRank(string value)
    {
        var text = (value ?? "").ToLowerInvariant();
        // Needs-repair text is checked first, so "Требует ремонта" and "без ремонта" rank 1
        // before the "ремонт" rule can rank them 3; the rest run from best to worst, and
        // unrecognized text ranks 2.
        if (text.Contains("треб") || text.Contains("без ремонт") || text.Contains("чернов")) return 1;
        if (text.Contains("дизайн") || text.Contains("евро") || text.Contains("отлич")) return 4;
        if (text.Contains("хорош") || text.Contains("соврем") || text.Contains("ремонт")) return 3;
        if (text.Contains("сред") || text.Contains("жил")) return 2;
        return 2;
    }

    private static void Add(ComparableProperty item, string name, double percent, string explanation)
    {
        // Changes under 0.05% are dropped so that no zero-looking entries appear; stored values
        // are rounded to 2 decimals.
        if (Math.Abs(percent) < .05) return;
        item.Adjustments.Add(new ValuationAdjustment { Name = name, Percent = Math.Round(percent, 2), Explanation = explanation });
    }

    /// <summary>
    /// Each comparable weighs its Weight when positive, otherwise its similarity score with a floor
    /// of 1. Prices 4M, 5M and 6M with weights 1, 1 and 3 give a total of 5; the running sum
    /// reaches 2.5 only at 6M, which is returned.
    /// </summary>
    private static double WeightedMedian(IList<ComparableProperty> items)
    {
        var sorted = items.OrderBy(x => x.AdjustedPrice).ToList();
        double total = sorted.Sum(x => x.Weight > 0 ? x.Weight : Math.Max(1, x.SimilarityScore));
        double running = 0;
        foreach (var item in sorted)
        {
            running += item.Weight > 0 ? item.Weight : Math.Max(1, item.SimilarityScore);
            if (running >= total / 2) return item.AdjustedPrice;
        }
        return sorted.Last().AdjustedPrice;
    }

    /// <summary>
    /// Linear interpolation between neighbours; with 4 values and 0.5 the index is 1.5, giving the
    /// midpoint of the second and third values. An empty list gives 0.
    /// </summary>
    private static double Percentile(IList<double> sorted, double percentile)
    {
        if (sorted.Count == 0) return 0;
        double index = (sorted.Count - 1) * percentile;
        int lower = (int)Math.Floor(index), upper = (int)Math.Ceiling(index);
        return lower == upper ? sorted[lower] : sorted[lower] + (sorted[upper] - sorted[lower]) * (index - lower);
    }

    private static double Clamp(double value, double minimum, double maximum) => Math.Max(minimum, Math.Min(maximum, value));

    /// <summary>
    /// Math.Round rounds halves to even: 9,225,000 becomes 922.5 tens of thousands, then 922,
    /// giving 9,220,000.
    /// </summary>
    private static long RoundTenThousand(double value) => (long)(Math.Round(value / 10_000) * 10_000);
}
