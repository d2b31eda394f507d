/*
 * Defines storage for collected market listings: bulk upsert, search by property type with an
 * optional area range and paging, and a count.
 */
using System.Collections.Generic;

namespace Braverio.Core
{
    public interface IMarketListingRepository
    {
        void UpsertListings(IEnumerable<MarketProperty> listings);
        IList<MarketProperty> SearchListings(string propertyType, double? minimumArea, double? maximumArea, int limit, int offset);
        int CountListings();
    }
}
