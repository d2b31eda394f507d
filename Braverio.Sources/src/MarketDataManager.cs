/*
 * Runs one property search across all enabled market data providers at once and merges their
 * offers into one normalized list. MarketDataManager sends the request to every provider, and
 * SearchOneAsync wraps each call so that a failure or a null answer becomes an error SearchResult.
 * PropertyNormalizer then cleans every offer in place, and PropertyTextExtractor fills in gas,
 * electricity and power from the offer text. Only cancellation of the caller's token escapes as an
 * exception, and it ends the whole search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Braverio.Core;
namespace Braverio.Sources
{
    public sealed class SourceProgress { public string Source { get; set; } public int Processed { get; set; } public int Total { get; set; } public string Status { get; set; } }
    public sealed class ProviderStatus { public string ProviderName { get; set; } public ProviderState State { get; set; } public string Message { get; set; } public bool SupportsMarketSearch { get; set; } public DateTime CheckedAt { get; set; } }
    public sealed class SearchResult { public string ProviderName { get; set; } public ProviderStatus? Status { get; set; } public IList<MarketProperty> Offers { get; set; } = new List<MarketProperty>(); public string? ErrorMessage { get; set; } }
    public sealed class MarketDataSearchResult { public IList<SearchResult> ProviderResults { get; set; } = new List<SearchResult>(); public IList<MarketProperty> Offers { get; set; } = new List<MarketProperty>(); }
    /// <summary>
    /// Queries every enabled provider at once; a provider that fails is reported in its own result
    /// and does not fail the search.
    /// </summary>
    public sealed class MarketDataManager
    {
        private readonly IList<IMarketDataProvider> providers;
        /// <summary>
        /// The providers are copied once and null entries are dropped, so later changes to the
        /// passed sequence are not seen; a null sequence gives a manager with no providers.
        /// </summary>
        public MarketDataManager(IEnumerable<IMarketDataProvider> providers) { this.providers = (providers ?? Enumerable.Empty<IMarketDataProvider>()).Where(x => x != null).ToList(); }
        public async Task<MarketDataSearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress>? progress, CancellationToken cancellationToken)
        {
            // IsEnabled is read at search time, so a disabled provider gets no entry at all in
            // ProviderResults; results keep the order of the enabled providers because
            // Task.WhenAll returns them in input order.
            var results = await Task.WhenAll(providers.Where(x => x.IsEnabled).Select(x => SearchOneAsync(x, request, progress, cancellationToken))).ConfigureAwait(false);
            // Null offer lists and null offers are skipped, and Normalize changes each offer
            // object in place, so the offers inside ProviderResults are the same normalized
            // objects as those in Offers.
            return new MarketDataSearchResult { ProviderResults = results.ToList(), Offers = results.SelectMany(x => x.Offers ?? new List<MarketProperty>()).Where(x => x != null).Select(PropertyNormalizer.Normalize).ToList() };
        }
        private static async Task<SearchResult> SearchOneAsync(IMarketDataProvider provider, PropertySearchRequest request, IProgress<SourceProgress>? progress, CancellationToken cancellationToken)
        {
            progress?.Report(new SourceProgress { Source = provider.Name, Status = "Запрос отправлен" });
            // A provider that returns null becomes an error result; cancellation is rethrown only
            // when the caller's own token asked for it, so a cancellation from elsewhere, such as
            // a timeout inside the provider, is reported like any other failure.
            try { return await provider.SearchAsync(request, progress!, cancellationToken).ConfigureAwait(false) ?? new SearchResult { ProviderName = provider.Name, ErrorMessage = "Источник не вернул результат" }; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                progress?.Report(new SourceProgress { Source = provider.Name, Status = "Ошибка" });
                return new SearchResult { ProviderName = provider.Name, ErrorMessage = ex.Message, Status = new ProviderStatus { ProviderName = provider.Name, State = ProviderState.Error, Message = ex.Message, CheckedAt = DateTime.Now } };
            }
        }
    }
    /// <summary>
    /// Brings an offer to one form: trimmed text, single spaces in the address, no negative
    /// figures, and utilities read from the description where the source left them unknown.
    /// </summary>
    public static class PropertyNormalizer
    {
        public static MarketProperty Normalize(MarketProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            // Clean collapses every run of whitespace, including tabs and line breaks, into one
            // space and trims the ends, so "  Lenina\t st.\n 5 " becomes "Lenina st. 5"; null
            // stays null.
            property.Source = Clean(property.Source); property.SourceId = Clean(property.SourceId); property.Title = Clean(property.Title);
            property.PropertyType = Clean(property.PropertyType); property.City = Clean(property.City); property.Address = Clean(property.Address);
            if (string.IsNullOrWhiteSpace(property.Currency)) property.Currency = "RUB";
            // Negative prices become 0; an area or land area that is zero, negative or NaN also
            // becomes 0, because !(x > 0) is true for NaN.
            if (property.OfferPrice < 0) property.OfferPrice = 0; if (!(property.Area > 0)) property.Area = 0; if (!(property.LandAreaSotka > 0)) property.LandAreaSotka = 0;
            new PropertyTextExtractor().Enrich(property);
            return property;
        }
        private static string Clean(string value) => value == null ? null : Regex.Replace(value, @"\s+", " ").Trim();
    }
    /// <summary>
    /// Reads gas, electricity and the power in kW from an offer's title and description; fields the
    /// source already set are kept, and the sentence that decided each one is kept as evidence.
    /// </summary>
    public sealed class PropertyTextExtractor
    {
        /// <summary>
        /// Splits text into sentences at . ! ? ; and line breaks; a decimal point splits too, so
        /// "2.5 кВт" gives the pieces "2" and "5 кВт".
        /// </summary>
        private static readonly Regex Sentences = new Regex(@"[^.!?;\n]+", RegexOptions.Compiled);
        /// <summary>
        /// Matches a number with an optional dot or comma fraction followed by кВт in any letter
        /// case; it runs on the whole text, not sentence by sentence.
        /// </summary>
        private static readonly Regex Power = new Regex(@"(\d+(?:[.,]\d+)?)\s*кВт", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public void Enrich(MarketProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            var text = (property.Title + ". " + property.Description).Trim();
            // The lookahead stops words that merely begin with газ, such as газон, from counting
            // as gas.
            property.Gas = Read(property, property.Gas, "Gas", text, @"\bгаз(?!он|ет)", @"(без|нет)\s+газа|газа\s+нет");
            property.Electricity = Read(property, property.Electricity, "Electricity", text, @"электричеств|электроэнерг|свет\b|\d\s*квт", @"(без|нет)\s+(электричества|света)");
            var power = Power.Match(text);
            // Only the first power figure is taken, with a comma turned into a dot, so "15,5 кВт"
            // stores "15.5"; a PowerKw value already present is kept.
            if (power.Success && !property.ExtraProperties.ContainsKey("PowerKw")) property.ExtraProperties["PowerKw"] = power.Groups[1].Value.Replace(',', '.');
        }
        private static TriState Read(MarketProperty property, TriState current, string name, string text, string yes, string no)
        {
            // A value the source already set, Yes or No, is never overwritten.
            if (current != TriState.Unknown) return current;
            foreach (Match sentence in Sentences.Matches(text))
            {
                var value = sentence.Value.Trim(); var lower = value.ToLower(CultureInfo.GetCultureInfo("ru-RU"));
                // The negative pattern is tried first because negative phrases also contain the
                // positive stem: in "Дом без газа" both patterns match, and checking no first
                // yields No.
                var state = Regex.IsMatch(lower, no) ? TriState.No : Regex.IsMatch(lower, yes) ? TriState.Yes : TriState.Unknown;
                if (state == TriState.Unknown) continue;
                // The first sentence that decides wins and later ones are not read; that sentence
                // is stored under Evidence.<name> in ExtraProperties.
                property.ExtraProperties["Evidence." + name] = value; return state;
            }
            return current;
        }
    }
}
