/*
 * Shows per-employee effectiveness rows for the signed-in user in a grid bound to the Rows
 * collection. RefreshAsync loads a snapshot from the service off the UI thread. It then fills
 * Rows, the scope caption, a totals line and a bulleted list of data limitations. The view
 * switches between loading, content, empty and error states by toggling element visibility.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Braverio.Application;
using Braverio.Identity;

namespace BraveRio.Desktop;

public partial class EmployeeEffectivenessView : UserControl
{
    private readonly User viewer;
    private readonly IEmployeeEffectivenessService service;
    private bool isLoading;

    public ObservableCollection<EmployeeEffectivenessRow> Rows { get; } = new();

    internal EmployeeEffectivenessView(User currentUser, IEmployeeEffectivenessService effectivenessService)
    {
        viewer = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        service = effectivenessService ?? throw new ArgumentNullException(nameof(effectivenessService));
        InitializeComponent();
        RowsGrid.ItemsSource = Rows;
        // Data is fetched on first load and, on later loads, only while Rows is empty, so
        // returning to the view keeps rows that are already loaded.
        Loaded += async (_, _) =>
        {
            if (Rows.Count == 0)
            {
                await RefreshAsync();
            }
        };
    }

    internal async Task RefreshAsync()
    {
        // The isLoading flag drops a refresh requested while another is still running, such as
        // from repeated button clicks.
        if (isLoading)
        {
            return;
        }

        SetLoading(true);
        try
        {
            // Load runs on the thread pool, and the await resumes on the UI thread, where Rows and
            // the text blocks can be changed.
            var snapshot = await Task.Run(() => service.Load(viewer));
            Rows.Clear();
            foreach (var row in snapshot.Employees)
            {
                Rows.Add(row);
            }

            ScopeText.Text = snapshot.ScopeCaption;
            // Totals are sums over the loaded rows; for example, two employees with 3 and 4 active
            // cases give 7.
            SummaryText.Text =
                $"Сотрудников: {Rows.Count} · активных заявок: {Rows.Sum(x => x.ActiveCases)} · объектов: {Rows.Sum(x => x.ActiveObjectCount)} · не в срок: {Rows.Sum(x => x.OverdueCases)}";
            LimitationsText.Text = string.Join(
                Environment.NewLine,
                snapshot.DataLimitations.Select(x => "• " + x));
            ShowContentState();
        }
        catch (Exception exception)
        {
            RowsGrid.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            ErrorText.Text = exception.Message;
            ErrorState.Visibility = Visibility.Visible;
            SummaryText.Text = "Данные не загружены";
        }
        finally
        {
            // Clearing the loading flag only hides the progress bar, so the content or error state
            // chosen above stays visible.
            SetLoading(false);
        }
    }

    private void SetLoading(bool value)
    {
        isLoading = value;
        LoadingProgress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (value)
        {
            RowsGrid.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            ErrorState.Visibility = Visibility.Collapsed;
            SummaryText.Text = "Рассчитываем показатели по заявкам…";
        }
    }

    private void ShowContentState()
    {
        var empty = Rows.Count == 0;
        RowsGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
    }

    private async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();
}
