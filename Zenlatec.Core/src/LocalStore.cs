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
            "create table if not exists conflicts(record_id text primary key,module text not null,remote_json text not null);create table if not exists errors(record_id text primary key,message text not null);create table if not exists audit(time text not null,record_id text not null,decision text not null);"+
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

    public bool Login(string username,string password)=>Query("select salt,hash from users where username=$u",r=>(Salt:(byte[])r[0],Hash:(byte[])r[1]),("$u",username.Trim())).Any(x=>CryptographicOperations.FixedTimeEquals(Hash(password,x.Salt),x.Hash));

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

    public List<SyncConflict> Conflicts()=>Query("select record_id,module,remote_json from conflicts order by rowid",r=>new SyncConflict(r.GetString(0),r.GetString(1),r.GetString(2)));
    public Dictionary<string,string> Errors()=>Query("select record_id,message from errors order by rowid",r=>(Id:r.GetString(0),Message:r.GetString(1))).ToDictionary(x=>x.Id,x=>x.Message);

    /// <summary>
    /// Clears the record's error; the next run pushes it again as a new event, since the server
    /// answers a repeated event with its first reply.
    /// </summary>
    public void Retry(string id)=>Exec("delete from errors where record_id=$id;update records set event_id=$e where id=$id",("$id",id),("$e",Guid.NewGuid().ToString()));

    /// <summary>
    /// Keeping the local version leaves it pending over the server's version, so that the next push
    /// is accepted; using the server's version replaces the local one. Either way the decision is
    /// written to the audit log.
    /// </summary>
    public void Resolve(string id,bool keepLocal)
    {
        var remote=Json.Read<RemoteRecord>(Conflicts().Single(x=>x.RecordId==id).RemoteJson);
        if(keepLocal)Exec("update records set server_version=$v,event_id=$e where id=$id",("$id",id),("$v",remote.Version),("$e",Guid.NewGuid().ToString()));else Apply(remote,true);
        Exec("delete from conflicts where record_id=$id;insert into audit values($now,$id,$decision)",("$id",id),("$now",DateTime.UtcNow.ToString("o")),("$decision",keepLocal?"kept local version":"used server version"));
    }

    /// <summary>
    /// Pending records without an open conflict or error, oldest change first.
    /// </summary>
    internal List<Change> PendingChanges()=>Query("select event_id,id,module,data,deleted,local_revision,server_version from records where local_revision>synced_revision and id not in (select record_id from conflicts) and id not in (select record_id from errors) order by seq",
        r=>new Change(r.GetString(0),r.GetString(1),r.GetString(2),Json.Read<Dictionary<string,string>>(r.GetString(3)),r.GetBoolean(4),r.GetInt32(5),r.GetInt32(6)));

    /// <summary>
    /// An edit made while the push was under way stays pending.
    /// </summary>
    internal void Accepted(string id,int localRevision,int version)=>Exec("update records set server_version=$v,synced_revision=max(synced_revision,$r) where id=$id",("$id",id),("$r",localRevision),("$v",version));
    internal void Conflict(RemoteRecord remote)=>Exec("insert into conflicts values($id,$m,$j) on conflict(record_id) do update set remote_json=excluded.remote_json",("$id",remote.Id),("$m",remote.Module),("$j",Json.Write(remote)));
    internal void Rejected(string id,string message)=>Exec("insert into errors values($id,$msg) on conflict(record_id) do update set message=excluded.message",("$id",id),("$msg",message));

    /// <summary>
    /// Writes the server's record with nothing pending. Unless forced, a local record that became
    /// pending meanwhile is left alone.
    /// </summary>
    internal void Apply(RemoteRecord remote,bool force)=>
        Exec($"insert into records({Columns},seq,event_id) values($id,$m,$d,$del,0,$v,0,$now,(select coalesce(max(seq),0)+1 from records),$e) on conflict(id) do update set data=excluded.data,deleted=excluded.deleted,server_version=excluded.server_version,synced_revision=local_revision,updated_at=excluded.updated_at,seq=excluded.seq where $force or local_revision=synced_revision",
            ("$id",remote.Id),("$m",remote.Module),("$d",Json.Write(remote.Data)),("$del",remote.Deleted),("$v",remote.Version),("$now",DateTime.UtcNow.ToString("o")),("$e",Guid.NewGuid().ToString()),("$force",force));

    private List<SchoolRecord> Records(string where,params (string,object?)[] args)=>Query($"select {Columns} from records {where}",
        r=>new SchoolRecord(r.GetString(0),r.GetString(1),Json.Read<Dictionary<string,string>>(r.GetString(2)),r.GetBoolean(3),r.GetInt32(4),r.GetInt32(5),r.GetInt32(6),r.GetString(7)),args);

    private List<T> Query<T>(string sql,Func<SqliteDataReader,T> row,params (string,object?)[] args)
    {
        using var c=Open();using var command=Command(c,sql,args);using var r=command.ExecuteReader();var list=new List<T>();
        while(r.Read())list.Add(row(r));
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
public record SyncConflict(string RecordId,string Module,string RemoteJson);
