using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Braverio.Identity;

public sealed class SqliteUserRepository : IUserRepository, IDisposable
{
    /// <summary>
    /// Result codes from sqlite3_step: 100 means a row is ready and 101 means the statement has
    /// finished. Step treats any other code as an error.
    /// </summary>
    private const int SqliteRow = 100;
    private const int SqliteDone = 101;
    private readonly string databasePath;
    /// <summary>
    /// Native connection handle. IntPtr.Zero means not open, and Initialize, Check and Dispose all
    /// test for it.
    /// </summary>
    private IntPtr database;
    /// <summary>
    /// Holds the values queued by TextParameter and Parameter for the next Prepare call. It is per thread, so a value
    /// queued on one thread is never bound into another thread's statement.
    /// </summary>
    private readonly ThreadLocal<List<object>> parameters = new ThreadLocal<List<object>>(delegate { return new List<object>(); });

    /// <summary>
    /// A null, empty or whitespace path falls back to identity.db in BraveRio\Data under the user's
    /// local application data folder.
    /// </summary>
    public SqliteUserRepository(string path = null)
    {
        databasePath = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "Data", "identity.db")
            : path;
    }

    public string DatabasePath { get { return databasePath; } }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Initialize()
    {
        // Initialize is idempotent. The handle stays set only once setup has run through, so later
        // calls return at once, which is why every public method can call it first.
        if (database != IntPtr.Zero)
        {
            return;
        }

        // GetDirectoryName gives an empty string for a bare file name and null for a root path,
        // and the folder step is skipped in those cases; for a folder that already exists,
        // CreateDirectory does nothing.
        string directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A failed open still usually leaves a handle, so Check reports sqlite3_errmsg text. Any
        // failure from here on closes the handle again, so the next call starts over.
        try
        {
            Check(Native.sqlite3_open16(databasePath, out database));
            // WAL journaling with synchronous=NORMAL lets readers run alongside a writer.
            // foreign_keys has to be switched on for each connection before the REFERENCES clauses
            // below are enforced.
            Execute("PRAGMA journal_mode=WAL");
            Execute("PRAGMA synchronous=NORMAL");
            Execute("PRAGMA foreign_keys=ON");
            // mmap_size is given in bytes, here 256 MiB. A negative cache_size is read as
            // kibibytes, so -65536 is 64 MiB.
            Execute("PRAGMA mmap_size=268435456");
            Execute("PRAGMA temp_store=MEMORY");
            Execute("PRAGMA cache_size=-65536");
            Execute("PRAGMA wal_autocheckpoint=1000");
            Execute("CREATE TABLE IF NOT EXISTS roles (id TEXT PRIMARY KEY, name TEXT NOT NULL)");
            Execute("CREATE TABLE IF NOT EXISTS permissions (id TEXT PRIMARY KEY, name TEXT NOT NULL)");
            Execute("CREATE TABLE IF NOT EXISTS role_permissions (role_id TEXT NOT NULL REFERENCES roles(id), permission_id TEXT NOT NULL REFERENCES permissions(id), PRIMARY KEY(role_id,permission_id))");
            // username is UNIQUE under NOCASE, so 'admin' and 'Admin' cannot both exist, and
            // comparisons on this column ignore ASCII case.
            Execute("CREATE TABLE IF NOT EXISTS users (id TEXT PRIMARY KEY, full_name TEXT NOT NULL, job_title TEXT, department TEXT, phone TEXT, email TEXT, username TEXT NOT NULL UNIQUE COLLATE NOCASE, role_id TEXT NOT NULL REFERENCES roles(id), status INTEGER NOT NULL, created_at TEXT NOT NULL, last_login_at TEXT, password_hash TEXT NOT NULL, password_salt TEXT NOT NULL, password_iterations INTEGER NOT NULL)");
            // The CREATE above lacks these four columns, so they are added here. ALTER TABLE fails
            // once a column exists, and TryExecute discards that error so the same steps can run
            // on every open.
            TryExecute("ALTER TABLE users ADD COLUMN last_name TEXT");
            TryExecute("ALTER TABLE users ADD COLUMN first_name TEXT");
            TryExecute("ALTER TABLE users ADD COLUMN middle_name TEXT");
            TryExecute("ALTER TABLE users ADD COLUMN birth_date TEXT");
            Execute("CREATE TABLE IF NOT EXISTS audit_events (id TEXT PRIMARY KEY, user_id TEXT, occurred_at TEXT NOT NULL, action TEXT NOT NULL, object_type TEXT, object_id TEXT, old_value TEXT, new_value TEXT, session_id TEXT)");
            Execute("CREATE INDEX IF NOT EXISTS ix_users_username ON users(username)");
            Execute("CREATE INDEX IF NOT EXISTS ix_audit_time ON audit_events(occurred_at DESC)");
            // Runs each time a fresh handle is set up, so the stored grants are rewritten to match
            // the arrays in SeedRolesAndPermissions on every open.
            SeedRolesAndPermissions();
            // Moves an account named Admin, in any case, that still holds Administrator to
            // ChiefAdministrator and sets its job title. After the move the row no longer matches,
            // so it changes at most once. The two queued values fill the two ? marks from left to
            // right.
            Execute("UPDATE users SET role_id=" + TextParameter("ChiefAdministrator") + ",job_title='Главный администратор системы' WHERE username='Admin' COLLATE NOCASE AND role_id=" + TextParameter("Administrator"));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public int CountUsers()
    {
        Initialize();
        using (Statement statement = Prepare("SELECT COUNT(*) FROM users"))
        {
            // COUNT(*) without GROUP BY returns exactly one row, so the 0 branch only covers a
            // step that yields no row.
            return statement.Step() ? statement.Int32(0) : 0;
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void CreateUser(User user)
    {
        if (user == null)
        {
            throw new ArgumentNullException("user");
        }

        // Dates are written as text through Iso. BirthDate keeps only its date part, so a time of
        // 14:30 on that day is stored as T00:00:00.000, and a missing birth date is bound as NULL.
        // Status is bound as its integer value.
        Initialize();
        // The order of the TextParameter and Parameter calls must match the order of the ? marks, because Prepare
        // binds the queued values by position. last_login_at is a literal NULL, so it takes no
        // slot.
        Execute("INSERT INTO users (id,full_name,job_title,department,phone,email,username,role_id,status,created_at,last_login_at,password_hash,password_salt,password_iterations,last_name,first_name,middle_name,birth_date) VALUES (" + TextParameter(user.Id) + "," + TextParameter(user.FullName) + "," + TextParameter(user.JobTitle) + "," + TextParameter(user.Department) + "," + TextParameter(user.Phone) + "," + TextParameter(user.Email) + "," + TextParameter(user.UserName) + "," + TextParameter(user.RoleId) + "," + Parameter((int)user.Status) + "," + TextParameter(Iso(user.CreatedAt)) + ",NULL," + TextParameter(user.PasswordHash) + "," + TextParameter(user.PasswordSalt) + "," + Parameter(user.PasswordIterations) + "," + TextParameter(user.LastName) + "," + TextParameter(user.FirstName) + "," + TextParameter(user.MiddleName) + "," + TextParameter(user.BirthDate.HasValue ? Iso(user.BirthDate.Value.Date) : null) + ")");
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public User FindByUserName(string userName)
    {
        Initialize();
        // A null name becomes empty and the name is trimmed. The column's NOCASE collation makes
        // the match ignore case, so ' ADMIN ' finds the row stored as Admin. UNIQUE allows only
        // one match, and no match gives null.
        using (Statement statement = Prepare("SELECT id,full_name,job_title,department,phone,email,username,role_id,status,created_at,last_login_at,password_hash,password_salt,password_iterations,last_name,first_name,middle_name,birth_date FROM users WHERE username=" + TextParameter((userName ?? "").Trim())))
        {
            return statement.Step() ? ReadUser(statement) : null;
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public User FindById(string userId)
    {
        Initialize();
        // Unlike FindByUserName, the id is compared exactly as given, with no trimming. No match
        // gives null.
        using (Statement statement = Prepare("SELECT id,full_name,job_title,department,phone,email,username,role_id,status,created_at,last_login_at,password_hash,password_salt,password_iterations,last_name,first_name,middle_name,birth_date FROM users WHERE id=" + TextParameter(userId)))
        {
            return statement.Step() ? ReadUser(statement) : null;
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpdateUser(User user)
    {
        if (user == null)
        {
            throw new ArgumentNullException("user");
        }

        Initialize();
        // Overwrites every column except id, created_at and last_login_at with values from the
        // passed object. Properties left null become NULL, and the NOT NULL columns then make Step
        // throw. An id that matches no row changes nothing and raises no error.
        Execute("UPDATE users SET full_name=" + TextParameter(user.FullName) + ",job_title=" + TextParameter(user.JobTitle) + ",department=" + TextParameter(user.Department) + ",phone=" + TextParameter(user.Phone) + ",email=" + TextParameter(user.Email) + ",username=" + TextParameter(user.UserName) + ",role_id=" + TextParameter(user.RoleId) + ",status=" + Parameter((int)user.Status) + ",password_hash=" + TextParameter(user.PasswordHash) + ",password_salt=" + TextParameter(user.PasswordSalt) + ",password_iterations=" + Parameter(user.PasswordIterations) + ",last_name=" + TextParameter(user.LastName) + ",first_name=" + TextParameter(user.FirstName) + ",middle_name=" + TextParameter(user.MiddleName) + ",birth_date=" + TextParameter(user.BirthDate.HasValue ? Iso(user.BirthDate.Value.Date) : null) + " WHERE id=" + TextParameter(user.Id));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void DeleteUser(string userId)
    {
        Initialize();
        // Deleting an id that does not exist changes nothing and does not throw.
        Execute("DELETE FROM users WHERE id=" + TextParameter(userId));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public IList<User> ListUsers()
    {
        Initialize();
        List<User> result = new List<User>();
        // full_name has no declared collation, so rows sort with SQLite's binary collation: by
        // code point and case-sensitive.
        using (Statement statement = Prepare("SELECT id,full_name,job_title,department,phone,email,username,role_id,status,created_at,last_login_at,password_hash,password_salt,password_iterations,last_name,first_name,middle_name,birth_date FROM users ORDER BY full_name"))
        {
            while (statement.Step())
            {
                result.Add(ReadUser(statement));
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpdateLastLogin(string userId, DateTime value)
    {
        Initialize();
        // Iso writes no time-zone designator, so the clock reading is stored whether value is
        // local or UTC time.
        Execute("UPDATE users SET last_login_at=" + TextParameter(Iso(value)) + " WHERE id=" + TextParameter(userId));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddAuditEvent(AuditEvent value)
    {
        // A null event returns before Initialize, so nothing is opened or written.
        if (value == null)
        {
            return;
        }
        Initialize();
        // Iso's fixed-width text sorts in time order, which lets ix_audit_time order events by
        // occurred_at.
        Execute("INSERT INTO audit_events (id,user_id,occurred_at,action,object_type,object_id,old_value,new_value,session_id) VALUES (" + TextParameter(value.Id) + "," + TextParameter(value.UserId) + "," + TextParameter(Iso(value.OccurredAt)) + "," + TextParameter(value.Action) + "," + TextParameter(value.ObjectType) + "," + TextParameter(value.ObjectId) + "," + TextParameter(value.OldValue) + "," + TextParameter(value.NewValue) + "," + TextParameter(value.SessionId) + ")");
    }

    private void SeedRolesAndPermissions()
    {
        // Each of these fifteen constants becomes one permissions row whose id and name are both
        // the constant string. ChiefAdministrator gets the whole list, and every other role gets a
        // subset of it.
        string[] permissions =
        {
            Permissions.UsersView, Permissions.UsersCreate, Permissions.UsersEdit,
            Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsViewAll,
            Permissions.ValuationsEditOwn, Permissions.ValuationsEditAll, Permissions.ValuationsAssign,
            Permissions.ValuationsApprove, Permissions.ReportsGenerate, Permissions.ReportsApprove,
            Permissions.SourcesConfigure, Permissions.SettingsEdit, Permissions.AuditView
        };
        foreach (string permission in permissions)
        {
            Execute("INSERT OR IGNORE INTO permissions (id,name) VALUES (" + TextParameter(permission) + "," + TextParameter(permission) + ")");
        }

        SeedRole("ChiefAdministrator", "Главный администратор", permissions);
        SeedRole("Administrator", "Администратор", new[] { Permissions.UsersCreate, Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsEditOwn, Permissions.ValuationsAssign, Permissions.ReportsGenerate });
        SeedRole("Director", "Директор", new[] { Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsViewAll, Permissions.ValuationsEditOwn, Permissions.ValuationsAssign, Permissions.ValuationsApprove, Permissions.ReportsGenerate, Permissions.ReportsApprove });
        SeedRole("Manager", "Руководитель", new[] { Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsEditOwn, Permissions.ValuationsAssign, Permissions.ReportsGenerate });
        SeedRole("SeniorAppraiser", "Старший оценщик", new[] { Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsEditOwn, Permissions.ValuationsApprove, Permissions.ReportsGenerate });
        SeedRole("Appraiser", "Оценщик", new[] { Permissions.ValuationsCreate, Permissions.ValuationsViewOwn, Permissions.ValuationsEditOwn, Permissions.ReportsGenerate });
    }

    private void SeedRole(string id, string name, IEnumerable<string> permissions)
    {
        // INSERT OR IGNORE keeps an existing role row and its name, while the grants are deleted
        // and then reinserted, so the role's permissions end up exactly matching the list passed
        // in. Because foreign_keys is on, every permission passed must already exist in
        // permissions, which is why SeedRolesAndPermissions inserts those rows first.
        Execute("INSERT OR IGNORE INTO roles (id,name) VALUES (" + TextParameter(id) + "," + TextParameter(name) + ")");
        Execute("DELETE FROM role_permissions WHERE role_id=" + TextParameter(id));
        foreach (string permission in permissions)
        {
            Execute("INSERT OR IGNORE INTO role_permissions (role_id,permission_id) VALUES (" + TextParameter(id) + "," + TextParameter(permission) + ")");
        }
    }

    /// <summary>
    /// Column indexes follow the SELECT lists in FindByUserName, FindById and ListUsers, so a
    /// change to the column order there must be made here too. An unparseable created_at becomes
    /// DateTime.MinValue, and a NULL or blank date becomes null.
    /// </summary>
    private static User ReadUser(Statement s)
    {
        return new User
        {
            Id=s.Text(0), FullName=s.Text(1), JobTitle=s.Text(2), Department=s.Text(3), Phone=s.Text(4), Email=s.Text(5),
            UserName=s.Text(6), RoleId=s.Text(7), Status=(UserStatus)s.Int32(8), CreatedAt=ParseDate(s.Text(9)), LastLoginAt=ParseNullableDate(s.Text(10)),
            PasswordHash=s.Text(11), PasswordSalt=s.Text(12), PasswordIterations=s.Int32(13),
            LastName=s.Text(14), FirstName=s.Text(15), MiddleName=s.Text(16), BirthDate=ParseNullableDate(s.Text(17))
        };
    }

    private void Execute(string sql)
    {
        using (Statement statement = Prepare(sql))
        {
            while (statement.Step()) { }
        }
    }

    private void TryExecute(string sql)
    {
        try
        {
            Execute(sql);
        }
        catch
        {
        }
    }

    private Statement Prepare(string sql)
    {
        // The queue is copied and cleared before preparing. If prepare fails and Check throws, the
        // values still do not carry over into the next statement on this thread.
        List<object> pending = new List<object>(parameters.Value);
        parameters.Value.Clear();
        IntPtr statement;
        // Length -1 makes SQLite read the SQL up to its terminator. No tail pointer is requested,
        // so only the first statement in the text is compiled.
        Check(Native.sqlite3_prepare16_v2(database, sql, -1, out statement, IntPtr.Zero));
        for (int i = 0; i < pending.Count; i++)
        {
            // SQLite parameter indexes start at 1, so queued value 0 binds to the first ? mark.
            Bind(statement, i + 1, pending[i]);
        }
        return new Statement(statement);
    }

    private void Bind(IntPtr statement, int index, object value)
    {
        // null binds as NULL, int and long bind as 64-bit integers, and any other value binds as
        // its invariant-culture string. The destructor value -1 is SQLITE_TRANSIENT, so SQLite
        // copies the text before the marshalled buffer is released.
        int result = value == null ? Native.sqlite3_bind_null(statement, index)
            : (value is int || value is long) ? Native.sqlite3_bind_int64(statement, index, Convert.ToInt64(value, CultureInfo.InvariantCulture))
            : Native.sqlite3_bind_text16(statement, index, Convert.ToString(value, CultureInfo.InvariantCulture), -1, new IntPtr(-1));
        Check(result);
    }

    private void Check(int code)
    {
        if (code != 0)
        {
            // With an open handle, the message comes from sqlite3_errmsg. Without one, only the
            // numeric code is reported.
            throw new InvalidOperationException(database == IntPtr.Zero ? "SQLite error " + code : PtrToStringUtf8(Native.sqlite3_errmsg(database)));
        }
    }

    /// <summary>
    /// TextParameter and Parameter never put a value into the SQL text. They queue it and return a ? mark, so quotes in
    /// input cannot change the statement.
    /// </summary>
    private string TextParameter(string value)
    {
        parameters.Value.Add(value);
        return "?";
    }

    private string Parameter(object value)
    {
        parameters.Value.Add(value);
        return "?";
    }

    private static string Iso(DateTime value)
    {
        // Gives a fixed 23-character text with milliseconds and no Kind or offset, so ParseDate
        // later reads it back as Kind Unspecified.
        return value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    private static DateTime ParseDate(string value)
    {
        DateTime result;
        // Any text TryParse rejects, including null, yields DateTime.MinValue instead of throwing.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
    }

    private static DateTime? ParseNullableDate(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : ParseDate(value);
    }

    private static string PtrToStringUtf8(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            return "";
        }
        int length = 0;
        // sqlite3_errmsg returns NUL-terminated UTF-8, so the length is found by scanning for the
        // zero byte before the bytes are copied.
        while (Marshal.ReadByte(pointer, length) != 0)
        {
            length++;
        }
        byte[] bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        // A second call finds the handle zero and does nothing. Initialize also calls this when
        // setup fails, so its next call opens the file again.
        if (database != IntPtr.Zero)
        {
            Native.sqlite3_close(database);
            database = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Owns one prepared-statement handle. Each Prepare in this class is wrapped in a using block,
    /// whose Dispose calls sqlite3_finalize.
    /// </summary>
    private sealed class Statement : IDisposable
    {
        private IntPtr handle;
        public Statement(IntPtr value) { handle = value; }
        public bool Step()
        {
            int result = Native.sqlite3_step(handle);
            if (result == SqliteRow) return true;
            if (result == SqliteDone) return false;
            // Constraint failures, such as a duplicate username or a NULL in a NOT NULL column,
            // show up here with only the numeric code, because no connection handle is available
            // to read sqlite3_errmsg.
            throw new InvalidOperationException("SQLite step error " + result);
        }
        public string Text(int index)
        {
            // A NULL column gives a null pointer and so null. The UTF-16 text is copied at once,
            // because the next Step or finalize invalidates the pointer.
            IntPtr pointer = Native.sqlite3_column_text16(handle, index);
            return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(pointer);
        }
        /// <summary>
        /// A NULL column reads as 0.
        /// </summary>
        public int Int32(int index) { return Native.sqlite3_column_int(handle, index); }
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                Native.sqlite3_finalize(handle);
                handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// P/Invoke bindings to the SQLite library shipped with Windows. The *16 functions take and
    /// return UTF-16, which matches CharSet.Unicode.
    /// </summary>
    private static class Native
    {
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Unicode)]
        public static extern int sqlite3_open16(string filename, out IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Unicode)]
        public static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_text16(IntPtr statement, int index);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_column_int(IntPtr statement, int index);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Unicode)]
        public static extern int sqlite3_bind_text16(IntPtr statement, int index, string value, int bytes, IntPtr destructor);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_null(IntPtr statement, int index);
        [DllImport("winsqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
    }
}
