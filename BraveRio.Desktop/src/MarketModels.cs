/*
 * Holds the display layer for market listings. A collection swaps its whole contents with one
 * reset notification. A per-listing view model turns a MarketProperty into display strings and
 * tracks whether the listing is selected for comparison. Comparison selection goes through the
 * owning workspace: it asks the owner whether another listing may be selected, reports when the
 * limit is hit, and tells the owner about every accepted change. Deviation from the median is
 * computed once, in the constructor.
 */
using System.Collections.ObjectModel;
using Braverio.Core;

namespace BraveRio.Desktop;

internal sealed class ObservableRangeCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Fills the inner Items list directly, so no per-item events fire. The Count and Item[]
    /// property notifications and one Reset follow, so bound views rebuild only once. A null
    /// sequence clears the collection.
    /// </summary>
    public void ReplaceRange(IEnumerable<T> values)
    {
        Items.Clear();
        foreach (T value in values ?? Enumerable.Empty<T>())
        {
            Items.Add(value);
        }
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

internal sealed class MarketListingViewModel : ViewModelBase
{
    private readonly NativeWorkspaceViewModel owner;
    private bool isCompared;

    public MarketListingViewModel(NativeWorkspaceViewModel parent, MarketProperty property, bool live, bool sharedCache, double medianPricePerSquareMeter)
    {
        owner = parent;
        Property = property;
        IsLive = live;
        IsSharedCache = sharedCache;
        // For a median of 200000 and a price of 230000, the deviation is +15.0%. If either value
        // is not positive, it is 0.
        DeviationPercent = medianPricePerSquareMeter <= 0 || property.PricePerSquareMeter <= 0 ? 0 : (property.PricePerSquareMeter - medianPricePerSquareMeter) * 100.0 / medianPricePerSquareMeter;
    }

    public MarketProperty Property { get; }
    /// <summary>
    /// Joins Source to the first non-null of SourceId, Url and Address, with an empty string if all
    /// three are null.
    /// </summary>
    public string Key { get { return Property.Source + "|" + (Property.SourceId ?? Property.Url ?? Property.Address ?? ""); } }
    public string Source { get { return Property.Source ?? "Источник"; } }
    public string Title { get { return string.IsNullOrWhiteSpace(Property.Title) ? "Объект недвижимости" : Property.Title; } }
    public string Address { get { return string.IsNullOrWhiteSpace(Property.Address) ? "Адрес не указан" : Property.Address; } }
    public string PropertyType { get { return Property.PropertyType ?? "Не указан"; } }
    public string AreaText { get { return Property.Area > 0 ? Property.Area.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " м²" : "—"; } }
    /// <summary>
    /// A room count of zero is shown as a studio, and a missing count is shown as a dash.
    /// </summary>
    public string RoomsText { get { return Property.Rooms.HasValue ? (Property.Rooms.Value == 0 ? "Студия" : Property.Rooms.Value + " комн.") : "—"; } }
    /// <summary>
    /// Produces, for example, "5/9", or just "5" when the building's floor count is missing.
    /// </summary>
    public string FloorText { get { return Property.Floor.HasValue ? Property.Floor + (Property.FloorsTotal.HasValue ? "/" + Property.FloorsTotal : "") : "—"; } }
    public string PriceText { get { return Money(Property.OfferPrice); } }
    public string SquarePriceText { get { return Money(Property.PricePerSquareMeter) + "/м²"; } }
    public string DeviationText { get { return (DeviationPercent > 0 ? "+" : "") + DeviationPercent.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "%"; } }
    public double DeviationPercent { get; }
    public string CollectedText { get { return Property.CollectedAt == DateTime.MinValue ? "Дата не указана" : Property.CollectedAt.ToString("dd.MM.yyyy HH:mm"); } }
    /// <summary>
    /// The date is added only for cached listings. It is LastChecked, or CollectedAt when
    /// LastChecked is unset.
    /// </summary>
    public string OriginText { get { return IsLive ? "Текущий поиск" : (IsSharedCache ? "Общая база · обновлено " : "Локальный кэш от ") + (Property.LastChecked == DateTime.MinValue ? Property.CollectedAt : Property.LastChecked).ToString("dd.MM.yyyy"); } }
    public bool IsLive { get; }
    public bool IsSharedCache { get; }
    public double Latitude { get { return Property.Latitude; } }
    public double Longitude { get { return Property.Longitude; } }
    public bool IsCompared
    {
        get { return isCompared; }
        set
        {
            if (value == isCompared) return;
            // When the owner refuses the selection, the field stays false, and raising IsCompared
            // makes a bound checkbox read false again.
            if (value && !owner.CanSelectAnother(this)) { owner.ReportComparisonLimit(); Raise("IsCompared"); return; }
            if (Set(ref isCompared, value, "IsCompared")) owner.ComparisonChanged();
        }
    }
    /// <summary>
    /// Changes the selection without notifying the owner. It passes its own name to Set, then
    /// raises IsCompared itself so bindings refresh.
    /// </summary>
    internal void RestoreCompared(bool value) { if (Set(ref isCompared, value, "RestoreCompared")) Raise("IsCompared"); }
    /// <summary>
    /// Always formats in ru-RU, whatever the current culture is. A zero or negative amount shows a
    /// dash.
    /// </summary>
    internal static string Money(long value) { return value <= 0 ? "—" : string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), "{0:N0} ₽", value); }
}

/// <summary>
/// A plain settable record with no change notifications, so bindings see only the values present
/// when they first read it.
/// </summary>
internal sealed class MarketNotificationViewModel
{
    public string Kind { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Time { get; set; }
    public string Color { get; set; }
}
