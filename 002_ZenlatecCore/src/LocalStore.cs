using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Zenlatec.Core;

/// <summary>
/// The school's SQLite database. Every call opens its own connection, so the UI thread and the
/// sync worker can use one store at once.
/// </summary>
public sealed class LocalStore
{
    private const string Columns="id,module,data,deleted,local_revision,server_version,synced_revision,updated_at";
    private readonly string connection;

    public LocalStore(string path)
    {
        connection=new SqliteConnectionStringBuilder{DataSource=path}.ToString();
        // event_id names the pending revision's push, so a push repeated after a lost reply is
        // recognised by the server; seq orders changes, oldest first.
        Scalar("pragma journal_mode=wal");
        Exec("create table if not exists users(username text primary key,salt blob not null,hash blob not null);create table if not exists meta(key text primary key,value text not null);"+
            "create table if not exists records(id text primary key,module text not null,data text not null,deleted integer not null,local_revision integer not null,server_version integer not null,synced_revision integer not null,updated_at text not null,seq integer not null,event_id text not null);"+
            "insert or ignore into meta values('device_id',$id)",("$id",Guid.NewGuid().ToString()));
    }

    public bool HasUsers=>(long)Scalar("select count(*) from users")!>0;
    public int PendingCount=>(int)(long)Scalar("select count(*) from records where local_revision>synced_revision")!;

    /// <summary>
    /// Keeps a salted PBKDF2 hash, never the password. Throws ArgumentException, with a message for
    /// the sign-in window, for an empty username or school name and for a weak password.
    /// </summary>
    public void CreateAdministrator(string username,string password,string schoolName)
    {
        if(string.IsNullOrWhiteSpace(username))throw new ArgumentException("Username is required.");
        if(string.IsNullOrWhiteSpace(schoolName))throw new ArgumentException("School name is required.");
        if(password.Length<10||!password.Any(char.IsUpper)||!password.Any(char.IsLower)||!password.Any(char.IsDigit)||password.All(char.IsLetterOrDigit))
            throw new ArgumentException("Use a password of at least 10 characters with upper-case and lower-case letters, a digit and a symbol.");
        var salt=RandomNumberGenerator.GetBytes(16);
        Exec("insert into users values($u,$s,$h);insert into meta values('school',$school) on conflict(key) do update set value=excluded.value",("$u",username.Trim()),("$s",salt),("$h",Hash(password,salt)),("$school",schoolName.Trim()));
    }

    public bool Login(string username,string password)
    {
        using var c=Open();using var r=Command(c,"select salt,hash from users where username=$u",("$u",username.Trim())).ExecuteReader();
        return r.Read()&&CryptographicOperations.FixedTimeEquals(Hash(password,(byte[])r[0]),(byte[])r[1]);
    }

    private static byte[] Hash(string password,byte[] salt)=>Rfc2898DeriveBytes.Pbkdf2(password,salt,210000,HashAlgorithmName.SHA512,64);

    public string Meta(string key)=>Scalar("select value from meta where key=$k",("$k",key)) as string??"";
    internal void SetMeta(string key,string value)=>Exec("insert into meta values($k,$v) on conflict(key) do update set value=excluded.value",("$k",key),("$v",value));

    /// <summary>
    /// Validates, then inserts a new record or updates the given one (deleted archives it), raising
    /// its local revision so that it is pending until the server accepts it.
    /// </summary>
    public string Save(string module,Dictionary<string,string> values,string? id=null,bool deleted=false)
    {
        Catalog.Validate(module,values);id??=Guid.NewGuid().ToString();
        Exec($"insert into records({Columns},seq,event_id) values($id,$m,$d,$del,1,0,0,$now,(select coalesce(max(seq),0)+1 from records),$e) on conflict(id) do update set data=excluded.data,deleted=excluded.deleted,local_revision=local_revision+1,updated_at=excluded.updated_at,seq=excluded.seq,event_id=excluded.event_id",
            ("$id",id),("$m",module),("$d",Json.Write(values)),("$del",deleted),("$now",DateTime.UtcNow.ToString("o")),("$e",Guid.NewGuid().ToString()));
        return id;
    }

    /// <summary>
    /// The module's records that are not archived, most recently changed first.
    /// </summary>
    public List<SchoolRecord> List(string module)=>Records("where module=$m and deleted=0 order by seq desc",("$m",module));
    public SchoolRecord? Get(string id)=>Records("where id=$id",("$id",id)).FirstOrDefault();

    /// <summary>
    /// A consistent copy of the whole database, pending changes included, by SQLite's online backup.
    /// </summary>
    public void Backup(string path)
    {
        using var c=Open();using var target=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ToString());
        target.Open();c.BackupDatabase(target);
    }

    private List<SchoolRecord> Records(string where,params (string,object?)[] args)
    {
        using var c=Open();using var r=Command(c,$"select {Columns} from records {where}",args).ExecuteReader();var list=new List<SchoolRecord>();
        while(r.Read())list.Add(new(r.GetString(0),r.GetString(1),Json.Read<Dictionary<string,string>>(r.GetString(2)),r.GetBoolean(3),r.GetInt32(4),r.GetInt32(5),r.GetInt32(6),r.GetString(7)));
        return list;
    }

    private SqliteConnection Open(){var c=new SqliteConnection(connection);c.Open();return c;}
    private static SqliteCommand Command(SqliteConnection c,string sql,params (string Name,object? Value)[] args)
    {
        var command=c.CreateCommand();command.CommandText=sql;
        foreach(var(name,value) in args)command.Parameters.AddWithValue(name,value??DBNull.Value);
        return command;
    }
    private void Exec(string sql,params (string,object?)[] args){using var c=Open();using var t=c.BeginTransaction();using var command=Command(c,sql,args);command.Transaction=t;command.ExecuteNonQuery();t.Commit();}
    private object? Scalar(string sql,params (string,object?)[] args){using var c=Open();using var command=Command(c,sql,args);return command.ExecuteScalar();}
}
