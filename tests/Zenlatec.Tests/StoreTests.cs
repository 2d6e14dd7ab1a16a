/*
 * Exercises LocalStore on a fresh database for each test. The tests cover creating an
 * administrator and signing in, and saving, editing and archiving records while checking pending
 * counts and list order. They also check that a backup copy keeps the records, the pending changes
 * and the device id.
 */
using Zenlatec.Core;

namespace Zenlatec.Tests;

public class StoreTests
{
    /// <summary>
    /// A new temporary folder for each store keeps the tests from sharing a database.
    /// </summary>
    internal static LocalStore NewStore()=>new(Path.Combine(Directory.CreateTempSubdirectory("zenlatec").FullName,"school.db"));
    internal static Dictionary<string,string> Student(string admission,string name)=>new(){["admission"]=admission,["name"]=name,["class"]="VI",["status"]="Active"};

    [Fact]
    public void SignIn()
    {
        var store=NewStore();Assert.False(store.HasUsers);
        // "password1!" is exactly 10 characters but has no upper-case letter; every weak password
        // gets the same message.
        Assert.Contains("10 characters",Assert.Throws<ArgumentException>(()=>store.CreateAdministrator("admin","password1!","School")).Message);
        // The rejected attempt must write nothing.
        Assert.False(store.HasUsers);
        store.CreateAdministrator("admin","Correct-Horse1","Green Valley School");
        Assert.True(store.HasUsers);Assert.Equal("Green Valley School",store.Meta("school"));
        // A wrong password and an unknown user both give false.
        Assert.True(store.Login("admin","Correct-Horse1"));Assert.False(store.Login("admin","Correct-Horse2"));Assert.False(store.Login("nobody","Correct-Horse1"));
    }

    [Fact]
    public void Records()
    {
        var store=NewStore();
        var aarav=store.Save("students",Student("A-1","Aarav"));var meera=store.Save("students",Student("A-2","Meera"));
        var mark=store.Save("attendance",new(){["studentId"]=aarav,["date"]="2026-12-01",["status"]="Present"});
        // Meera, saved last, lists first.
        Assert.Equal(["Meera","Aarav"],store.List("students").Select(x=>x.DisplayName));
        // Each of the three new records has local revision 1 over synced revision 0, so all three
        // are pending.
        Assert.Equal(mark,Assert.Single(store.List("attendance")).Id);Assert.Equal(3,store.PendingCount);
        Assert.Equal(aarav,store.Save("students",Student("A-1","Aarav Sharma"),aarav));
        // The edit raises the local revision from 1 to 2.
        var edited=store.Get(aarav)!;Assert.Equal("Aarav Sharma",edited.Data["name"]);Assert.Equal(2,edited.LocalRevision);Assert.Equal("Pending",edited.SyncState);
        // Editing gives Aarav the newest sequence, so he moves to the top.
        Assert.Equal(["Aarav Sharma","Meera"],store.List("students").Select(x=>x.DisplayName));
        store.Save("students",Student("A-2","Meera"),meera,true);
        // The archived record leaves the list, but Get still finds it.
        Assert.Equal(aarav,Assert.Single(store.List("students")).Id);Assert.True(store.Get(meera)!.Deleted);
        Assert.Equal("Student name is required.",Assert.Throws<ArgumentException>(()=>store.Save("students",Student("A-3"," "))).Message);
        // Failed validation saved nothing, and the archived record is still pending, so the count
        // stays 3.
        Assert.Equal(3,store.PendingCount);
    }

    [Fact]
    public void BackupHoldsRecordsAndPendingChanges()
    {
        var store=NewStore();var id=store.Save("students",Student("A-1","Aarav"));store.Save("books",new(){["accession"]="B-1",["title"]="Atlas",["copies"]="2"});
        var path=Path.Combine(Directory.CreateTempSubdirectory("zenlatec").FullName,"copy.db");store.Backup(path);
        var copy=new LocalStore(path);
        // Only the two saved records are pending in the copy.
        Assert.Equal("Aarav",copy.Get(id)!.DisplayName);Assert.Equal("Atlas",Assert.Single(copy.List("books")).DisplayName);Assert.Equal(2,copy.PendingCount);
        // The copied meta table keeps the device id, because the copy's constructor only inserts
        // one when none exists.
        Assert.Equal(store.Meta("device_id"),copy.Meta("device_id"));
    }
}
