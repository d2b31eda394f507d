/*
 * Shows one valuation case in a WPF window with three tabs: the card fields, the attached files,
 * and the change log. Buttons move the case through assignment, acceptance, review, approval,
 * report generation and completion. Each action copies the edited controls into the in-memory
 * case, calls the workflow service, then calls Reload. Reload reads the case again and refreshes
 * every control, so the window shows stored state after each step. Assign and Accept also try a
 * server sync and add its outcome to their success message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Braverio.Application;
using Braverio.Core;
using Braverio.Database;
using Braverio.Identity;
using Braverio.Reports;
using Microsoft.Win32;

namespace BraveRio.Desktop;

/// <summary>
/// The window keeps the case it loaded and hands every state change to IWorkflowService, which is
/// built over the shared repository.
/// </summary>
internal sealed class WorkflowCaseWindow : Window
{
    readonly AssessmentRepository repository;
    readonly IWorkflowService workflow;
    readonly string caseId;
    readonly string actorId;
    readonly string actorName;
    readonly bool canReview;
    readonly bool canAssign;
    readonly IList<User> appraisers;
    /// <summary>
    /// Both are replaced on every Reload; assessment is looked up through the case's AssessmentId
    /// and is used only to build the report.
    /// </summary>
    ValuationCase valuationCase;
    Assessment assessment;
    readonly TextBlock title=new(), completeness=new();
    readonly TextBox customer=new(), phone=new(), email=new(), review=new(){AcceptsReturn=true,MinHeight=74,TextWrapping=TextWrapping.Wrap};
    readonly DataGrid documents=new(){AutoGenerateColumns=false,IsReadOnly=true}, events=new(){AutoGenerateColumns=false,IsReadOnly=true};
    readonly ComboBox source=new(), appraiser=new(), kind=new(){ItemsSource=Enum.GetValues<CaseDocumentKind>(),SelectedItem=CaseDocumentKind.Other,MinWidth=150,Margin=new Thickness(8,0,0,0)};
    readonly DatePicker dueDate=new();
    /// <summary>
    /// These two are kept as fields because Reload shows or collapses them depending on permissions
    /// and case status.
    /// </summary>
    readonly Button assignButton,acceptButton;
    /// <summary>
    /// The shared repository is passed as both arguments of WorkflowService. A null user list
    /// becomes an empty one. Reload runs last because it sets the visibility of assignButton and
    /// acceptButton, which must already exist.
    /// </summary>
    public WorkflowCaseWindow(AssessmentRepository sharedRepository,string selectedCaseId,string currentUserId,string currentUserName,bool reviewer,bool assignTasks,IList<User> assignableUsers){
        repository=sharedRepository;workflow=new WorkflowService(sharedRepository,sharedRepository);caseId=selectedCaseId;actorId=currentUserId;actorName=currentUserName;canReview=reviewer;canAssign=assignTasks;appraisers=assignableUsers??new List<User>();
        Title="Карточка заявки · Компас оценка";Width=1120;Height=790;MinWidth=900;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty,"AppWindowStyle");SetResourceReference(BackgroundProperty,"AppBrush");
        // SelectedValuePath is Id, so Reload can select an appraiser directly from the case's
        // AssignedTo user id.
        source.ItemsSource=new[]{"Внутренняя","Клиент","Домклик","Сбербанк","Риелтор"};appraiser.ItemsSource=appraisers;appraiser.DisplayMemberPath="FullName";appraiser.SelectedValuePath="Id";
        // The three rows hold the header, the tabs (which take the remaining height) and the
        // action bar.
        var root=new Grid{Margin=new Thickness(24)};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var header=new StackPanel{Margin=new Thickness(0,0,0,15)};title.FontSize=25;title.FontWeight=FontWeights.Bold;completeness.Margin=new Thickness(0,5,0,0);completeness.SetResourceReference(ForegroundProperty,"MutedBrush");header.Children.Add(title);header.Children.Add(completeness);root.Children.Add(header);
        var tabs=new TabControl();Grid.SetRow(tabs,1);tabs.Items.Add(new TabItem{Header="Карточка",Content=Card()});tabs.Items.Add(new TabItem{Header="Документы и фотографии",Content=Files()});tabs.Items.Add(new TabItem{Header="Журнал изменений",Content=events});root.Children.Add(tabs);
        var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0)};
        assignButton=Button("Передать оценщику",Assign);acceptButton=Button("Принять в работу",Accept);
        foreach(var b in new[]{Button("Сохранить",Save),assignButton,acceptButton,Button("Проверить комплектность",Check),Button("Передать на проверку",SendReview),Button("Утвердить",Approve),Button("Вернуть на доработку",ReturnRevision),Button("Сформировать отчёт",GenerateReport),Button("Завершить",Complete)})actions.Children.Add(b);
        Grid.SetRow(actions,2);root.Children.Add(actions);Content=root;DocumentsColumns();EventsColumns();Reload();
    }
    /// <summary>
    /// Creates a button with shared spacing and attaches the given handler to Click.
    /// </summary>
    static Button Button(string text,RoutedEventHandler action){var b=new Button{Content=text,Margin=new Thickness(8,0,0,0),Padding=new Thickness(14,9,14,9)};b.Click+=action;return b;}
    static TextBlock Label(string text){var t=new TextBlock{Text=text,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,6)};t.SetResourceReference(ForegroundProperty,"MutedBrush");return t;}
    /// <summary>
    /// Puts a caption above the control in a padded StackPanel, gives the control a minimum height
    /// of 40 and places it at the given cell; span lets the review box cross both columns.
    /// </summary>
    static void Add(Grid grid,string caption,Control control,int row,int column,int span=1){var p=new StackPanel{Margin=new Thickness(8)};p.Children.Add(Label(caption));control.MinHeight=40;p.Children.Add(control);Grid.SetRow(p,row);Grid.SetColumn(p,column);Grid.SetColumnSpan(p,span);grid.Children.Add(p);}
    Grid Card(){
        // Two equal star columns and four auto-height rows; the last row holds the review comment,
        // which spans both columns.
        var grid=new Grid{Margin=new Thickness(18)};grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());for(int i=0;i<4;i++)grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
        Add(grid,"ЗАКАЗЧИК",customer,0,0);Add(grid,"ТЕЛЕФОН",phone,0,1);Add(grid,"E-MAIL",email,1,0);Add(grid,"ИСТОЧНИК",source,1,1);Add(grid,"ОЦЕНЩИК",appraiser,2,0);Add(grid,"СРОК ВЫПОЛНЕНИЯ",dueDate,2,1);Add(grid,"КОММЕНТАРИЙ РУКОВОДИТЕЛЯ",review,3,0,2);return grid;
    }
    Grid Files(){
        var panel=new Grid{Margin=new Thickness(12)};panel.RowDefinitions.Add(new(){Height=GridLength.Auto});panel.RowDefinitions.Add(new());
        var buttons=new WrapPanel{Margin=new Thickness(0,0,0,10)};buttons.Children.Add(kind);buttons.Children.Add(Button("＋ Добавить документы",AddDocuments));buttons.Children.Add(Button("Открыть",OpenDocument));buttons.Children.Add(Button("Удалить",DeleteDocument));panel.Children.Add(buttons);Grid.SetRow(documents,1);panel.Children.Add(documents);
        return panel;
    }
    /// <summary>
    /// Bindings use CaseDocument property names, because Reload sets the grid's ItemsSource to the
    /// case's document list.
    /// </summary>
    void DocumentsColumns(){documents.Columns.Add(new DataGridTextColumn{Header="Категория",Binding=new System.Windows.Data.Binding("Kind"),Width=150});documents.Columns.Add(new DataGridTextColumn{Header="Файл",Binding=new System.Windows.Data.Binding("FileName"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});documents.Columns.Add(new DataGridTextColumn{Header="Размер",Binding=new System.Windows.Data.Binding("SizeBytes"),Width=110});documents.Columns.Add(new DataGridTextColumn{Header="Добавлен",Binding=new System.Windows.Data.Binding("AddedAt") { StringFormat = "dd.MM.yyyy HH:mm" },Width=150});}
    void EventsColumns(){events.Columns.Add(new DataGridTextColumn{Header="Дата",Binding=new System.Windows.Data.Binding("OccurredAt") { StringFormat = "dd.MM.yyyy HH:mm" },Width=150});events.Columns.Add(new DataGridTextColumn{Header="Пользователь",Binding=new System.Windows.Data.Binding("UserName"),Width=180});events.Columns.Add(new DataGridTextColumn{Header="Действие",Binding=new System.Windows.Data.Binding("Action"),Width=220});events.Columns.Add(new DataGridTextColumn{Header="Подробности",Binding=new System.Windows.Data.Binding("Details"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});}
    /// <summary>
    /// If the case id is not found, Reload returns early and leaves the controls unchanged. A
    /// source that is not in the fixed list leaves SelectedIndex at -1, so its value is written to
    /// Text instead. AcceptedAt takes precedence over AssignedAt in the status line. The case
    /// counts as closed when it is completed, archived or signed; a closed case disables the
    /// appraiser and due-date controls and hides assign. Accept appears only when the case is
    /// Assigned to the current user, with the ids compared case-insensitively.
    /// </summary>
    void Reload(){valuationCase=workflow.Get(caseId);assessment=valuationCase==null?null:repository.Get(valuationCase.AssessmentId);if(valuationCase==null)return;title.Text=valuationCase.Number+" · "+WorkflowLabels.Russian(valuationCase.Status)+" · редакция "+valuationCase.RevisionNumber;customer.Text=valuationCase.CustomerName??"";phone.Text=valuationCase.CustomerPhone??"";email.Text=valuationCase.CustomerEmail??"";review.Text=valuationCase.ReviewComment??"";source.SelectedItem=valuationCase.Source;if(source.SelectedIndex<0)source.Text=valuationCase.Source;appraiser.SelectedValue=valuationCase.AssignedTo;dueDate.SelectedDate=valuationCase.DueDate;var c=workflow.CheckCompleteness(valuationCase);var acceptance=valuationCase.AcceptedAt.HasValue?" · принято "+valuationCase.AcceptedAt.Value.ToString("dd.MM.yyyy HH:mm"):valuationCase.AssignedAt.HasValue?" · назначено "+valuationCase.AssignedAt.Value.ToString("dd.MM.yyyy HH:mm"):"";completeness.Text="Готовность: "+c.Percent+"% · "+c.Summary+acceptance+(valuationCase.IsSigned?" · подписано":"");var closed=valuationCase.Status==ValuationWorkflowStatus.Completed||valuationCase.IsSigned||valuationCase.Status==ValuationWorkflowStatus.Archived;appraiser.IsEnabled=canAssign&&!closed;dueDate.IsEnabled=canAssign&&!closed;assignButton.Visibility=canAssign&&!closed?Visibility.Visible:Visibility.Collapsed;acceptButton.Visibility=valuationCase.Status==ValuationWorkflowStatus.Assigned&&string.Equals(valuationCase.AssignedTo,actorId,StringComparison.OrdinalIgnoreCase)?Visibility.Visible:Visibility.Collapsed;documents.ItemsSource=valuationCase.Documents.ToList();events.ItemsSource=valuationCase.Events.ToList();}
    /// <summary>
    /// Copies only the five contact and review fields; the appraiser and due date are written only
    /// through Assign.
    /// </summary>
    void Save(object sender,RoutedEventArgs e){valuationCase.CustomerName=customer.Text.Trim();valuationCase.CustomerPhone=phone.Text.Trim();valuationCase.CustomerEmail=email.Text.Trim();valuationCase.Source=source.Text.Trim();valuationCase.ReviewComment=review.Text.Trim();workflow.Save(valuationCase,actorId,actorName,"Карточка обновлена","Контактные данные и источник сохранены");Reload();}
    /// <summary>
    /// The permission check repeats Reload's visibility rule. Field edits are copied before
    /// workflow.Assign so that unsaved card changes are stored with the assignment. Any exception
    /// from the service is shown as a warning.
    /// </summary>
    async void Assign(object sender,RoutedEventArgs e)
    {
        if(!canAssign){AppDialogWindow.ShowMessage(this,"Недостаточно прав","Передавать заявки оценщикам может администратор или руководитель.",AppDialogKind.Warning);return;}
        var executor=appraiser.SelectedItem as User;
        if(executor==null||!dueDate.SelectedDate.HasValue){AppDialogWindow.ShowMessage(this,"Не заполнено назначение","Выберите оценщика и укажите срок выполнения.",AppDialogKind.Warning);return;}
        try{valuationCase.CustomerName=customer.Text.Trim();valuationCase.CustomerPhone=phone.Text.Trim();valuationCase.CustomerEmail=email.Text.Trim();valuationCase.Source=source.Text.Trim();valuationCase.ReviewComment=review.Text.Trim();workflow.Assign(valuationCase,executor.Id,executor.FullName,dueDate.SelectedDate.Value,actorId,actorName);Reload();var sync=await SynchronizeIfConnectedAsync();AppDialogWindow.ShowMessage(this,"Заявка передана",executor.FullName+" получит задачу со сроком "+dueDate.SelectedDate.Value.ToString("dd.MM.yyyy")+"."+sync,AppDialogKind.Success);}
        catch(Exception exception){AppDialogWindow.ShowMessage(this,"Не удалось передать заявку",exception.Message,AppDialogKind.Warning);}
    }
    /// <summary>
    /// Sync runs only after Reload, so the window already shows the accepted state while the server
    /// call is awaited.
    /// </summary>
    async void Accept(object sender,RoutedEventArgs e)
    {
        try{workflow.Accept(valuationCase,actorId,actorName);Reload();var sync=await SynchronizeIfConnectedAsync();AppDialogWindow.ShowMessage(this,"Заявка принята в работу","Дата и время начала цикла зафиксированы."+sync,AppDialogKind.Success);}
        catch(Exception exception){AppDialogWindow.ShowMessage(this,"Не удалось принять заявку",exception.Message,AppDialogKind.Warning);}
    }
    /// <summary>
    /// Returns a sentence that starts with a space so callers can append it to their message. There
    /// are three outcomes: no usable credentials, a completed sync (with or without conflicts), or
    /// a logged failure.
    /// </summary>
    async Task<string> SynchronizeIfConnectedAsync()
    {
        try
        {
            var credentials=new WindowsDpapiBraverioServerCredentialStore().Load();
            // The null-conditional comparison treats missing credentials the same as unusable
            // ones.
            if(credentials?.IsUsable!=true)return " Данные сохранятся локально до следующей синхронизации с сервером.";
            var result=await new BraverioServerSyncService(repository,actorId,actorName).SynchronizeAsync(credentials);
            return result.Conflicts==0?" Сервер уведомлён.":" Сервер принял данные, но требуется проверить конфликт синхронизации.";
        }
        catch(Exception exception){Braverio.Infrastructure.AppLog.Warning("Workflow synchronization failed",exception);return " Данные сохранены локально и будут отправлены на сервер при следующей синхронизации.";}
    }
    /// <summary>
    /// Saving first means the check sees the current field values; Save also reloads valuationCase,
    /// so the completeness result reflects stored data.
    /// </summary>
    void Check(object sender,RoutedEventArgs e){Save(null,null);var result=workflow.CheckCompleteness(valuationCase);AppDialogWindow.ShowMessage(this,result.IsComplete?"Карточка заполнена":"Карточка заполнена не полностью",result.Summary,result.IsComplete?AppDialogKind.Success:AppDialogKind.Warning);}
    /// <summary>
    /// Only InvalidOperationException is caught and shown as a warning.
    /// </summary>
    void SendReview(object sender,RoutedEventArgs e){Save(null,null);try{workflow.SendForReview(valuationCase,actorId,actorName);Reload();}catch(InvalidOperationException ex){AppDialogWindow.ShowMessage(this,"Нельзя передать на проверку",ex.Message,AppDialogKind.Warning);}}
    /// <summary>
    /// Approval passes the trimmed manager comment to the service.
    /// </summary>
    void Approve(object sender,RoutedEventArgs e){if(!canReview){AppDialogWindow.ShowMessage(this,"Недостаточно прав","Утверждение доступно руководителю или администратору.",AppDialogKind.Warning);return;}workflow.Approve(valuationCase,actorId,actorName,review.Text.Trim());Reload();}
    void ReturnRevision(object sender,RoutedEventArgs e){if(!canReview){AppDialogWindow.ShowMessage(this,"Недостаточно прав","Возврат доступен руководителю или администратору.",AppDialogKind.Warning);return;}workflow.ReturnForRevision(valuationCase,actorId,actorName,review.Text);Reload();}
    void GenerateReport(object sender,RoutedEventArgs e)
    {
        // The reports directory comes from configuration and is created if it does not exist.
        var directory=Braverio.Infrastructure.BraverioConfiguration.Current.Paths.ReportsDirectory;Directory.CreateDirectory(directory);
        // The file name is the sanitized case number plus the revision. For example, number "12/3"
        // at revision 2 gives "12_3_редакция-2.pdf", so each revision gets its own file.
        var file=Path.Combine(directory,Safe(valuationCase.Number)+"_редакция-"+valuationCase.RevisionNumber+".pdf");
        new AssessmentPdfReportService().Generate(assessment,repository.GetLatestValuationResult(valuationCase.AssessmentId),valuationCase,actorName,file);
        // The report path is stored through workflow.Save so that the change log records the
        // generated file name.
        valuationCase.ReportPath=file;workflow.Save(valuationCase,actorId,actorName,"Сформирован стандартизированный отчёт",Path.GetFileName(file));Reload();
        // A failure to open the PDF in the shell viewer is ignored, because the report is already
        // written and recorded.
        try{Process.Start(new ProcessStartInfo(file){UseShellExecute=true});}catch{}
    }
    void Complete(object sender,RoutedEventArgs e){try{workflow.Complete(valuationCase,actorId,actorName);Reload();}catch(InvalidOperationException ex){AppDialogWindow.ShowMessage(this,"Заявка не утверждена",ex.Message,AppDialogKind.Warning);}}
    void AddDocuments(object sender,RoutedEventArgs e)
    {
        // The first filter entry limits the list to PDF, Word and image extensions; "Все файлы"
        // removes that limit.
        var dialog=new OpenFileDialog{Multiselect=true,Filter="Документы и изображения|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.doc;*.docx|Все файлы|*.*"};if(dialog.ShowDialog(this)!=true)return;
        // Files are copied into a per-case folder beside the database file, named after the case
        // Id.
        var folder=Path.Combine(Path.GetDirectoryName(repository.DatabasePath),"case-files",valuationCase.Id);Directory.CreateDirectory(folder);
        // Non-image files take the kind chosen beside the button.
        foreach(string source in dialog.FileNames)
        {
            // The copy never overwrites because Unique picks a free name first. Photo detection
            // uses the lowercased extension, so ".JPG" counts as an image.
            string target=Unique(folder,Path.GetFileName(source));File.Copy(source,target,false);var info=new FileInfo(target);string[] images=[".jpg",".jpeg",".png",".tif",".tiff"];bool photo=images.Contains(info.Extension.ToLowerInvariant());
            // Every image is filed as PhotoExterior, whatever is selected in the kind box.
            workflow.AddDocument(new CaseDocument{ValuationCaseId=valuationCase.Id,Kind=photo?CaseDocumentKind.PhotoExterior:(CaseDocumentKind)kind.SelectedItem,FileName=info.Name,StoredPath=target,SizeBytes=info.Length,AddedBy=actorId,IsPhoto=photo},actorId,actorName);
        }
        Reload();
    }
    void OpenDocument(object sender,RoutedEventArgs e){var document=documents.SelectedItem as CaseDocument;if(document==null)return;try{Process.Start(new ProcessStartInfo(document.StoredPath){UseShellExecute=true});}catch(Exception exception){AppDialogWindow.ShowMessage(this,"Файл не открыт",exception.Message,AppDialogKind.Error);}}
    /// <summary>
    /// The record is deleted through the workflow before the stored file is removed; any error
    /// while deleting the file is ignored, and Reload then drops the row.
    /// </summary>
    void DeleteDocument(object sender,RoutedEventArgs e){var document=documents.SelectedItem as CaseDocument;if(document==null||!AppDialogWindow.Confirm(this,"Удалить файл?",document.FileName,"Удалить"))return;workflow.DeleteDocument(document.Id,actorId,actorName);try{if(File.Exists(document.StoredPath))File.Delete(document.StoredPath);}catch{}Reload();}
    /// <summary>
    /// A null number becomes "Отчёт". Each invalid file-name character is replaced with an
    /// underscore.
    /// </summary>
    static string Safe(string value){string result=value??"Отчёт";foreach(char c in Path.GetInvalidFileNameChars())result=result.Replace(c,'_');return result;}
    /// <summary>
    /// When the name is already taken, a local timestamp down to the second is appended before the
    /// extension, as in "plan.pdf" becoming "plan_yyyyMMddHHmmss.pdf".
    /// </summary>
    static string Unique(string folder,string file){string target=Path.Combine(folder,file);if(!File.Exists(target))return target;return Path.Combine(folder,Path.GetFileNameWithoutExtension(file)+"_"+DateTime.Now.ToString("yyyyMMddHHmmss")+Path.GetExtension(file));}
}

/// <summary>
/// A flat row of display strings for a case listing; every property is a string, so any formatting
/// is done before values are assigned.
/// </summary>
public sealed class WorkflowCaseRow
{
    public string Id { get; set; }
    public string Number { get; set; }
    public string Source { get; set; }
    public string Customer { get; set; }
    public string PropertyType { get; set; }
    public string Address { get; set; }
    public string Status { get; set; }
    public string Appraiser { get; set; }
    public string Inspector { get; set; }
    public string Completeness { get; set; }
    public string CompletenessSummary { get; set; }
    public string Modified { get; set; }
}
