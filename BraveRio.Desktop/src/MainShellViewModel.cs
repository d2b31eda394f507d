/*
 * Defines mail account, message, attachment and request-draft data shapes whose caption properties
 * turn raw fields into display text, plus the main shell view model. The view model reads the
 * session user's permissions once in its constructor and uses them to gate page commands and the
 * data each refresh loads. Navigation commands only change CurrentPage, which in turn raises the
 * page flags. RefreshAsync holds IsBusy while it reloads dashboard counters and items, then the
 * team and users when permitted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Braverio.Application;
using Braverio.Identity;

namespace BraveRio.Desktop;

/// <summary>
/// Settings and last known status of one mail account; every caption is computed on read, so it
/// reflects the current field values.
/// </summary>
internal sealed class MailAccountInfo
{
    public string Id { get; set; }
    public string Provider { get; set; }
    public string EmailAddress { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public string Security { get; set; }
    /// <summary>
    /// Defaults to "imap" when nothing sets it.
    /// </summary>
    public string Protocol { get; set; } = "imap";
    public string Username { get; set; }
    public string Folder { get; set; }
    public bool Enabled { get; set; }
    public string Status { get; set; }
    public string ErrorMessage { get; set; }
    public string LastError { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    /// <summary>
    /// Only the two exact lowercase provider keys get their own caption; any other value, including
    /// null, gets the generic IMAP server caption.
    /// </summary>
    public string ProviderCaption => Provider switch
    {
        "yandex" => "Яндекс Почта",
        "mailru" => "Mail.ru",
        _ => "Другой IMAP-сервер"
    };
    public string SelectionCaption => string.IsNullOrWhiteSpace(EmailAddress) ? ProviderCaption : EmailAddress + " · " + ProviderCaption;
    /// <summary>
    /// Disabled accounts always show the sync-off text. Enabled accounts whose Status is
    /// "connected" or "ready" (any case) show connected. Otherwise LastError wins over
    /// ErrorMessage, and the pending-check text is used when both are blank.
    /// </summary>
    public string StatusCaption => Enabled
        ? string.Equals(Status, "connected", StringComparison.OrdinalIgnoreCase) || string.Equals(Status, "ready", StringComparison.OrdinalIgnoreCase)
            ? "Подключено"
            : string.IsNullOrWhiteSpace(LastError)
                ? string.IsNullOrWhiteSpace(ErrorMessage) ? "Ожидает проверки" : ErrorMessage
                : LastError
        : "Синхронизация выключена";
    /// <summary>
    /// Converted to local time and shown as day.month.year with 24-hour time.
    /// </summary>
    public string LastSyncCaption => LastSyncedAt.HasValue
        ? "Последняя синхронизация: " + LastSyncedAt.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
        : "Письма ещё не синхронизировались";
}
/// <summary>
/// EncryptionReady starts true, so it reads as ready unless something sets it false.
/// </summary>
internal sealed class MailAccountsState { public List<MailAccountInfo> Items { get; set; } = []; public bool EncryptionReady { get; set; } = true; public string ConfigurationMessage { get; set; } }
/// <summary>
/// Success starts true, so a result that never sets it reads as a success.
/// </summary>
internal sealed class MailOperationResult { public bool Success { get; set; } = true; public string Message { get; set; } public int Imported { get; set; } public int NewMessages { get; set; } public int Received { get; set; } public int Total { get; set; } public DateTimeOffset? LastSyncedAt { get; set; } }
/// <summary>
/// Left unsealed so MailMessageDetail can reuse these fields and captions.
/// </summary>
internal class MailMessageSummary
{
    public string Id { get; set; }
    public string AccountId { get; set; }
    public string Sender { get; set; }
    public string From { get; set; }
    public string SenderName { get; set; }
    public string SenderAddress { get; set; }
    public string Subject { get; set; }
    public string Preview { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public bool IsRead { get; set; }
    public bool HasAttachments { get; set; }
    public int AttachmentCount { get; set; }
    public string RequestId { get; set; }
    public string ParseStatus { get; set; }
    public string LinkedAssessmentId { get; set; }
    public string LinkedWorkflowId { get; set; }
    /// <summary>
    /// Falls back in this order: SenderName, From, Sender, SenderAddress; the last is returned even
    /// when blank or null.
    /// </summary>
    public string SenderCaption => string.IsNullOrWhiteSpace(SenderName) ? string.IsNullOrWhiteSpace(From) ? string.IsNullOrWhiteSpace(Sender) ? SenderAddress : Sender : From : SenderName;
    /// <summary>
    /// Uses ReceivedAt unless it is default, else SentAt; if both are default the caption is empty.
    /// </summary>
    public string ReceivedCaption => (ReceivedAt != default ? ReceivedAt : SentAt) == default ? "" : (ReceivedAt != default ? ReceivedAt : SentAt).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// HasAttachments true with AttachmentCount 0 shows "📎 1"; a count of 3 shows "📎 3" even if
    /// HasAttachments is false.
    /// </summary>
    public string AttachmentCaption => HasAttachments || AttachmentCount > 0 ? "📎 " + Math.Max(1, AttachmentCount) : "";
    public string ReadMarker => IsRead ? "" : "●";
}
/// <summary>
/// Total is stored apart from Items, so it need not equal Items.Count.
/// </summary>
internal sealed class MailMessagePage { public List<MailMessageSummary> Items { get; set; } = []; public int Total { get; set; } }
internal sealed class MailMessageDetail : MailMessageSummary
{
    public string TextBody { get; set; }
    public string Body { get; set; }
    public string To { get; set; }
    public List<MailAttachmentInfo> Attachments { get; set; } = [];
    /// <summary>
    /// Prefers TextBody, then Body, then a fixed no-content message.
    /// </summary>
    public string BodyCaption => string.IsNullOrWhiteSpace(TextBody) ? string.IsNullOrWhiteSpace(Body) ? "В письме нет текстового содержимого." : Body : TextBody;
}
/// <summary>
/// At 1048576 bytes or more it shows megabytes to one decimal, e.g. 1572864 gives "1,5 МБ" or "1.5
/// МБ" depending on the current culture. Smaller sizes use integer division with a floor of 1, so
/// 500 gives "1 КБ" and 2047 gives "1 КБ". Zero or negative sizes give "".
/// </summary>
internal sealed class MailAttachmentInfo { public string Id { get; set; } public string FileName { get; set; } public string ContentType { get; set; } public long SizeBytes { get; set; } public string SizeCaption => SizeBytes <= 0 ? "" : SizeBytes >= 1048576 ? Math.Round(SizeBytes / 1024.0 / 1024.0, 1) + " МБ" : Math.Max(1, SizeBytes / 1024) + " КБ"; }
internal sealed class MailRequestDraft
{
    public string SourceMessageId { get; set; }
    public string RequestNumber { get; set; }
    public string CustomerName { get; set; }
    public string CustomerEmail { get; set; }
    public string CustomerPhone { get; set; }
    public string Address { get; set; }
    public string PropertyType { get; set; }
    public int ObjectCount { get; set; }
    public string Description { get; set; }
    public double Confidence { get; set; }
    public List<string> Warnings { get; set; } = [];
    /// <summary>
    /// Values up to 1 are treated as fractions and scaled by 100, and larger values as percents
    /// already. Both 0.873 and 87.3 show 87%. Zero or negative values show the check-all-fields
    /// prompt.
    /// </summary>
    public string ConfidenceCaption => Confidence <= 0 ? "Проверьте все поля перед созданием заявки" : "Уверенность распознавания: " + Math.Round(Confidence * (Confidence <= 1 ? 100 : 1)) + "%";
    /// <summary>
    /// Blank warnings are dropped before joining, and a null or empty list gives "".
    /// </summary>
    public string WarningCaption => Warnings == null || Warnings.Count == 0 ? "" : string.Join(" · ", Warnings.Where(x => !string.IsNullOrWhiteSpace(x)));
}
internal sealed class MailCreateRequestResult { public string SourceMessageId { get; set; } public string RequestId { get; set; } public string AssessmentId { get; set; } public string WorkflowId { get; set; } public string Status { get; set; } public DateTimeOffset? AssignedAt { get; set; } public DateTimeOffset? DueDate { get; set; } public string Message { get; set; } }

/// <summary>
/// Shell state for the signed-in employee: current page, permission flags, dashboard counters and
/// bound collections.
/// </summary>
internal sealed class MainShellViewModel : ViewModelBase
{
    private readonly IEmployeeDashboardService dashboardService;
    private readonly IIdentityService identityService;
    private bool isBusy;
    /// <summary>
    /// The shell opens on the dashboard page.
    /// </summary>
    private string currentPage = "dashboard";
    /// <summary>
    /// Permission flags are computed once here and never change for this instance. Task deletion
    /// needs either the own-edit or the all-edit permission. Mail access depends on two role ids,
    /// not on a permission. Team and admin navigation are gated through CanExecute, while refresh
    /// is disabled while IsBusy is true.
    /// </summary>
    public MainShellViewModel(UserSession session, IEmployeeDashboardService service, IAuthorizationService authorization, IIdentityService identity) { Session=session; dashboardService=service; identityService=identity; RoleName=SystemRoles.Russian(session.User.RoleId); CanViewTeam=authorization.HasPermission(session.User,"Users.View"); CanCreateUsers=authorization.HasPermission(session.User,"Users.Create"); CanManageUsers=authorization.HasPermission(session.User,"Users.Edit"); CanDeleteTasks=authorization.HasPermission(session.User,"Valuations.EditOwn") || authorization.HasPermission(session.User,"Valuations.EditAll"); CanViewAllTasks=authorization.HasPermission(session.User,"Valuations.ViewAll"); CanAssignTasks=authorization.HasPermission(session.User,"Valuations.Assign"); CanUseMail=session.User.RoleId=="ChiefAdministrator" || session.User.RoleId=="Administrator"; ShowDashboardCommand=new RelayCommand(_=>CurrentPage="dashboard"); ShowTeamCommand=new RelayCommand(_=>CurrentPage="team",_=>CanViewTeam); ShowAdminCommand=new RelayCommand(_=>CurrentPage="admin",_=>CanCreateUsers); ShowWorkspaceCommand=new RelayCommand(_=>CurrentPage="workspace"); RefreshCommand=new RelayCommand(async _=>await RefreshAsync(),_=>!IsBusy); }
    public UserSession Session { get; }
    public string EmployeeName => Session.User.FullName;
    public string RoleName { get; }
    public bool CanViewTeam { get; }
    public bool CanCreateUsers { get; }
    public bool CanManageUsers { get; }
    /// <summary>
    /// True for a user who may create accounts but not edit them.
    /// </summary>
    public bool IsLimitedAdministrator => CanCreateUsers && !CanManageUsers;
    public bool CanDeleteTasks { get; }
    public bool CanViewAllTasks { get; }
    public bool CanAssignTasks { get; }
    public bool CanUseMail { get; }
    public ObservableCollection<DashboardItem> Items { get; }=[];
    public ObservableCollection<TeamMemberSnapshot> Team { get; }=[];
    public ObservableCollection<Braverio.Identity.User> Users { get; }=[];
    public RelayCommand ShowDashboardCommand { get; }
    public RelayCommand ShowTeamCommand { get; }
    public RelayCommand ShowAdminCommand { get; }
    public RelayCommand ShowWorkspaceCommand { get; }
    public RelayCommand RefreshCommand { get; }
    /// <summary>
    /// Page flags are raised only when Set reports an actual change, so assigning the same page
    /// again raises nothing.
    /// </summary>
    public string CurrentPage { get=>currentPage; set { if(Set(ref currentPage,value)) { Raise("IsDashboard"); Raise("IsTeam"); Raise("IsAdmin"); Raise("IsWorkspace"); } } }
    public bool IsDashboard => CurrentPage=="dashboard";
    public bool IsTeam => CurrentPage=="team";
    public bool IsAdmin => CurrentPage=="admin";
    public bool IsWorkspace => CurrentPage=="workspace";
    /// <summary>
    /// Not updated by collection changes on its own; RefreshAsync raises it after reloading Items.
    /// </summary>
    public bool HasItems => Items.Count>0;
    public bool HasTeam => Team.Count>0;
    /// <summary>
    /// Asks WPF to re-query CanExecute, so RefreshCommand is disabled during a refresh and enabled
    /// again afterwards.
    /// </summary>
    public bool IsBusy { get=>isBusy; private set { if(Set(ref isBusy,value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// These counters raise no change notifications from their setters; RefreshAsync raises each
    /// one after assigning it.
    /// </summary>
    public int NewTasks { get; private set; }
    public int InProgress { get; private set; }
    public int UnderReview { get; private set; }
    public int NeedsRevision { get; private set; }
    public int CompletedThisMonth { get; private set; }
    public int LocalDrafts { get; private set; }
    public async Task RefreshAsync()
    {
        // Set before the first await so a second refresh cannot start while this one is loading.
        IsBusy=true;
        // The finally block clears IsBusy even when loading throws, and the exception still
        // reaches the caller.
        try
        {
            var data=await dashboardService.LoadAsync(Session.User);
            // The existing collection is cleared and refilled rather than replaced, which keeps
            // the same instance for bindings.
            Items.Clear(); foreach(var item in data.Items) Items.Add(item); Raise("HasItems");
            NewTasks=data.NewTasks; InProgress=data.InProgress; UnderReview=data.UnderReview; NeedsRevision=data.NeedsRevision; CompletedThisMonth=data.CompletedThisMonth; LocalDrafts=data.LocalDrafts;
            Raise("NewTasks"); Raise("InProgress"); Raise("UnderReview"); Raise("NeedsRevision"); Raise("CompletedThisMonth"); Raise("LocalDrafts");
            // Team data is loaded only when the user may view the team; otherwise Team keeps its
            // previous contents.
            if(CanViewTeam) { var team=await dashboardService.LoadTeamAsync(); Team.Clear(); foreach(var person in team) Team.Add(person); Raise("HasTeam"); }
            if(CanManageUsers) RefreshUsers();
        }
        finally { IsBusy=false; }
    }
    /// <summary>
    /// Does nothing without edit rights; otherwise it replaces Users with the identity service's
    /// current list.
    /// </summary>
    public void RefreshUsers() { if(!CanManageUsers) return; Users.Clear(); foreach(var user in identityService.ListUsers()) Users.Add(user); }
    /// <summary>
    /// Returns silently without delete rights, for a null item, or for a blank Id; after a delete
    /// it runs a full refresh so counters and lists match the server.
    /// </summary>
    public async Task DeleteTaskAsync(DashboardItem item) { if(!CanDeleteTasks || item==null || string.IsNullOrWhiteSpace(item.Id)) return; await dashboardService.DeleteTaskAsync(item.Id,Session.User); await RefreshAsync(); }
}
