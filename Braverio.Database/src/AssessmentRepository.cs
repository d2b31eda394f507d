/*
 * Persists cards, valuation cases, case documents, workflow events, valuation results and market
 * listings in one SQLite file through a single lazily opened connection. Every public member is
 * marked Synchronized, which locks on the instance, so calls from different threads run one at a
 * time. Internal calls, such as SaveCase calling Get and Save, re-enter the same lock. Each public
 * method first calls Initialize and then builds commands through Command, which attaches the
 * transaction that InTransaction has open. Objects are written as JSON with the shared options and
 * read back from the data column; the other columns serve only filtering, ordering and keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Braverio.Core;
using Microsoft.Data.Sqlite;

namespace Braverio.Database;

/// <summary>
/// The assessment store (braverio.db): cards, request cases with their documents and event log,
/// valuation results and the local market base, in one SQLite file. Each object is kept whole as
/// JSON beside the columns that queries filter and sort on. One instance is shared between the
/// UI thread and workers, so every public member is serialized.
/// </summary>
public sealed class AssessmentRepository : IAssessmentRepository, IValuationCaseRepository, IValuationResultRepository, IMarketListingRepository, IDisposable
{
    // The collections with private setters are filled in place; a case's documents and events
    // live in their own tables and are not written into the case row.
    private static readonly JsonSerializerOptions Json = new()
    {
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    // Applies only to ValuationCase's contract; removing these properties keeps
                    // them out of both written and read JSON, so Complete has to fill them from
                    // their own tables.
                    if (info.Type != typeof(ValuationCase)) return;
                    foreach (var property in info.Properties.Where(x => x.Name is "Documents" or "Events").ToList()) info.Properties.Remove(property);
                }
            }
        }
    };
    /// <summary>
    /// Null until Initialize opens it and again after Dispose; the next call then reopens it.
    /// </summary>
    private SqliteConnection? connection;
    /// <summary>
    /// Set only inside InTransaction. Command copies it onto every command, because
    /// Microsoft.Data.Sqlite requires commands run during an open transaction to carry it.
    /// </summary>
    private SqliteTransaction? transaction;

    public AssessmentRepository(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("Не указан путь к базе оценок.", nameof(databasePath));
        DatabasePath = databasePath;
    }

    public string DatabasePath { get; }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Initialize()
    {
        // Idempotent: once a connection exists, the directory, open and schema steps are all
        // skipped.
        if (connection != null) return;
        var directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // With pooling off, disposing the connection closes the file instead of parking it in a
        // pool.
        var opened = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
        opened.Open();
        // Assigned before the schema statements run, because Execute builds its commands from this
        // field.
        connection = opened;
        // WAL mode, then create-if-missing tables and indexes, so both a new file and an existing
        // one reach this schema without losing rows; listings are keyed on the pair of lower-cased
        // source and source id.
        Execute(@"PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS assessments (id TEXT PRIMARY KEY, owner_user_id TEXT, modified_at TEXT NOT NULL, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_assessments_owner ON assessments(owner_user_id);
            CREATE INDEX IF NOT EXISTS ix_assessments_modified ON assessments(modified_at DESC);
            CREATE TABLE IF NOT EXISTS valuation_cases (id TEXT PRIMARY KEY, assessment_id TEXT, created_by TEXT, assigned_to TEXT, modified_at TEXT NOT NULL, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_cases_assessment ON valuation_cases(assessment_id);
            CREATE INDEX IF NOT EXISTS ix_cases_assigned ON valuation_cases(assigned_to);
            CREATE INDEX IF NOT EXISTS ix_cases_created ON valuation_cases(created_by);
            CREATE TABLE IF NOT EXISTS case_documents (id TEXT PRIMARY KEY, valuation_case_id TEXT NOT NULL, added_at TEXT NOT NULL, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_documents_case ON case_documents(valuation_case_id);
            CREATE TABLE IF NOT EXISTS workflow_events (id TEXT PRIMARY KEY, valuation_case_id TEXT NOT NULL, occurred_at TEXT NOT NULL, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_events_case ON workflow_events(valuation_case_id, occurred_at);
            CREATE TABLE IF NOT EXISTS valuation_results (id TEXT PRIMARY KEY, assessment_id TEXT NOT NULL, created_at TEXT NOT NULL, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_results_assessment ON valuation_results(assessment_id, created_at DESC);
            CREATE TABLE IF NOT EXISTS market_listings (source_key TEXT NOT NULL, source_id_key TEXT NOT NULL, property_type_key TEXT, area REAL NOT NULL, data TEXT NOT NULL, PRIMARY KEY (source_key, source_id_key));");
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Save(Assessment assessment)
    {
        if (assessment == null) throw new ArgumentNullException(nameof(assessment));
        Initialize();
        // The caller's object is stamped with the local save time, which Time stores as UTC text.
        assessment.ModifiedAt = DateTime.Now;
        // Upsert on id; the owner and modification-time columns are refreshed together with the
        // JSON, so list filters and ordering match the stored data.
        Execute("INSERT INTO assessments (id, owner_user_id, modified_at, data) VALUES ($id, $owner, $modified, $data) " +
            "ON CONFLICT(id) DO UPDATE SET owner_user_id=excluded.owner_user_id, modified_at=excluded.modified_at, data=excluded.data",
            ("$id", assessment.Id), ("$owner", assessment.OwnerUserId), ("$modified", Time(assessment.ModifiedAt)), ("$data", JsonSerializer.Serialize(assessment, Json)));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public Assessment? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        Initialize();
        // Null both for a blank id and for an unknown one.
        return Read<Assessment>("SELECT data FROM assessments WHERE id=$id", ("$id", id)).FirstOrDefault();
    }

    public IList<AssessmentSummary> List(int limit, int offset) => ListForUser(null, true, limit, offset);

    /// <summary>
    /// Without includeAll, the cards the user owns and those whose case is assigned to the user.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<AssessmentSummary> ListForUser(string? userId, bool includeAll, int limit, int offset)
    {
        Initialize();
        // $all=1 short-circuits the user tests. With includeAll false and a null user no row
        // matches, since comparisons with NULL are never true. Summaries are built from the fully
        // deserialized card, which is where the building and factor counts come from.
        return Read<Assessment>("SELECT data FROM assessments WHERE $all=1 OR owner_user_id=$user OR id IN (SELECT assessment_id FROM valuation_cases WHERE assigned_to=$user) " +
            "ORDER BY modified_at DESC LIMIT $limit OFFSET $offset",
                ("$all", includeAll ? 1 : 0), ("$user", userId), ("$limit", limit), ("$offset", offset))
            .Select(x => new AssessmentSummary
            {
                Id = x.Id, OwnerUserId = x.OwnerUserId, Number = x.Number, ValuationDate = x.ValuationDate, Status = x.Status, PropertyType = x.PropertyType,
                Address = x.Address, TotalArea = x.TotalArea, BuildingCount = x.Buildings.Count, FactorCount = x.Factors.Count, ModifiedAt = x.ModifiedAt
            }).ToList();
    }

    /// <summary>
    /// Removes the card together with its cases, their documents and events, and its valuation
    /// results.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        Initialize();
        // Child rows are deleted first, all in one command inside one transaction, so either the
        // whole card tree goes or, on failure, nothing does.
        InTransaction(() => Execute(@"DELETE FROM case_documents WHERE valuation_case_id IN (SELECT id FROM valuation_cases WHERE assessment_id=$id);
            DELETE FROM workflow_events WHERE valuation_case_id IN (SELECT id FROM valuation_cases WHERE assessment_id=$id);
            DELETE FROM valuation_cases WHERE assessment_id=$id;
            DELETE FROM valuation_results WHERE assessment_id=$id;
            DELETE FROM assessments WHERE id=$id;", ("$id", id)));
    }

    /// <summary>
    /// Stores the case and logs the action; the event carries the statuses only when the status
    /// changed. The version goes up by one, or stays at a higher one the case brings (a server's).
    /// The linked card takes the case's status label, which the dashboard counts by.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SaveCase(ValuationCase value, string actorUserId, string actorName, string action, string details)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        Initialize();
        // The stored copy is read before writing; it supplies the previous version and the
        // previous status.
        var existing = Read<ValuationCase>("SELECT data FROM valuation_cases WHERE id=$id", ("$id", value.Id)).FirstOrDefault();
        // Stored version 3 with incoming 2 gives 4, incoming 7 keeps 7, and a new case at version
        // 0 becomes 1.
        value.Version = Math.Max(value.Version, (existing?.Version ?? 0) + 1);
        value.ModifiedAt = DateTime.Now;
        InTransaction(() =>
        {
            Execute("INSERT INTO valuation_cases (id, assessment_id, created_by, assigned_to, modified_at, data) VALUES ($id, $assessment, $created, $assigned, $modified, $data) " +
            "ON CONFLICT(id) DO UPDATE SET assessment_id=excluded.assessment_id, created_by=excluded.created_by, assigned_to=excluded.assigned_to, modified_at=excluded.modified_at, data=excluded.data",
            ("$id", value.Id), ("$assessment", value.AssessmentId), ("$created", value.CreatedBy), ("$assigned", value.AssignedTo),
            ("$modified", Time(value.ModifiedAt)), ("$data", JsonSerializer.Serialize(value, Json)));
            // A new case counts as changed, so its event has no from-status and the new label as
            // to-status; an update with the same status logs the action with both statuses null.
            var changed = existing == null || existing.Status != value.Status;
            AddEvent(new WorkflowEvent
            {
                ValuationCaseId = value.Id, UserId = actorUserId, UserName = actorName, Action = action, Details = details,
                FromStatus = changed && existing != null ? WorkflowLabels.Russian(existing.Status) : null,
                ToStatus = changed ? WorkflowLabels.Russian(value.Status) : null
            });
        });
        // Runs after the case transaction has committed, as a separate write. Save re-enters the
        // instance lock and also moves the card's modification time. A card whose label already
        // matches is left untouched.
        var assessment = Get(value.AssessmentId);
        if (assessment != null && assessment.Status != WorkflowLabels.Russian(value.Status)) { assessment.Status = WorkflowLabels.Russian(value.Status); Save(assessment); }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public ValuationCase? GetCase(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        Initialize();
        // The case JSON carries no documents or events, so Complete adds them from their tables;
        // null passes through.
        return Complete(Read<ValuationCase>("SELECT data FROM valuation_cases WHERE id=$id", ("$id", id)).FirstOrDefault());
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public ValuationCase? GetCaseByAssessment(string assessmentId)
    {
        if (string.IsNullOrWhiteSpace(assessmentId)) return null;
        Initialize();
        // When several cases point to one card, the most recently modified one is returned.
        return Complete(Read<ValuationCase>("SELECT data FROM valuation_cases WHERE assessment_id=$id ORDER BY modified_at DESC LIMIT 1", ("$id", assessmentId)).FirstOrDefault());
    }

    /// <summary>
    /// Without includeAll, the cases the user created or is assigned to; newest change first.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<ValuationCase> ListCases(string? userId, bool includeAll, int limit, int offset = 0)
    {
        Initialize();
        // These cases skip Complete, so their document and event lists are not filled.
        return Read<ValuationCase>("SELECT data FROM valuation_cases WHERE $all=1 OR assigned_to=$user OR created_by=$user ORDER BY modified_at DESC LIMIT $limit OFFSET $offset",
            ("$all", includeAll ? 1 : 0), ("$user", userId), ("$limit", limit), ("$offset", offset));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddDocument(CaseDocument document, string actorUserId, string actorName)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        Initialize();
        InTransaction(() =>
        {
            // Replacing by id means adding a document again overwrites its row, and each call
            // still logs an event.
            Execute("INSERT OR REPLACE INTO case_documents (id, valuation_case_id, added_at, data) VALUES ($id, $case, $added, $data)",
                ("$id", document.Id), ("$case", document.ValuationCaseId), ("$added", Time(document.AddedAt)), ("$data", JsonSerializer.Serialize(document, Json)));
            AddEvent(new WorkflowEvent { ValuationCaseId = document.ValuationCaseId, UserId = actorUserId, UserName = actorName, Action = "Добавлен документ", Details = document.FileName });
        });
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void DeleteDocument(string documentId, string actorUserId, string actorName)
    {
        Initialize();
        var document = Read<CaseDocument>("SELECT data FROM case_documents WHERE id=$id", ("$id", documentId)).FirstOrDefault();
        // An unknown id returns without writing anything, so no event is logged.
        if (document == null) return;
        InTransaction(() =>
        {
            Execute("DELETE FROM case_documents WHERE id=$id", ("$id", documentId));
            AddEvent(new WorkflowEvent { ValuationCaseId = document.ValuationCaseId, UserId = actorUserId, UserName = actorName, Action = "Удалён документ", Details = document.FileName });
        });
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<CaseDocument> ListDocuments(string caseId)
    {
        Initialize();
        return Read<CaseDocument>("SELECT data FROM case_documents WHERE valuation_case_id=$id ORDER BY added_at", ("$id", caseId));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<WorkflowEvent> ListEvents(string caseId)
    {
        Initialize();
        // Events with equal times keep insertion order through rowid.
        return Read<WorkflowEvent>("SELECT data FROM workflow_events WHERE valuation_case_id=$id ORDER BY occurred_at, rowid", ("$id", caseId));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SaveValuationResult(ValuationResultSnapshot result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        Initialize();
        Execute("INSERT OR REPLACE INTO valuation_results (id, assessment_id, created_at, data) VALUES ($id, $assessment, $created, $data)",
            ("$id", result.Id), ("$assessment", result.AssessmentId), ("$created", Time(result.CreatedAt)), ("$data", JsonSerializer.Serialize(result, Json)));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public ValuationResultSnapshot? GetLatestValuationResult(string assessmentId)
    {
        if (string.IsNullOrWhiteSpace(assessmentId)) return null;
        Initialize();
        // Newest by creation time; for equal times the row with the higher rowid wins.
        return Read<ValuationResultSnapshot>("SELECT data FROM valuation_results WHERE assessment_id=$id ORDER BY created_at DESC, rowid DESC LIMIT 1", ("$id", assessmentId)).FirstOrDefault();
    }

    /// <summary>
    /// Inserts or replaces listings by source and source id, ignoring case; a listing seen before
    /// keeps the date it was first seen. SQLite folds only Latin letters, so the key columns hold
    /// lower-case text.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpsertListings(IEnumerable<MarketProperty> listings)
    {
        Initialize();
        InTransaction(() =>
        {
            // Null items and items lacking a source or source id are skipped silently. The whole
            // batch shares one transaction, so an exception rolls back every row of it.
            foreach (var item in (listings ?? Enumerable.Empty<MarketProperty>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Source) && !string.IsNullOrWhiteSpace(x.SourceId)))
            {
                // json_extract reads the stored first-seen value straight from the JSON. A missing
                // row or a JSON null comes back from Scalar as null, and then the incoming value
                // is kept.
                var firstSeen = Scalar("SELECT json_extract(data, '$.FirstSeenAt') FROM market_listings WHERE source_key=$source AND source_id_key=$id", ("$source", Key(item.Source)), ("$id", Key(item.SourceId)));
                // The stored text is wrapped in quotes so the serializer parses it in the same
                // format it wrote; this changes the caller's object before it is serialized below.
                if (firstSeen is string text) item.FirstSeenAt = JsonSerializer.Deserialize<DateTime>("\"" + text + "\"");
                // Conflicts are on the lower-cased key pair, so a source id differing only in case
                // or surrounding spaces replaces the earlier row.
                Execute("INSERT INTO market_listings (source_key, source_id_key, property_type_key, area, data) VALUES ($source, $id, $type, $area, $data) " +
                    "ON CONFLICT(source_key, source_id_key) DO UPDATE SET property_type_key=excluded.property_type_key, area=excluded.area, data=excluded.data",
                    ("$source", Key(item.Source)), ("$id", Key(item.SourceId)), ("$type", Key(item.PropertyType)), ("$area", item.Area), ("$data", JsonSerializer.Serialize(item, Json)));
            }
        });
    }

    /// <summary>
    /// A null filter does not filter; the order is stable, so pages do not overlap.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<MarketProperty> SearchListings(string? propertyType, double? minimumArea, double? maximumArea, int limit, int offset)
    {
        Initialize();
        // Key(null) stays null, so a missing type passes the $type IS NULL test; any other type is
        // compared in lower case. Ordering by the primary key keeps offset paging deterministic.
        return Read<MarketProperty>("SELECT data FROM market_listings WHERE ($type IS NULL OR property_type_key=$type) AND ($min IS NULL OR area>=$min) AND ($max IS NULL OR area<=$max) " +
            "ORDER BY source_key, source_id_key LIMIT $limit OFFSET $offset", ("$type", Key(propertyType)), ("$min", minimumArea), ("$max", maximumArea), ("$limit", limit), ("$offset", offset));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public int CountListings()
    {
        Initialize();
        // SQLite returns COUNT as a 64-bit integer, which is converted to int here.
        return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM market_listings"));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        // Later calls reopen the connection through Initialize.
        connection?.Dispose();
        connection = null;
    }

    private ValuationCase? Complete(ValuationCase? value)
    {
        if (value == null) return null;
        value.Documents.AddRange(ListDocuments(value.Id));
        value.Events.AddRange(ListEvents(value.Id));
        return value;
    }

    /// <summary>
    /// Every caller runs this inside its own InTransaction, so the event and the change it records
    /// commit or roll back together.
    /// </summary>
    private void AddEvent(WorkflowEvent value) =>
        Execute("INSERT INTO workflow_events (id, valuation_case_id, occurred_at, data) VALUES ($id, $case, $occurred, $data)",
            ("$id", value.Id), ("$case", value.ValuationCaseId), ("$occurred", Time(value.OccurredAt)), ("$data", JsonSerializer.Serialize(value, Json)));

    private void InTransaction(Action work)
    {
        // If work throws, Commit is never reached and disposing the transaction rolls it back. The
        // field is cleared in every case, so later commands are not bound to a finished
        // transaction.
        using var current = connection!.BeginTransaction();
        transaction = current;
        try { work(); current.Commit(); }
        finally { transaction = null; }
    }

    /// <summary>
    /// Trims and lower-cases invariantly, with null staying null: " Sale " becomes "sale".
    /// </summary>
    private static string? Key(string? value) => value?.Trim().ToLowerInvariant();

    /// <summary>
    /// Fixed-width UTC text with seven fractional digits, so string order equals time order;
    /// ToUniversalTime treats a value of unspecified kind as local.
    /// </summary>
    private static string Time(DateTime value) => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff");

    private SqliteCommand Command(string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection!.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        // A null value is bound as DBNull.Value, which SQLite stores as NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private void Execute(string sql, params (string, object?)[] parameters) { using var command = Command(sql, parameters); command.ExecuteNonQuery(); }

    /// <summary>
    /// DBNull is mapped to null, so callers test for one empty value only.
    /// </summary>
    private object? Scalar(string sql, params (string, object?)[] parameters) { using var command = Command(sql, parameters); var value = command.ExecuteScalar(); return value is DBNull ? null : value; }

    private List<T> Read<T>(string sql, params (string, object?)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read()) result.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), Json)!);
        return result;
    }
}
