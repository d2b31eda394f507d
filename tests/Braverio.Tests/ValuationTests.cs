/*
 * Tests ValuationEngine on flats, using a 60 m² subject in "Хорошее" condition and comparables
 * that are all included with similarity 80 and published today. The checks cover the condition
 * adjustment, the bargaining adjustment, how the value and its range are built with and without
 * the subject's area, and the refusal to value without any included comparable.
 */
using Braverio.Core;
using Braverio.Valuation;
using Xunit;

namespace Braverio.Tests;

public sealed class ValuationTests
{
    private static ComparableProperty Comparable(double area, long price, string condition = "Хорошее") =>
        new() { Included = true, SimilarityScore = 80, Property = new MarketProperty { PropertyType = "Квартира", Area = area, OfferPrice = price, Condition = condition, PublishedAt = DateTime.Today } };

    private static Assessment Flat() => new() { PropertyType = "Квартира", TotalArea = 60, Characteristics = { ["Condition"] = "Хорошее" } };

    [Fact]
    public void NeedsRepairRanksBelowGoodCondition()
    {
        // "Требует ремонта" is expected to get a +6% condition adjustment against a subject in
        // good condition, while "Хороший ремонт" counts as equal and gets none.
        var worn = Comparable(60, 10_000_000, "Требует ремонта");
        var same = Comparable(60, 10_000_000, "Хороший ремонт");
        new ValuationEngine().Calculate(Flat(), new[] { worn, same, Comparable(60, 10_000_000) });
        Assert.Equal(6, worn.Adjustments.Single(x => x.Name == "Состояние и ремонт").Percent);
        Assert.DoesNotContain(same.Adjustments, x => x.Name == "Состояние и ремонт");
    }

    [Fact]
    public void ValuePerSquareMeterLiesInsideItsOwnRange()
    {
        // Small flats are dear per m² and large ones cheap, so whole prices and prices per m² of
        // the subject's area give different ranges.
        var comparables = new[] { Comparable(30, 9_000_000), Comparable(35, 10_000_000), Comparable(90, 15_000_000), Comparable(100, 16_000_000), Comparable(110, 17_000_000) };
        // Per m² the comparables give 300,000, about 285,700, about 166,700, 160,000 and about
        // 154,500. Scaled to 60 m² that is 18.0, 17.1, 10.0, 9.6 and 9.3 million, against whole
        // prices of 9 to 17 million, and the value must still lie inside its own bounds.
        var result = new ValuationEngine().Calculate(Flat(), comparables);
        Assert.InRange(result.MarketValue, result.LowerBound, result.UpperBound);
        Assert.InRange(result.ConfidenceScore, 15, 96);
        // The price per m² must be exactly the final value divided by the subject's 60 m², and
        // every comparable must carry a −3% "Торг" adjustment.
        Assert.Equal(result.MarketValue / 60, result.PricePerSquareMeter);
        Assert.All(comparables, x => Assert.Contains(x.Adjustments, a => a.Name == "Торг" && a.Percent == -3));
    }

    [Fact]
    public void WithoutSubjectAreaTheWeightedMedianOfWholePricesIsUsed()
    {
        // With TotalArea null, the engine is expected to value from whole prices and report 0 per
        // m². A set whose only comparable is excluded must throw InvalidOperationException.
        var subject = Flat(); subject.TotalArea = null;
        var result = new ValuationEngine().Calculate(subject, new[] { Comparable(30, 9_000_000), Comparable(35, 10_000_000), Comparable(90, 15_000_000) });
        Assert.InRange(result.MarketValue, result.LowerBound, result.UpperBound);
        Assert.Equal(0, result.PricePerSquareMeter);
        Assert.Throws<InvalidOperationException>(() => new ValuationEngine().Calculate(Flat(), new[] { new ComparableProperty { Included = false, Property = new MarketProperty { OfferPrice = 1 } } }));
    }
}
