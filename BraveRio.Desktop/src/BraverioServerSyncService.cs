using Braverio.Core;
using Braverio.Database;

namespace BraveRio.Desktop;

internal sealed class BraverioServerSyncResult { public int Pushed { get; set; } public int Pulled { get; set; } public int Conflicts { get; set; } }

/// <summary>
/// Exchanges request cases with Компас оценка Server: the local cases changed since the last
/// exchange go up, and what the server has changed since then (requests created from mail, for
/// example) comes down into the local store.
/// </summary>
internal sealed class BraverioServerSyncService(AssessmentRepository repository, string actorUserId, string actorName, BraverioServerClient? client = null)
{
    private const int PageSize = 200;
    private readonly BraverioServerClient server = client ?? new BraverioServerClient();

    public async Task<BraverioServerSyncResult> SynchronizeAsync(BraverioServerCredentials credentials, CancellationToken cancellationToken = default)
    {
        if (credentials == null || !credentials.IsUsable) throw new InvalidOperationException("Компас оценка Server не подключён.");
        var store = new MarketSyncStateStore(credentials.BaseUrl!, credentials.UserId ?? credentials.Login ?? "", "cases");
        var state = store.Load();
        var result = new BraverioServerSyncResult();

        var changed = await Task.Run(() => ChangedSince(state.LastSynchronizedAt), cancellationToken).ConfigureAwait(false);
        foreach (var batch in changed.Chunk(PageSize))
        {
            var response = await server.PushAsync(credentials, batch, cancellationToken).ConfigureAwait(false);
            result.Pushed += response.Accepted;
            result.Conflicts += response.Conflicts;
        }

        var since = state.ServerUpdatedAt ?? DateTimeOffset.MinValue;
        while (true)
        {
            var page = await server.PullAsync(credentials, since, PageSize, cancellationToken).ConfigureAwait(false);
            var changes = page.Changes ?? [];
            await Task.Run(() => { foreach (var change in changes) result.Pulled += Apply(change) ? 1 : 0; }, cancellationToken).ConfigureAwait(false);
            // A page that claims more but moves the cursor nowhere would repeat itself forever.
            var next = changes.Count == 0 ? since : changes.Max(x => x.ModifiedAt);
            if (!page.HasMore || next <= since) { since = page.ServerTime > since ? page.ServerTime : since; break; }
            since = next;
        }
        // Taken after the pull, so the requests just received are not sent back next time.
        state.LastSynchronizedAt = DateTimeOffset.Now;
        state.ServerUpdatedAt = since;
        store.Save(state);
        return result;
    }

    private List<ServerSyncChange> ChangedSince(DateTimeOffset? last)
    {
        var result = new List<ServerSyncChange>();
        for (var offset = 0; ; offset += PageSize)
        {
            var page = repository.ListCases(actorUserId, true, PageSize, offset);
            foreach (var item in page.Where(x => last is null || x.ModifiedAt > last.Value.LocalDateTime))
                result.Add(new ServerSyncChange { EntityId = item.Id, Version = item.Version, ModifiedAt = item.ModifiedAt, Case = item, Assessment = repository.Get(item.AssessmentId) });
            if (page.Count < PageSize) return result;
        }
    }

    /// <summary>
    /// A server case replaces the local one only when it is newer, and keeps the server's version;
    /// its card comes with it when there is none here yet.
    /// </summary>
    private bool Apply(ServerSyncChange change)
    {
        if (change?.Case == null || string.IsNullOrWhiteSpace(change.Case.Id)) return false;
        var local = repository.GetCase(change.Case.Id);
        if (local != null && local.Version >= change.Version) return false;
        if (change.Assessment != null && repository.Get(change.Assessment.Id) == null) repository.Save(change.Assessment);
        change.Case.Version = change.Version;
        repository.SaveCase(change.Case, actorUserId, actorName, "Получено с сервера", "Синхронизация с Компас оценка Server");
        return true;
    }
}
