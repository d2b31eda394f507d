/*
 * Lets the user pick one of their saved assessments, shows its latest stored valuation and
 * workflow case, and writes a PDF report for it. Refresh fills the combo box on each Loaded event.
 * Selecting an item runs AssessmentChanged, which reads the result and case from the shared
 * repository into the metric fields. GenerateClick re-reads the same data, writes the PDF to a
 * chosen file, records the path on the case and refreshes the metrics.
 */
using Braverio.Core;
using Braverio.Database;
using Braverio.Reports;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BraveRio.Desktop
{
    /// <summary>
    /// Interaction logic for ReportsView.xaml.
    /// </summary>
    public partial class ReportsView : UserControl, IDisposable
    {
        private readonly string reportsFolder = Braverio.Infrastructure.BraverioConfiguration.Current.Paths.ReportsDirectory;
        private readonly Braverio.Database.AssessmentRepository repository;
        private readonly string userId;
        private readonly string userName;
        private readonly bool includeAll;

        public ReportsView(string currentUserId, string currentUserName, bool canViewAll, Braverio.Database.AssessmentRepository sharedRepository)
        {
            InitializeComponent();
            userId = currentUserId;
            userName = currentUserName;
            includeAll = canViewAll;
            // All data access goes through this repository, so a null one is rejected at
            // construction.
            repository = sharedRepository ?? throw new ArgumentNullException(nameof(sharedRepository));
            Loaded += (_, _) => Refresh();
        }

        internal void Refresh()
        {
            // Each item keeps the assessment id for later repository lookups and a caption joining
            // number, property type and address with " · " separators.
            List<ReportAssessmentItem> items = repository.ListForUser(userId, includeAll, 500, 0)
                .Select(x => new ReportAssessmentItem
                {
                    Id = x.Id,
                    Caption = x.Number + " · " + x.PropertyType + " · " + x.Address
                })
                .ToList();
            AssessmentBox.ItemsSource = items;
            // Replacing ItemsSource clears the selection, so selecting index 0 raises
            // AssessmentChanged, which enables the button and loads the metrics; with no items the
            // button is disabled and a prompt to create an assessment is shown instead.
            if (items.Count > 0) AssessmentBox.SelectedIndex = 0;
            else
            {
                GenerateButton.IsEnabled = false;
                StatusText.Text = "Сначала создайте и сохраните объект оценки.";
                ClearMetrics();
            }
        }

        private void AssessmentChanged(object sender, SelectionChangedEventArgs e)
        {
            ReportAssessmentItem? item = AssessmentBox.SelectedItem as ReportAssessmentItem;
            GenerateButton.IsEnabled = item is not null;
            if (item is null)
            {
                ClearMetrics();
                return;
            }
            // Both lookups may return null independently: no stored result clears the metrics and
            // warns that the PDF will hold only the object card and a warning, while no case
            // changes only the workflow line.
            ValuationResultSnapshot? latest = repository.GetLatestValuationResult(item.Id);
            ValuationCase? workflow = repository.GetCaseByAssessment(item.Id);
            if (latest is null)
            {
                ClearMetrics();
                StatusText.Text = "Автоматический расчёт ещё не выполнен. PDF будет содержать карточку объекта и предупреждение.";
            }
            else
            {
                ValueText.Text = Money(latest.MarketValue);
                RangeText.Text = Money(latest.LowerBound) + " – " + Money(latest.UpperBound);
                ComparableText.Text = latest.RecommendedCount.ToString();
                ConfidenceText.Text = latest.ConfidenceScore + "%";
                StatusText.Text = "Расчёт сохранён " + latest.CreatedAt.ToString("dd.MM.yyyy HH:mm") + ". В отчёт войдут выбранные аналоги и объяснимые корректировки.";
            }
            // This runs after ClearMetrics, so the workflow line is filled even when no result
            // exists.
            WorkflowText.Text = workflow is null ? "Карточка рабочего процесса ещё не создана." : "Заявка " + workflow.Number + " · " + WorkflowLabels.Russian(workflow.Status) + " · редакция " + workflow.RevisionNumber + (workflow.IsSigned ? " · подписано электронной подписью" : " · подпись отсутствует");
        }

        private void GenerateClick(object sender, RoutedEventArgs e)
        {
            ReportAssessmentItem? item = AssessmentBox.SelectedItem as ReportAssessmentItem;
            if (item is null) return;
            // The assessment is re-read at click time; if it no longer exists the click does
            // nothing.
            Assessment? assessment = repository.Get(item.Id);
            if (assessment is null) return;
            ValuationResultSnapshot? latest = repository.GetLatestValuationResult(item.Id);
            ValuationCase? workflow = repository.GetCaseByAssessment(item.Id);
            // Created before the dialog so InitialDirectory points at an existing folder.
            Directory.CreateDirectory(reportsFolder);
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Сохранить отчёт Компас оценка",
                Filter = "PDF-документ (*.pdf)|*.pdf",
                InitialDirectory = reportsFolder,
                FileName = Safe((assessment.Number ?? "Оценка") + "_отчёт_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".pdf"),
                AddExtension = true,
                DefaultExt = ".pdf"
            };
            // ShowDialog returns null or false when the user cancels, and either ends the click
            // without writing anything.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // An exception from generating, saving the case or opening the file lands in the
                // catch below, so an error dialog can appear even after the PDF was written.
                new AssessmentPdfReportService().Generate(assessment, latest, workflow, userName, dialog.FileName);
                if (workflow is not null)
                {
                    // Only an existing case records the report path and a log entry with the file
                    // name; without a case the PDF is written but nothing is stored.
                    workflow.ReportPath = dialog.FileName;
                    repository.SaveCase(workflow, userId, userName, "Сформирован стандартизированный отчёт", Path.GetFileName(dialog.FileName));
                }
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Отчёт сформирован", "PDF сохранён:\n" + dialog.FileName, AppDialogKind.Success);
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                AssessmentChanged(this, null!);
            }
            catch (Exception ex)
            {
                AppDialogWindow.ShowMessage(Window.GetWindow(this), "Отчёт не сформирован", ex.Message, AppDialogKind.Error);
            }
        }

        private void OpenFolderClick(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(reportsFolder);
            Process.Start(new ProcessStartInfo(reportsFolder) { UseShellExecute = true });
        }

        private void ClearMetrics()
        {
            ValueText.Text = RangeText.Text = ConfidenceText.Text = "—";
            ComparableText.Text = "0";
            WorkflowText.Text = "";
        }

        /// <summary>
        /// Zero or negative amounts show as a dash; otherwise digits are grouped per the current
        /// culture, so 1234567 becomes "1,234,567 ₽" under en-US.
        /// </summary>
        private static string Money(long value) => value <= 0 ? "—" : value.ToString("N0") + " ₽";
        /// <summary>
        /// Replaces every character the platform forbids in file names with an underscore, so a
        /// number such as "A/1" yields "A_1".
        /// </summary>
        private static string Safe(string value)
        {
            string result = value;
            foreach (char invalid in Path.GetInvalidFileNameChars()) result = result.Replace(invalid, '_');
            return result;
        }
        public void Dispose()
        {
        }
    }

    internal sealed class ReportAssessmentItem
    {
        public string Id { get; set; } = "";
        public string Caption { get; set; } = "";
    }
}
