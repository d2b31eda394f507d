/*
 * Builds, entirely in code, a modal form that records a new valuation object and then its incoming
 * request as two linked records. The constructor creates the controls and lays them out in a
 * seven-row, two-column grid through Add and Label, with a full-width description below. It also
 * wires the two buttons. SaveClick checks that type and address are filled in and stores an
 * Assessment through the shared repository. It then stores a ValuationCase that copies the
 * assessment's Id, Number, type and address after Save has run, and adds the customer, source and
 * due date.
 */
using Braverio.Core;
using Braverio.Database;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;
namespace BraveRio.Desktop;
/// <summary>
/// Native assessor screen for creating a registered valuation object and its
/// incoming request. All controls participate in the normal WPF layout and
/// theme resources.
/// </summary>
sealed class AssessmentEditorWindow : Window
{
    /// <summary>
    /// Shared with the caller; Save, SaveCase and Delete all go through this one instance.
    /// </summary>
    private readonly AssessmentRepository repository;
    /// <summary>
    /// userId becomes owner, creator and assignee, while userName is passed only to the case save.
    /// </summary>
    private readonly string userId, userName;
    /// <summary>
    /// type is editable, so any typed text becomes the property type; source is not, so its value
    /// is read from SelectedItem.
    /// </summary>
    private readonly ComboBox type, source;
    /// <summary>
    /// area, latitude and longitude are parsed by Number on save; every other box is only trimmed.
    /// </summary>
    private readonly TextBox address, area, cadastral, purpose, ownership, encumbrances, latitude, longitude, customer, phone, email, description;
    private readonly DatePicker dueDate;
    public AssessmentEditorWindow(AssessmentRepository sharedRepository, string currentUserId, string currentUserName)
    {
        repository = sharedRepository; userId = currentUserId; userName = currentUserName;
        Title = "Новая оценка · Компас оценка"; Width = 960; Height = 790; MinWidth = 760; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed values, so style and background follow theme
        // resource changes while the window is open.
        SetResourceReference(StyleProperty, "AppWindowStyle"); SetResourceReference(BackgroundProperty, "AppBrush");
        type = new ComboBox { IsEditable = true, ItemsSource = new[] { "Квартира", "Дом", "Земельный участок", "Коммерческая недвижимость", "Гараж / машино-место" }, SelectedIndex = 0 };
        address = new(); area = new(); cadastral = new(); purpose = new(); ownership = new(); encumbrances = new(); latitude = new(); longitude = new(); customer = new(); phone = new(); email = new();
        source = new() { ItemsSource = new[] { "Внутренняя", "Клиент", "Домклик", "Сбербанк", "Риелтор" }, SelectedIndex = 0 };
        // Defaults to five days after today; a cleared picker leaves the case's DueDate null.
        dueDate = new DatePicker { SelectedDate = DateTime.Today.AddDays(5) };
        description = new() { AcceptsReturn = true, MinHeight = 100, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var grid = new Grid { Margin = new Thickness(28) };
        // Header and buttons size to content, and the middle star row takes the remaining height,
        // so only the scroll area grows with the window.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new()); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = "Новая оценка", FontSize = 28, FontWeight = FontWeights.Bold });
        var subtitle = new TextBlock { Text = "Создайте карточку объекта и входящую заявку. Остальные сведения можно заполнить позже.", Margin = new Thickness(0, 5, 0, 0) }; subtitle.SetResourceReference(ForegroundProperty, "MutedBrush");
        header.Children.Add(subtitle); grid.Children.Add(header);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetRow(scroll, 1);
        var content = new Grid(); content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // Seven auto rows match the field pairs placed at rows 0 to 6; a pair placed at row 7
        // would share the last row instead.
        for (int i = 0; i < 7; i++) content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Add(content, "ТИП НЕДВИЖИМОСТИ *", type, 0, 0); Add(content, "АДРЕС *", address, 0, 1);
        Add(content, "ОБЩАЯ ПЛОЩАДЬ, М²", area, 1, 0); Add(content, "КАДАСТРОВЫЙ НОМЕР", cadastral, 1, 1);
        Add(content, "НАЗНАЧЕНИЕ", purpose, 2, 0); Add(content, "ПРАВО СОБСТВЕННОСТИ", ownership, 2, 1);
        Add(content, "ОГРАНИЧЕНИЯ / ОБРЕМЕНЕНИЯ", encumbrances, 3, 0); Add(content, "ШИРОТА", latitude, 3, 1);
        Add(content, "ДОЛГОТА", longitude, 4, 0); Add(content, "ЗАКАЗЧИК", customer, 4, 1);
        Add(content, "ТЕЛЕФОН", phone, 5, 0); Add(content, "E-MAIL", email, 5, 1);
        Add(content, "ИСТОЧНИК", source, 6, 0); Add(content, "СРОК", dueDate, 6, 1);
        var stack = new StackPanel { };
        stack.Children.Add(content);
        // Kept outside the two-column grid, so the description spans the full width.
        var descriptionBox = new StackPanel { Margin = new Thickness(8, 6, 8, 16) };
        descriptionBox.Children.Add(Label("ОПИСАНИЕ")); descriptionBox.Children.Add(description);
        stack.Children.Add(descriptionBox); scroll.Content = stack; grid.Children.Add(scroll);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) }; Grid.SetRow(buttons, 2);
        // Setting DialogResult closes a window shown with ShowDialog; false tells the caller
        // nothing was created.
        var cancel = new Button { Content = "Отмена", MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) }; cancel.Click += (_, _) => DialogResult = false;
        // The foreground stays fixed white while the background follows the AccentBrush resource.
        var save = new Button { Content = "Создать оценку", MinWidth = 190 }; save.SetResourceReference(BackgroundProperty, "AccentBrush"); save.Foreground = Media.Brushes.White; save.Click += SaveClick;
        buttons.Children.Add(cancel); buttons.Children.Add(save); grid.Children.Add(buttons);
        Content = grid;
    }
    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) }; label.SetResourceReference(ForegroundProperty, "MutedBrush"); return label;
    }
    /// <summary>
    /// Wraps the caption and control in a padded panel placed in the given cell, and forces a
    /// minimum height of 42 on the control so every field row lines up.
    /// </summary>
    private static void Add(Grid grid, string caption, Control control, int row, int column)
    {
        var panel = new StackPanel { Margin = new Thickness(8, 0, 8, 14) }; panel.Children.Add(Label(caption)); control.MinHeight = 42; panel.Children.Add(control); Grid.SetRow(panel, row); Grid.SetColumn(panel, column); grid.Children.Add(panel);
    }
    /// <summary>
    /// Tries the user's culture first, then the invariant one with a comma read as the decimal
    /// point, so "12,5" and "12.5" both parse. Group separators are not accepted, so neither is
    /// read as one. Text that fails both, or an empty box, yields null rather than an error, so
    /// bad numbers are silently left unset.
    /// </summary>
    private static double? Number(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var i) || double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out i) ? i : null;
    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // Only type and address are required; an editable combo's Text holds either the typed or
        // the selected entry.
        if (string.IsNullOrWhiteSpace(System.Convert.ToString(type.Text)) || string.IsNullOrWhiteSpace(address.Text))
        {
            AppDialogWindow.ShowMessage(this, "Заполните обязательные поля", "Укажите тип недвижимости и адрес объекта.", AppDialogKind.Warning); return;
        }
        // For example, an area of "  " or "abc" gives a null TotalArea rather than blocking the
        // save, while "12,5" gives 12.5.
        var saved = new Assessment { OwnerUserId = userId, PropertyType = type.Text.Trim(), Address = address.Text.Trim(), TotalArea = Number(area.Text), CadastralNumber = cadastral.Text.Trim(), Purpose = purpose.Text.Trim(), Ownership = ownership.Text.Trim(), Encumbrances = encumbrances.Text.Trim(), Latitude = Number(latitude.Text), Longitude = Number(longitude.Text), Description = description.Text.Trim(), Status = "Новая" };
        // Runs before the case is built, because the case copies saved.Id and saved.Number.
        repository.Save(saved);
        // Source comes from a non-editable list, so it is one of the five fixed names; the current
        // user is both creator and assignee.
        var @case = new ValuationCase { AssessmentId = saved.Id, Number = saved.Number, Title = saved.PropertyType, Address = saved.Address, PropertyType = saved.PropertyType, Status = ValuationWorkflowStatus.New, CreatedBy = userId, AssignedTo = userId, CustomerName = customer.Text.Trim(), CustomerPhone = phone.Text.Trim(), CustomerEmail = email.Text.Trim(), Source = System.Convert.ToString(source.SelectedItem), DueDate = dueDate.SelectedDate };
        // A save failure here removes the assessment saved above again and throws before
        // DialogResult is set, so the window stays open and a retry stores only one.
        try { repository.SaveCase(@case, userId, userName, "Создана входящая заявка", "Нативная WPF-форма"); }
        catch { repository.Delete(saved.Id); throw; }
        // Reached only when both saves succeed; true closes the dialog and reports success to the
        // caller.
        DialogResult = true;
    }
}
