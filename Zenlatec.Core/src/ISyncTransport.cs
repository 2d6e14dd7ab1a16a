namespace Zenlatec.Core;

/// <summary>
/// Moves encrypted changes between devices; pulls resume from a numeric cursor.
/// </summary>
public interface ISyncTransport
{
    Task<PushReply> Push(Change change,CancellationToken cancellationToken);
    Task<PullReply> Pull(long cursor,CancellationToken cancellationToken);
}

/// <summary>
/// A record as the server holds it.
/// </summary>
public record RemoteRecord(string Id,string Module,Dictionary<string,string> Data,bool Deleted,int Version);
/// <summary>
/// Status is "accepted" (Version is the server's new version), "conflict" (Remote is the server's
/// current record) or "rejected" (Error says why).
/// </summary>
public record PushReply(string Status,int Version,string? Error,RemoteRecord? Remote);
/// <summary>
/// The records changed after the asked cursor, in change order, and the cursor to ask from next.
/// </summary>
public record PullReply(RemoteRecord[] Records,long Cursor);
