using System.Net;
using Zenlatec.Core;
using Zenlatec.Stubs;
using static Zenlatec.Tests.StoreTests;

namespace Zenlatec.Tests;

public class SyncTests
{
    private static async Task<SyncResult> Sync(LocalStore store,string url,string secret="device-secret")
    {
        using var transport=new HttpSyncTransport(url,secret,store.Meta("device_id"));
        return await new SyncEngine(store).Run(transport,CancellationToken.None);
    }

    [Fact]
    public async Task TwoDevicesSynchronizeThroughTheServer()
    {
        await using var server=Server.Create(["--secret","device-secret","--urls","http://127.0.0.1:0","--Logging:LogLevel:Default","Warning"]);
        await server.StartAsync();var url=server.Urls.Single();
        LocalStore office=NewStore(),library=NewStore();

        // Records saved on one device arrive on the other.
        var aarav=office.Save("students",Student("A-1","Aarav"));office.Save("attendance",new(){["studentId"]=aarav,["date"]="2026-12-01",["status"]="Present"});
        Assert.Equal(2,(await Sync(office,url)).Sent);Assert.Equal(0,office.PendingCount);
        Assert.Equal(2,(await Sync(library,url)).Received);Assert.Equal("Aarav",library.Get(aarav)!.DisplayName);Assert.Equal(0,library.PendingCount);
        Assert.True(DateTimeOffset.TryParse(library.Meta("last_sync"),out _));

        // Edits of one record on both devices conflict; keeping the local version wins on the next push.
        office.Save("students",Student("A-1","Aarav S."),aarav);library.Save("students",Student("A-1","Aarav Sharma"),aarav);
        await Sync(office,url);Assert.Equal(1,(await Sync(library,url)).Conflicts);
        var conflict=Assert.Single(library.Conflicts());Assert.Equal("Aarav S.",Json.Read<RemoteRecord>(conflict.RemoteJson).Data["name"]);
        library.Resolve(aarav,true);Assert.Empty(library.Conflicts());
        Assert.Equal(1,(await Sync(library,url)).Sent);await Sync(office,url);Assert.Equal("Aarav Sharma",office.Get(aarav)!.DisplayName);

        // Using the server's version replaces the local edit and leaves nothing pending.
        office.Save("students",Student("A-1","Aarav K."),aarav);library.Save("students",Student("A-1","A. Sharma"),aarav,true);
        await Sync(office,url);await Sync(library,url);
        library.Resolve(aarav,false);
        var resolved=library.Get(aarav)!;Assert.Equal("Aarav K.",resolved.DisplayName);Assert.False(resolved.Deleted);Assert.Equal(0,library.PendingCount);
        Assert.Equal(0,(await Sync(library,url)).Sent);

        // Attendance naming a student the server lacks is rejected until the student syncs and it is retried.
        var meera=office.Save("students",Student("A-2","Meera"));
        var mark=library.Save("attendance",new(){["studentId"]=meera,["date"]="2026-12-02",["status"]="Late"});
        Assert.Equal(1,(await Sync(library,url)).Rejected);Assert.Equal($"Student record {meera} is not synchronized yet.",library.Errors()[mark]);
        await Sync(office,url);Assert.Equal(0,(await Sync(library,url)).Sent);
        library.Retry(mark);Assert.Equal(1,(await Sync(library,url)).Sent);Assert.Empty(library.Errors());Assert.Equal(0,library.PendingCount);
        await Sync(office,url);Assert.Equal("Late",office.Get(mark)!.Data["status"]);

        // A wrong secret surfaces as the server's status.
        var refused=await Assert.ThrowsAsync<HttpRequestException>(()=>Sync(office,url,"wrong"));Assert.Equal(HttpStatusCode.Unauthorized,refused.StatusCode);
    }
}
