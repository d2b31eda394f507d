/*
 * Code-behind for a workspace control that lists market listings and shows them as a table, on a
 * map, in an analytics chart and in a comparison list, and that can run a spoken address search.
 * The view model owns the data and filter state. This code copies the filter boxes into it and
 * then pushes its FilteredItems to the map and the chart. ShowPage handles every page switch. It
 * turns the "comparables" request into the map page and sets comparablesMode, so later list
 * changes redraw only the selected subject and its best-scoring analogs. Dispose unhooks the
 * collection and map event handlers before it disposes the voice assistant, the map and the view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace BraveRio.Desktop;
public partial class NativeWorkspaceView : UserControl, IDisposable
{
    private readonly NativeWorkspaceViewModel viewModel;
    private readonly WindowsVoiceAssistant voiceAssistant = new(new TypedVoiceCommandInterpreter());
    /// <summary>
    /// Stays null until AttachWakeWordListener is called, and is passed as given to every speak and
    /// listen call.
    /// </summary>
    private VasilisaWakeWordListener wakeWordListener;
    /// <summary>
    /// WPF can raise Loaded more than once, for example when the control is re-added to a tree, so
    /// this flag keeps the initial load and server sync to a single run.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Set by ShowPage and ShowComparablesClick, and read by OnLoaded and OnItemsChanged to decide
    /// whether the map shows every listing or only the subject with its comparables.
    /// </summary>
    private bool comparablesMode;
    /// <summary>
    /// Blocks a second voice click while one listen-and-execute cycle is still running, and is
    /// cleared in a finally block.
    /// </summary>
    private bool voiceCommandRunning;

    internal NativeWorkspaceView(string userId, Braverio.Database.AssessmentRepository sharedRepository)
    {
        InitializeComponent();
        viewModel = new NativeWorkspaceViewModel(userId, sharedRepository);
        DataContext = viewModel;
        // The combo boxes get their items before RestoreFilters runs, so that assigning the saved
        // strings to SelectedItem can match an entry; index 0 is the "all" option used as the
        // fallback.
        TypeBox.ItemsSource = new[] { "Все типы", "Квартира", "Комната", "Дом", "Земельный участок", "Коммерческая недвижимость", "Гараж" };
        SourceBox.ItemsSource = new[] { "Все источники", "Авито", "ЦИАН", "Ручной ввод" };
        RestoreFilters();
        Loaded += OnLoaded;
        // These three subscriptions are removed again in Dispose.
        viewModel.FilteredItems.CollectionChanged += OnItemsChanged;
        viewModel.ComparedItems.CollectionChanged += OnComparisonChanged;
        NativeMap.ListingSelected += OnMapListingSelected;
    }

    internal NativeWorkspaceViewModel ViewModel => viewModel;
    internal bool HasSelectedObject => viewModel.SelectedItem != null;
    internal int ComparedItemCount => viewModel.ComparedItems.Count;

    internal void AttachWakeWordListener(VasilisaWakeWordListener listener) => wakeWordListener = listener;

    private Task<bool> SpeakVoiceAsync(string text) => voiceAssistant.SpeakAsync(text, wakeWordListener);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (loaded) return;
        loaded = true;
        // Local data is loaded and the page is shown before the server sync, so the view fills
        // without waiting for the network; the second RefreshVisualState picks up whatever the
        // sync changed.
        await viewModel.RefreshLocalAsync();
        RefreshVisualState();
        var startPage = string.IsNullOrWhiteSpace(viewModel.CurrentPage) ? "objects" : viewModel.CurrentPage;
        // If comparables mode was switched on before the first load, the comparables view is
        // restored instead of the saved page.
        ShowPage(comparablesMode ? "comparables" : startPage);
        await viewModel.SynchronizeServerAsync(false);
        RefreshVisualState();
    }

    private async void SyncMarketClick(object sender, RoutedEventArgs e)
    {
        await viewModel.SynchronizeServerAsync(false);
        RefreshVisualState();
        // Only the visible page is redrawn here; other pages reload their items the next time
        // ShowPage opens them.
        if (viewModel.CurrentPage == "map") NativeMap.SetItems(viewModel.FilteredItems, null, null);
        if (viewModel.CurrentPage == "analytics") AnalyticsChart.Items = viewModel.FilteredItems.ToList();
    }

    internal void ShowPage(string page)
    {
        // Any unknown page name falls back to "objects". "comparables" has no panel of its own: it
        // is shown as the map page with comparablesMode on, and switching to any other page turns
        // that mode off.
        var target = page is "analytics" or "comparison" or "notifications" or "map" or "objects" or "comparables" ? page : "objects";
        var showComparables = target == "comparables";
        comparablesMode = showComparables;
        if (showComparables) target = "map";
        viewModel.CurrentPage = target;
        ObjectsPage.Visibility = target == "objects" ? Visibility.Visible : Visibility.Collapsed;
        MapPage.Visibility = target == "map" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsPage.Visibility = target == "analytics" ? Visibility.Visible : Visibility.Collapsed;
        ComparisonPage.Visibility = target == "comparison" ? Visibility.Visible : Visibility.Collapsed;
        NotificationsPage.Visibility = target == "notifications" ? Visibility.Visible : Visibility.Collapsed;
        // The notification refresh is started without awaiting, so the page appears at once and
        // the returned task is discarded.
        if (target == "notifications") _ = viewModel.RefreshServerNotificationsAsync();
        UpdateMarketTabState(target);
        if (target == "map")
        {
            NativeMap.SetItems(viewModel.FilteredItems, null, null);
            NativeMap.FocusSearch(LocationBox.Text, MapQueryBox.Text);
        }
        if (target == "analytics") AnalyticsChart.Items = viewModel.FilteredItems.ToList();
        RefreshVisualState();
        // This runs after the full SetItems call for the map page, so the subject-plus-comparables
        // subset replaces the complete list.
        if (showComparables) ShowSelectedComparables();
    }

    private void UpdateMarketTabState(string selected)
    {
        // Notifications have no market tab, so the whole tab strip is hidden on that page.
        MarketTabs.Visibility = selected == "notifications" ? Visibility.Collapsed : Visibility.Visible;
        ObjectsExportTool.Visibility = selected == "objects" ? Visibility.Visible : Visibility.Collapsed;
        MapQuickTools.Visibility = selected == "map" ? Visibility.Visible : Visibility.Collapsed;
        // Every tab is first reset to the muted style and the active one is then highlighted.
        // Resource references, not fixed brushes, let a theme change restyle the tabs.
        foreach (var tab in new[] { MarketObjectsTab, MarketMapTab, MarketAnalyticsTab, MarketComparisonTab })
        {
            tab.Background = System.Windows.Media.Brushes.Transparent;
            tab.SetResourceReference(ForegroundProperty, "MutedBrush");
            tab.SetResourceReference(BorderBrushProperty, "BorderBrush");
        }
        var active = selected switch
        {
            "map" => MarketMapTab,
            "analytics" => MarketAnalyticsTab,
            "comparison" => MarketComparisonTab,
            _ => MarketObjectsTab
        };
        active.SetResourceReference(BackgroundProperty, "AccentDimBrush");
        active.SetResourceReference(ForegroundProperty, "TextBrush");
        active.SetResourceReference(BorderBrushProperty, "AccentBrush");
    }

    internal void FocusSearch()
    {
        // The map page has its own query box, so focus goes to whichever box is visible.
        var box = viewModel.CurrentPage == "map" ? MapQueryBox : QueryBox;
        box.Focus();
        box.SelectAll();
    }

    internal void SetSearch(string value)
    {
        ShowPage("objects");
        // A null value becomes empty, and the map box mirrors the object box so both pages show
        // the same query.
        QueryBox.Text = value ?? "";
        MapQueryBox.Text = QueryBox.Text;
        ApplyCurrentFilters();
        QueryBox.Focus();
        QueryBox.SelectAll();
    }

    internal async Task<string> SearchComparablesByAddressAsync(string value)
    {
        // An address that fails validation returns the validator's error text without any search;
        // otherwise the method returns the view model's status text once the search has finished.
        if (!TypedVoiceCommandInterpreter.TryValidateAddress(value, out var address, out var error)) return error;
        ShowPage("objects");
        QueryBox.Text = address;
        MapQueryBox.Text = address;
        // The objects page is shown first so the source search runs with that page's query box
        // filled; the map is shown afterwards with the results.
        await SearchSourcesAsync();
        ShowPage("map");
        return viewModel.StatusText;
    }

    internal void ShowComparisonPage() => ShowPage("comparison");

    internal bool CenterSelectedObjectOnMap()
    {
        var selected = viewModel.SelectedItem;
        // Returns false when nothing is selected, so the caller can report that there was nothing
        // to center.
        if (selected == null) return false;
        ShowPage("map");
        NativeMap.CenterOnItem(selected.Key);
        return true;
    }

    internal void ShowAllObjectsOnMap()
    {
        ShowPage("map");
        NativeMap.ShowAll();
    }

    internal void SetMapLayer(string layer) => NativeMap.SetLayer(layer);

    internal void ReloadMapProvider() => NativeMap.ReloadProvider();

    internal bool ExportObjectsForExcel(Window owner)
    {
        var items = viewModel.FilteredItems.ToList();
        // False is returned only when there is nothing to export. Cancelling the dialog or a
        // failed write still returns true, and a failed write shows its own error message.
        if (items.Count == 0) return false;
        var dialog = new SaveFileDialog
        {
            Title = "Экспорт объектов в Excel",
            Filter = "Таблица Excel CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            FileName = "Объекты_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".csv"
        };
        if (dialog.ShowDialog(owner) != true) return true;
        var csv = new StringBuilder();
        // The columns are separated by semicolons, and each value is quoted by Csv, so commas and
        // semicolons inside fields do not split columns.
        csv.AppendLine("Источник;Название;Адрес;Тип;Площадь;Комнаты;Этаж;Цена;Цена за м²;Отклонение;Дата;Ссылка");
        foreach (var item in items)
        {
            csv.AppendLine(string.Join(";", Csv(item.Source), Csv(item.Title), Csv(item.Address), Csv(item.PropertyType), Csv(item.AreaText), Csv(item.RoomsText), Csv(item.FloorText), Csv(item.PriceText), Csv(item.SquarePriceText), Csv(item.DeviationText), Csv(item.CollectedText), Csv(item.Property.Url)));
        }
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8 for the Cyrillic text.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            AppDialogWindow.ShowMessage(owner, "Экспорт не выполнен", ex.Message, AppDialogKind.Error);
        }
        return true;
    }

    /// <summary>
    /// Always wraps the value in quotes and doubles any inner quote, so `5" door` becomes `"5""
    /// door"`; null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

    private void RestoreFilters()
    {
        var state = viewModel.State;
        QueryBox.Text = state.Query;
        MapQueryBox.Text = state.Query;
        LocationBox.Text = state.Location;
        TypeBox.SelectedItem = state.PropertyType;
        // A saved type that is not in the list leaves SelectedIndex at -1, which is reset here to
        // "Все типы"; the source box below works the same way.
        if (TypeBox.SelectedIndex < 0) TypeBox.SelectedIndex = 0;
        SourceBox.SelectedItem = state.Source;
        if (SourceBox.SelectedIndex < 0) SourceBox.SelectedIndex = 0;
        AreaFromBox.Text = state.MinimumArea;
        AreaToBox.Text = state.MaximumArea;
        PriceFromBox.Text = state.MinimumPrice;
        PriceToBox.Text = state.MaximumPrice;
    }

    private void ApplyFiltersClick(object sender, RoutedEventArgs e)
    {
        // Each apply handler copies its own query box into the other one, so the objects page and
        // the map page stay in sync.
        MapQueryBox.Text = QueryBox.Text;
        ApplyCurrentFilters();
    }

    private void ApplyMapFiltersClick(object sender, RoutedEventArgs e)
    {
        QueryBox.Text = MapQueryBox.Text;
        ApplyCurrentFilters();
        NativeMap.FocusSearch(LocationBox.Text, MapQueryBox.Text);
    }

    private void ApplyCurrentFilters()
    {
        // The query and location are trimmed, but the area and price texts are passed raw for the
        // view model to parse. Afterwards the map and the chart are always refreshed, whichever
        // page is visible.
        viewModel.ApplyFilters(QueryBox.Text.Trim(), Convert.ToString(TypeBox.SelectedItem), Convert.ToString(SourceBox.SelectedItem), AreaFromBox.Text, AreaToBox.Text, PriceFromBox.Text, PriceToBox.Text, LocationBox.Text.Trim(), true);
        RefreshVisualState();
        NativeMap.SetItems(viewModel.FilteredItems, null, null);
        AnalyticsChart.Items = viewModel.FilteredItems.ToList();
    }

    private async void SearchSourcesClick(object sender, RoutedEventArgs e) => await SearchSourcesAsync();

    private async Task SearchSourcesAsync()
    {
        // Filters are applied before the request is built and again after the search, so newly
        // fetched listings are filtered by the same box values.
        ApplyCurrentFilters();
        var selectedType = Convert.ToString(TypeBox.SelectedItem);
        var request = new Braverio.Core.PropertySearchRequest
        {
            Location = string.IsNullOrWhiteSpace(QueryBox.Text) ? LocationBox.Text : QueryBox.Text,
            Region = LocationBox.Text,
            PropertyType = selectedType == "Все типы" ? "Квартира" : selectedType,
            DealType = "Продажа",
            RadiusKm = 5,
            MinimumArea = NullableDouble(AreaFromBox.Text),
            MaximumArea = NullableDouble(AreaToBox.Text),
            MaximumPrice = NullableLong(PriceToBox.Text)
        };
        await viewModel.SearchRestAppAsync(request);
        ApplyCurrentFilters();
    }

    private async void VoiceSearchClick(object sender, RoutedEventArgs e)
    {
        if (voiceCommandRunning) return;
        // Listening is refused while a search is busy, and the user is told why both on screen and
        // by speech.
        if (viewModel.IsBusy)
        {
            ShowVoiceResponse("Дождитесь завершения текущего поиска.");
            await SpeakVoiceAsync("Дождитесь завершения текущего поиска.");
            return;
        }
        voiceCommandRunning = true;
        VoiceSearchButton.IsEnabled = false;
        VoiceSearchButton.Content = "Слушаю…";
        ShowVoiceResponse("Слушаю команду: «Найди аналоги по адресу…»");
        try
        {
            var outcome = await voiceAssistant.ListenAsync(wakeWordListener);
            if (!outcome.IsSuccess)
            {
                ShowVoiceResponse(outcome.ErrorMessage);
                await SpeakVoiceAsync("Команда не распознана. Попробуйте ещё раз.");
                return;
            }
            await ExecuteVoiceCommandAsync(outcome.Command);
        }
        finally
        {
            // The finally block restores the button even when listening or execution throws, so
            // the control never stays stuck in "Слушаю…".
            voiceCommandRunning = false;
            VoiceSearchButton.IsEnabled = true;
            VoiceSearchButton.Content = "Голосом";
        }
    }

    private async Task ExecuteVoiceCommandAsync(VoiceAssistantCommand command)
    {
        // Only the find-comparables-by-address command is handled; a null command or any other
        // kind gets the "not supported" reply.
        if (command == null || command.Kind != VoiceCommandKind.FindComparablesByAddress)
        {
            ShowVoiceResponse("Команда не поддерживается.");
            await SpeakVoiceAsync("Команда не поддерживается.");
            return;
        }
        // The address is validated here as well as in SearchComparablesByAddressAsync, so that a
        // bad address gets a spoken reply.
        if (!TypedVoiceCommandInterpreter.TryValidateAddress(command.Address, out var address, out var error))
        {
            ShowVoiceResponse(error);
            await SpeakVoiceAsync("Не удалось проверить адрес.");
            return;
        }
        ShowVoiceResponse("Понял. Ищу аналоги по адресу: " + address);
        await SpeakVoiceAsync("Ищу аналоги по указанному адресу.");
        var status = await SearchComparablesByAddressAsync(address);
        var response = "Поиск завершён. " + status;
        ShowVoiceResponse(response);
        await SpeakVoiceAsync(response);
    }

    private void ShowVoiceResponse(string text)
    {
        VoiceAssistantText.Text = text ?? "";
        // An empty or whitespace reply hides the text block rather than leaving an empty gap.
        VoiceAssistantText.Visibility = string.IsNullOrWhiteSpace(VoiceAssistantText.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ResetFiltersClick(object sender, RoutedEventArgs e)
    {
        QueryBox.Text = "";
        MapQueryBox.Text = "";
        LocationBox.Text = "";
        TypeBox.SelectedIndex = 0;
        SourceBox.SelectedIndex = 0;
        AreaFromBox.Text = "";
        AreaToBox.Text = "";
        PriceFromBox.Text = "";
        PriceToBox.Text = "";
        // After the reset, applying the filters also refreshes the map, the chart and the
        // empty-state panels.
        ApplyCurrentFilters();
    }

    private void ObjectSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedItem is MarketListingViewModel item) viewModel.SelectedItem = item;
    }

    private void ComparisonCheckBoxClick(object sender, RoutedEventArgs e)
    {
        // Clicking a row's comparison checkbox also makes that row the selected item, so a later
        // comparables view centers on it.
        if (sender is CheckBox box && box.DataContext is MarketListingViewModel item) viewModel.SelectedItem = item;
        RefreshVisualState();
    }

    private void OnMapListingSelected(object sender, string key)
    {
        // Keys from the map are matched without regard to case, and a key that is not in the
        // filtered list leaves the selection unchanged.
        var item = viewModel.FilteredItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (item != null) viewModel.SelectedItem = item;
    }

    private void OpenSelectedOnMapClick(object sender, RoutedEventArgs e)
    {
        if (viewModel.SelectedItem == null) return;
        ShowPage("map");
        NativeMap.SetItems(viewModel.FilteredItems, null, null);
    }

    private void ShowComparablesClick(object sender, RoutedEventArgs e)
    {
        // ShowPage turns comparablesMode off, so the mode is set again afterwards and the
        // comparables are drawn.
        ShowPage("map");
        comparablesMode = true;
        ShowSelectedComparables();
    }

    private void ShowSelectedComparables()
    {
        var subject = viewModel.SelectedItem;
        if (subject == null)
        {
            NativeMap.SetItems(viewModel.FilteredItems, null, null);
            return;
        }
        // The subject is excluded by reference, and the remaining listings are ordered from lowest
        // to highest score; at most 15 are kept. With no selection, the full filtered list is
        // drawn instead.
        var comparables = viewModel.FilteredItems
            .Where(item => !ReferenceEquals(item, subject))
            .OrderBy(item => ComparableScore(subject, item))
            .Take(15)
            .ToList();
        var mapItems = new List<MarketListingViewModel> { subject };
        mapItems.AddRange(comparables);
        // The subject is passed first and also as the highlight key, and the comparable keys are
        // passed separately so the map can tell them apart.
        NativeMap.SetItems(mapItems, subject.Key, comparables.Select(item => item.Key));
    }

    private static double ComparableScore(MarketListingViewModel subject, MarketListingViewModel candidate)
    {
        // A lower score means a closer analog. Example: a subject of the same type with 2 rooms
        // and 50 m², against a candidate with 3 rooms and 55 m² that is 2 km away, gives 28 + 10 +
        // 6 = 44.
        double score = 0;
        // A type mismatch adds a fixed 120 points, which outweighs several rooms of difference.
        if (!string.Equals(subject.PropertyType, candidate.PropertyType, StringComparison.CurrentCultureIgnoreCase)) score += 120;
        if (subject.Property.Rooms.HasValue && candidate.Property.Rooms.HasValue)
            score += Math.Abs(subject.Property.Rooms.Value - candidate.Property.Rooms.Value) * 28;
        if (subject.Property.Area > 0 && candidate.Property.Area > 0)
            score += Math.Abs(subject.Property.Area - candidate.Property.Area) / subject.Property.Area * 100;
        score += GeoDistanceKm(subject.Latitude, subject.Longitude, candidate.Latitude, candidate.Longitude) * 3;
        return score;
    }

    private static double GeoDistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        // A zero coordinate on either side counts as missing and returns 1000 km, which adds 3000
        // to the score and pushes that listing behind any located one.
        if (lat1 == 0 || lon1 == 0 || lat2 == 0 || lon2 == 0) return 1000;
        var phi1 = lat1 * Math.PI / 180;
        var phi2 = lat2 * Math.PI / 180;
        var deltaPhi = (lat2 - lat1) * Math.PI / 180;
        var deltaLambda = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(deltaPhi / 2) * Math.Sin(deltaPhi / 2) + Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(deltaLambda / 2) * Math.Sin(deltaLambda / 2);
        // This is the haversine formula, and 12742 is the Earth's diameter in kilometres (twice a
        // 6371 km radius), so the result is a great-circle distance in km.
        return 12742 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private void ToggleSelectedComparisonClick(object sender, RoutedEventArgs e)
    {
        if (viewModel.SelectedItem != null) viewModel.SelectedItem.IsCompared = !viewModel.SelectedItem.IsCompared;
        RefreshVisualState();
    }

    private void GoObjectsClick(object sender, RoutedEventArgs e) => ShowPage("objects");
    private void WorkspaceObjectsClick(object sender, RoutedEventArgs e) => ShowPage("objects");
    private void WorkspaceMapClick(object sender, RoutedEventArgs e) => ShowPage("map");
    private void WorkspaceAnalyticsClick(object sender, RoutedEventArgs e) => ShowPage("analytics");
    private void WorkspaceComparisonClick(object sender, RoutedEventArgs e) => ShowPage("comparison");
    /// <summary>
    /// The export result is ignored here, so an empty list simply does nothing.
    /// </summary>
    private void WorkspaceExportObjectsClick(object sender, RoutedEventArgs e) => ExportObjectsForExcel(Window.GetWindow(this));

    private void WorkspaceCenterMapClick(object sender, RoutedEventArgs e)
    {
        if (viewModel.SelectedItem != null) NativeMap.CenterOnItem(viewModel.SelectedItem.Key);
    }

    private void WorkspaceShowAllMapClick(object sender, RoutedEventArgs e) => NativeMap.ShowAll();

    /// <summary>
    /// A menu item without a string Tag falls back to the "standard" layer.
    /// </summary>
    private void WorkspaceMapLayerClick(object sender, RoutedEventArgs e) => NativeMap.SetLayer((sender as MenuItem)?.Tag as string ?? "standard");

    private void PreviousResultPageClick(object sender, RoutedEventArgs e)
    {
        viewModel.PreviousResultPage();
        // The first row of the new page becomes selected, or null when the page is empty.
        ObjectsGrid.SelectedItem = viewModel.PagedItems.FirstOrDefault();
    }

    private void NextResultPageClick(object sender, RoutedEventArgs e)
    {
        viewModel.NextResultPage();
        ObjectsGrid.SelectedItem = viewModel.PagedItems.FirstOrDefault();
    }

    private void OpenSourceListingClick(object sender, RoutedEventArgs e)
    {
        var url = viewModel.SelectedItem?.Property.Url;
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only absolute http or https links are opened, through the shell; a launch failure is
        // ignored silently.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshVisualState();
        // Any change to the filtered list redraws the map. In comparables mode the subject and its
        // analogs are rebuilt from the new list.
        if (comparablesMode) ShowSelectedComparables();
        else NativeMap.SetItems(viewModel.FilteredItems, null, null);
        AnalyticsChart.Items = viewModel.FilteredItems.ToList();
    }

    private void OnComparisonChanged(object sender, NotifyCollectionChangedEventArgs e) => RefreshVisualState();

    private void RefreshVisualState()
    {
        ObjectsEmpty.Visibility = viewModel.HasItems ? Visibility.Collapsed : Visibility.Visible;
        ObjectsGrid.Visibility = viewModel.HasItems ? Visibility.Visible : Visibility.Collapsed;
        ComparisonEmpty.Visibility = viewModel.HasComparison ? Visibility.Collapsed : Visibility.Visible;
        ComparisonItems.Visibility = viewModel.HasComparison ? Visibility.Visible : Visibility.Collapsed;
        // The comparison tab caption shows the count, for example "Сравнение  ·  3", and plain
        // "Сравнение" when the count is zero.
        MarketComparisonTab.Content = viewModel.ComparedItems.Count > 0 ? "Сравнение  ·  " + viewModel.ComparedItems.Count : "Сравнение";
    }

    public void Dispose()
    {
        // Handlers are removed before the view model and the map are disposed, so late collection
        // or map events no longer reach this control.
        viewModel.FilteredItems.CollectionChanged -= OnItemsChanged;
        viewModel.ComparedItems.CollectionChanged -= OnComparisonChanged;
        NativeMap.ListingSelected -= OnMapListingSelected;
        voiceAssistant.Dispose();
        NativeMap.Dispose();
        viewModel.Dispose();
    }

    private static double? NullableDouble(string value)
    {
        // Spaces are removed and a comma becomes a decimal point, so "1 250,5" gives 1250.5; text
        // that cannot be parsed, zero or a negative number gives null.
        var text = (value ?? "").Replace(" ", "").Replace(',', '.');
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;
    }

    private static long? NullableLong(string value)
    {
        // Every non-digit character is dropped, so "5 000 000 ₽" gives 5000000. A minus sign is
        // dropped as well, and empty text or a value too large for long gives null.
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var number) && number > 0 ? number : null;
    }
}
