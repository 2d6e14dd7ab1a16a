/*
 * Runs one synchronization of the LocalStore through an ISyncTransport. It first pushes every
 * pending change and records each reply as accepted, conflict or rejected. It then pulls pages
 * from the saved cursor until a page comes back empty. For each pulled record it applies newer
 * server versions, or records a conflict where the local record has unpushed edits. The totals
 * come back in a SyncResult with a summary message.
 */
namespace Zenlatec.Core;

public record SyncResult(int Sent,int Received,int Conflicts,int Rejected,string Message);

/// <summary>
/// One run pushes the pending records, then pulls what changed on the server since the saved cursor.
/// </summary>
public sealed class SyncEngine(LocalStore store)
{
    public async Task<SyncResult> Run(ISyncTransport transport,CancellationToken token)
    {
        // Conflicts are counted in a set because one record can conflict in both push and pull; a
        // set counts it once.
        int sent=0,received=0,rejected=0;var conflicts=new HashSet<string>();
        foreach(var change in store.PendingChanges())
        {
            var reply=await transport.Push(change,token);
            // Any status other than "accepted" or "conflict" counts as rejected, with a fallback
            // message when the server gives none.
            if(reply.Status=="accepted"){store.Accepted(change.RecordId,change.LocalRevision,reply.Version);sent++;}
            else if(reply.Status=="conflict"){store.Conflict(reply.Remote!);conflicts.Add(change.RecordId);}
            else{store.Rejected(change.RecordId,reply.Error??"Rejected by the server.");rejected++;}
        }
        // A missing or unreadable cursor starts from 0, which pulls the whole server log.
        for(long cursor=long.TryParse(store.Meta("cursor"),out var saved)?saved:0;;)
        {
            var page=await transport.Pull(cursor,token);if(page.Records.Length==0)break;
            foreach(var remote in page.Records)
            {
                // A version that is not above ours is our own push coming back.
                var local=store.Get(remote.Id);if(local!=null&&remote.Version<=local.ServerVersion)continue;
                if(local!=null&&local.LocalRevision>local.SyncedRevision){store.Conflict(remote);conflicts.Add(remote.Id);}else{store.Apply(remote,false);received++;}
            }
            // The cursor is saved after each page, so an interrupted run resumes after the last
            // finished page.
            cursor=page.Cursor;store.SetMeta("cursor",cursor.ToString());
        }
        store.SetMeta("last_sync",DateTimeOffset.UtcNow.ToString("o"));
        return new(sent,received,conflicts.Count,rejected,$"Synchronized · {sent} sent, {received} received"+(conflicts.Count>0?$", {conflicts.Count} conflict(s) to review":"")+(rejected>0?$", {rejected} rejected":"")+".");
    }
}
