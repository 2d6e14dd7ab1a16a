namespace Zenlatec.Core;

/// <summary>
/// Moves encrypted changes between devices; pulls resume from a numeric cursor.
/// </summary>
public interface ISyncTransport
{
    Task<PushReply> Push(Change change,CancellationToken cancellationToken);
    Task<PullReply> Pull(long cursor,CancellationToken cancellationToken);
}
