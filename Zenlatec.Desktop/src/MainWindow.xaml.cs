/*
 * The main WPF window of an offline school records app. It builds a sidebar with an Overview
 * entry, one entry per catalog module and a few tools, and draws each page into PageContent: a
 * dashboard, a searchable record grid, or a sync review page. A 30-second timer and the Loaded
 * event run synchronization and update checks against the shared LocalStore. The fields current,
 * grid and search record which page is showing, so later refreshes redraw the right view. The
 * syncing flag keeps syncs from overlapping, blocks closing, and holds back update installs.
 */
using System.Data;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Zenlatec.Core;
namespace Zenlatec.Desktop;
public partial class MainWindow:Window
{
    /// <summary>
    /// grid and search are non-null only while a module page is shown. syncing and checkingUpdate
    /// stop a second sync or update check from starting while one is running. downloadedUpdate
    /// caches the verified package path. lastUpdateCheck starts at MinValue so the hourly test
    /// passes at once.
    /// </summary>
    private readonly LocalStore store; private readonly string directory; private Settings settings; private readonly SyncEngine sync; private readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(30) }; private readonly CancellationTokenSource lifetime=new(); private DataGrid? grid; private TextBox? search; private string current="dashboard"; private bool syncing; private bool checkingUpdate; private string? downloadedUpdate; private DateTime lastUpdateCheck=DateTime.MinValue;
    /// <summary>
    /// Settings come from settings.json in the data directory, and Configure saves back to that
    /// same path. The SyncEngine works on the same store that the pages read.
    /// </summary>
    public MainWindow(LocalStore store,string directory){InitializeComponent();this.store=store;this.directory=directory;settings=Settings.Load(Path.Combine(directory,"settings.json"));sync=new SyncEngine(store);SchoolName.Text=store.Meta("school");
        // Sidebar order: Overview, then one button per catalog module in catalog order, then a
        // thin separator line.
        Nav("⌂","Overview",()=>Navigate("dashboard"));foreach(Module module in Catalog.Modules)Nav(module.Icon,module.Title,()=>Navigate(module.Key));Navigation.Children.Add(new Border{Height=1,Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42,59,83)),Margin=new Thickness(10,16,10,14)});
        // The tool entries follow the separator. The window opens on the dashboard.
        Nav("↻","Sync & conflicts",()=>Navigate("sync"));Nav("⇩","Local backup",Backup);Nav("⚙","Connection settings",Configure);Nav("↑","Zenlatec updates",async()=>await CheckUpdates(true));Navigate("dashboard");
        // Each tick updates the clock, syncs, and checks for updates at most once an hour. Loaded
        // does one sync and one check straight away. Closing is refused while a sync is running.
        // Closed cancels lifetime, so a running background sync or download ends with
        // OperationCanceledException, which the catch blocks ignore.
        timer.Tick+=async(_,_)=>{Clock.Text=DateTime.Now.ToString("dd MMM yyyy · HH:mm");await RunSync();if(DateTime.UtcNow-lastUpdateCheck>TimeSpan.FromHours(1))await CheckUpdates(false);};timer.Start();Loaded+=async(_,_)=>{Clock.Text=DateTime.Now.ToString("dd MMM yyyy · HH:mm");await RunSync();await CheckUpdates(false);};Closing+=(_,e)=>{if(syncing){e.Cancel=true;Status.Text="Synchronization is finishing. Please try closing again in a moment.";}};Closed+=(_,_)=>{timer.Stop();lifetime.Cancel();lifetime.Dispose();};
    }
    /// <summary>
    /// Adds a sidebar button. The try covers only the synchronous part of the action. The async
    /// entries rely on RunSync and CheckUpdates, which catch their own errors.
    /// </summary>
    private void Nav(string icon,string text,Action action){var b=new Button{Content=icon+"    "+text,HorizontalContentAlignment=HorizontalAlignment.Left,Background=System.Windows.Media.Brushes.Transparent,Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192,207,229)),Margin=new Thickness(0,2,0,2),Padding=new Thickness(12,10,12,10)};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Zenlatec");}};Navigation.Children.Add(b);}
    /// <summary>
    /// Builds a toolbar button. quiet gives a pale secondary style; otherwise it uses the window's
    /// Accent resource. An exception from the action, such as Selected's "Select a record first.",
    /// is shown as a message box instead of escaping.
    /// </summary>
    private Button Button(string label,Action action,bool quiet=false){var b=new Button{Content=label,Background=quiet?new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231,237,247)):(System.Windows.Media.Brush)FindResource("Accent"),Foreground=quiet?new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56,78,109)):System.Windows.Media.Brushes.White};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Zenlatec");}};return b;}
    /// <summary>
    /// Clears grid and search first, so FillGrid does nothing on the dashboard and sync pages,
    /// which have no grid. Catalog.Get(key) supplies the module title and subtitle.
    /// </summary>
    private void Navigate(string key){current=key;search=null;grid=null;RefreshBanner();if(key=="dashboard"){ShowDashboard();return;}if(key=="sync"){ShowSync();return;}var module=Catalog.Get(key);PageTitle.Text=module.Title;PageSubtitle.Text=module.Subtitle;var root=new DockPanel();var top=new DockPanel{Margin=new Thickness(0,0,0,18)};DockPanel.SetDock(top,Dock.Top);var tools=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(tools,Dock.Right);
        // Import CSV appears only on the students page and Print receipt only on payments. Every
        // module gets add, edit, archive and export.
        tools.Children.Add(Button("+ Add record",()=>Edit(null)));tools.Children.Add(Button("Edit",()=>Edit(Selected()),true));tools.Children.Add(Button("Archive",Archive,true));tools.Children.Add(Button("Export",Export,true));if(key=="students")tools.Children.Add(Button("Import CSV",Import,true));if(key=="payments")tools.Children.Add(Button("Print receipt",PrintReceipt,true));top.Children.Add(tools);
        // Each keystroke in the search box rebuilds the whole grid.
        search=new TextBox{Width=220,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,16,0),VerticalContentAlignment=VerticalAlignment.Center,ToolTip="Search these records"};search.TextChanged+=(_,_)=>FillGrid();top.Children.Add(search);root.Children.Add(top);
        // Double-click opens the editor except on payments, where Edit would refuse an existing
        // receipt anyway. key is captured from this call, so it matches the page that owns this
        // grid.
        grid=new DataGrid{AutoGenerateColumns=false};grid.MouseDoubleClick+=(_,_)=>{try{if(grid?.SelectedItem!=null&&key!="payments")Edit(Selected());}catch(Exception ex){MessageBox.Show(this,ex.Message);}};root.Children.Add(grid);PageContent.Content=root;FillGrid();
    }
    /// <summary>
    /// Rebuilds the status banner text. For example, 3 pending changes and 1 conflict give the
    /// waiting-changes line followed by "1 conflict(s) need review in Sync &amp; conflicts."; a
    /// rejected-record count is appended the same way.
    /// </summary>
    private void RefreshBanner(){int q=store.PendingCount;int c=store.Conflicts().Count;QueueText.Text=q>0?$"↻  {q} saved change(s) waiting to synchronize. You can keep working without internet.":"✓  No changes waiting. Your records are saved on this computer.";if(c>0)QueueText.Text+=$"   {c} conflict(s) need review in Sync & conflicts.";if(store.Errors().Count>0)QueueText.Text+=$"   {store.Errors().Count} record(s) were rejected by the server; review in Sync & conflicts.";}
    /// <summary>
    /// Builds a DataTable with a hidden "Record ID" column, one column per field label, and "Sync".
    /// Search matches raw stored values case-insensitively, so a student-reference field matches
    /// its stored ID, not the name shown. Student references show the referenced record's
    /// DisplayName, or the raw value when no such record exists. Columns bind by name through
    /// "[name]". On the students page only the seven fixed headers are shown, so those must equal
    /// the module's field labels. Widths: Sync 95, Class/Section 75, names containing "name" get
    /// 1.7 star, others 1 star.
    /// </summary>
    private void FillGrid(){if(grid==null)return;Module module=Catalog.Get(current);var table=new DataTable();table.Columns.Add("Record ID");foreach(var f in module.Fields)table.Columns.Add(f.Label);table.Columns.Add("Sync");string needle=search?.Text.Trim()??"";foreach(var r in store.List(current).Where(x=>needle.Length==0||x.Data.Values.Any(v=>v.Contains(needle,StringComparison.OrdinalIgnoreCase)))){var values=new List<object?>{r.Id};foreach(var f in module.Fields){string value=r.Data.GetValueOrDefault(f.Key,"");if(f.Type=="student")value=store.Get(value)?.DisplayName??value;values.Add(value);}values.Add(r.SyncState);table.Rows.Add(values.ToArray());}grid.Columns.Clear();foreach(string name in current=="students"?new[]{"Admission number","Student name","Class","Section","Guardian name","Guardian phone","Sync"}:table.Columns.Cast<DataColumn>().Select(c=>c.ColumnName).Where(n=>n!="Record ID").ToArray())grid.Columns.Add(new DataGridTextColumn{Header=name,Binding=new System.Windows.Data.Binding("["+name+"]"),Width=name=="Sync"?95:name is "Class" or "Section"?75:new DataGridLength(name.Contains("name")?1.7:1,DataGridLengthUnitType.Star),MinWidth=name is "Class" or "Section"?65:110});grid.ItemsSource=table.DefaultView;}
    /// <summary>
    /// Reads the hidden Record ID from the selected row and reloads the full record from the store,
    /// throwing a user-facing message when nothing is selected or the record is gone.
    /// </summary>
    private SchoolRecord Selected(){var row=grid?.SelectedItem as DataRowView;if(row==null)throw new InvalidOperationException("Select a record first.");return store.Get((string)row["Record ID"])??throw new InvalidOperationException("Record not found.");}
    /// <summary>
    /// A null record opens the dialog for a new record in the current module. Existing payments are
    /// refused before the dialog opens. Grid and banner refresh only when the dialog returns true.
    /// </summary>
    private void Edit(SchoolRecord? record){if(current=="payments"&&record!=null)throw new InvalidOperationException("Posted receipts cannot be edited. Zenlatec must review financial corrections.");if(new RecordWindow(store,Catalog.Get(current),record){Owner=this}.ShowDialog()==true){FillGrid();RefreshBanner();Status.Text="Saved locally. Automatic synchronization will retry when connected.";}}
    /// <summary>
    /// Archiving re-saves the record's current data under the same ID with the archive flag set, so
    /// it goes into the sync queue like any edit.
    /// </summary>
    private void Archive(){var record=Selected();if(record.Module=="payments")throw new InvalidOperationException("Posted receipts cannot be archived.");if(MessageBox.Show(this,"Archive this record? The archive will synchronize to the server.","Archive record",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;store.Save(current,record.Data,record.Id,true);FillGrid();RefreshBanner();}
    /// <summary>
    /// Builds a white rounded dashboard tile: caption, large value, small detail line.
    /// </summary>
    private System.Windows.Controls.Border Card(string title,string value,string detail){var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Foreground=System.Windows.Media.Brushes.SlateGray,FontSize=13});panel.Children.Add(new TextBlock{Text=value,Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23,47,81)),FontSize=32,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,8)});panel.Children.Add(new TextBlock{Text=detail,Foreground=System.Windows.Media.Brushes.SlateGray,FontSize=11});return new(){Background=System.Windows.Media.Brushes.White,CornerRadius=new CornerRadius(10),Padding=new Thickness(24),Margin=new Thickness(0,0,16,0),BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229,235,244)),BorderThickness=new Thickness(1),Child=panel};}
    /// <summary>
    /// Today's attendance and receipts count only records whose "date" is exactly today's
    /// "yyyy-MM-dd" string. Amounts are parsed with the invariant culture, so "1500.50" and "200"
    /// total 1700.50, shown with N2 in the current culture (e.g. "₹ 1,700.50"). decimal.Parse
    /// throws on a missing or non-numeric amount.
    /// </summary>
    private void ShowDashboard(){PageTitle.Text="Your school, in one place";PageSubtitle.Text=DateTime.Now.ToString("dddd, dd MMMM yyyy")+"  ·  Everything you save works offline";var panel=new StackPanel();var cards=new System.Windows.Controls.Primitives.UniformGrid{Columns=4,Margin=new Thickness(0,0,0,28)};cards.Children.Add(Card("STUDENTS",store.List("students").Count.ToString(),"Local student records"));cards.Children.Add(Card("STAFF",store.List("staff").Count.ToString(),"School team members"));cards.Children.Add(Card("TODAY'S ATTENDANCE",store.List("attendance").Count(x=>x.Data.GetValueOrDefault("date")==DateTime.Today.ToString("yyyy-MM-dd")).ToString(),"Attendance records today"));var receipts=store.List("payments").Where(x=>x.Data.GetValueOrDefault("date")==DateTime.Today.ToString("yyyy-MM-dd"));decimal total=receipts.Sum(x=>decimal.Parse(x.Data["amount"],System.Globalization.CultureInfo.InvariantCulture));cards.Children.Add(Card("COLLECTED TODAY","₹ "+total.ToString("N2"),"Locally recorded receipts"));panel.Children.Add(cards);
        // Each quick action navigates first so that current names the target module before Edit
        // calls Catalog.Get(current).
        var start=new StackPanel();start.Children.Add(new TextBlock{Text="A working day. With or without internet.",FontSize=24,FontWeight=FontWeights.SemiBold,Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23,47,81))});start.Children.Add(new TextBlock{Text="Manage admissions, attendance, receipts and examinations here. Saved changes stay in a durable queue until the Zenlatec server acknowledges them.",TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new Thickness(0,14,0,22),MaxWidth=720,HorizontalAlignment=HorizontalAlignment.Left});var actions=new StackPanel{Orientation=Orientation.Horizontal};actions.Children.Add(Button("+ Admit a student",()=>{Navigate("students");Edit(null);}));actions.Children.Add(Button("Take attendance",()=>{Navigate("attendance");Edit(null);},true));actions.Children.Add(Button("Record a receipt",()=>{Navigate("payments");Edit(null);},true));start.Children.Add(actions);panel.Children.Add(new Border{Background=System.Windows.Media.Brushes.White,CornerRadius=new CornerRadius(12),Padding=new Thickness(30),Child=start});
        // Lists the first five students in the order store.List returns them, each with class and
        // sync state.
        panel.Children.Add(new TextBlock{Text="Recent student records",FontSize=19,FontWeight=FontWeights.SemiBold,Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23,47,81)),Margin=new Thickness(0,26,0,16)});foreach(var student in store.List("students").Take(5))panel.Children.Add(new TextBlock{Text=student.DisplayName+"     ·     "+student.Data.GetValueOrDefault("class")+"     ·     "+student.SyncState,Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new Thickness(0,0,0,12)});if(store.List("students").Count==0)panel.Children.Add(new TextBlock{Text="No student records yet. Add your first admission to get started.",Foreground=System.Windows.Media.Brushes.SlateGray});
        PageContent.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    }
    /// <summary>
    /// last_sync is read from store metadata. When it parses as a DateTimeOffset it is shown in
    /// local time with the "g" format; otherwise "Not yet synchronized".
    /// </summary>
    private void ShowSync(){PageTitle.Text="Synchronization";PageSubtitle.Text="Acknowledged delivery, automatic retries and explicit conflict review";var panel=new StackPanel();panel.Children.Add(new TextBlock{Text="Device ID: "+store.Meta("device_id"),Foreground=System.Windows.Media.Brushes.SlateGray});panel.Children.Add(new TextBlock{Text="Last successful sync: "+(DateTimeOffset.TryParse(store.Meta("last_sync"),out var last)?last.ToLocalTime().ToString("g"):"Not yet synchronized"),Margin=new Thickness(0,10,0,18)});panel.Children.Add(Button("Synchronize now",async()=>await RunSync()));
        // One block per server-rejected record with the server's message. Review opens the
        // record's module and its editor, but payments only get a notice. Retry calls store.Retry
        // for that key and redraws this page. Each lambda captures its own loop variables.
        foreach(var error in store.Errors()){var rejected=store.Get(error.Key)!;panel.Children.Add(new TextBlock{Text=rejected.Module+" · "+rejected.DisplayName+"\n"+error.Value,Foreground=System.Windows.Media.Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,20,0,12)});panel.Children.Add(Button("Review record",()=>{Navigate(rejected.Module);if(rejected.Module!="payments")Edit(rejected);else MessageBox.Show(this,"This receipt requires Zenlatec review. It remains safely stored locally.");},true));panel.Children.Add(Button("Retry after dependency is synchronized",()=>{store.Retry(error.Key);Navigate("sync");},true));}
        // Shows the local data and the server's RemoteRecord data side by side as JSON for each
        // conflict.
        foreach(var conflict in store.Conflicts()){var mine=store.Get(conflict.RecordId)!;var theirs=Json.Read<RemoteRecord>(conflict.RemoteJson);var stack=new StackPanel{Margin=new Thickness(0,24,0,0)};stack.Children.Add(new TextBlock{Text=conflict.Module+" · "+mine.DisplayName,FontWeight=FontWeights.SemiBold,FontSize=17});stack.Children.Add(new TextBlock{Text="LOCAL: "+Json.Write(mine.Data)+"\nSERVER: "+Json.Write(theirs.Data),TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new Thickness(0,10,0,14)});var row=new StackPanel{Orientation=Orientation.Horizontal};
            // Payments offer only the server version; other modules can also keep the local
            // version.
            if(mine.Module!="payments")row.Children.Add(Button("Keep local version",()=>Resolve(conflict.RecordId,true),true));row.Children.Add(Button("Use server version",()=>Resolve(conflict.RecordId,false),true));stack.Children.Add(row);panel.Children.Add(stack);}
        if(store.Conflicts().Count==0)panel.Children.Add(new TextBlock{Text="✓ No record conflicts to review.",Foreground=System.Windows.Media.Brushes.SeaGreen,Margin=new Thickness(0,26,0,0)});PageContent.Content=new ScrollViewer{Content=panel};}
    /// <summary>
    /// Asks for confirmation, then store.Resolve keeps the local copy when local is true and the
    /// server copy otherwise. The sync page is redrawn so the resolved item disappears.
    /// </summary>
    private void Resolve(string id,bool local){if(MessageBox.Show(this,"Use the selected version? The decision is recorded in the local audit log.","Resolve conflict",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;store.Resolve(id,local);Navigate("sync");}
    /// <summary>
    /// Button handler, presumably wired from the XAML, that forwards to RunSync.
    /// </summary>
    private async void SyncClick(object sender,RoutedEventArgs e)=>await RunSync();
    private async Task RunSync() {
        // Skips when a sync is running or no server URL or token is set. Only a missing URL
        // updates the status text; a missing token returns silently.
        if(syncing||settings.ServerUrl.Length==0||settings.ProtectedToken.Length==0){if(settings.ServerUrl.Length==0)Status.Text="Working offline · Configure a Zenlatec connection when ready.";return;}
        syncing=true;Status.Text="Connecting to Zenlatec…";
        // A new transport is created per run and disposed afterwards. sync.Run goes to the thread
        // pool to keep the UI responsive, and the await returns to the UI thread. Dashboard and
        // sync pages are redrawn fully; a module page only refills its grid, so the search text is
        // kept.
        try{using var transport=new HttpSyncTransport(settings.ServerUrl,settings.Token,store.Meta("device_id"));SyncResult result=await Task.Run(()=>sync.Run(transport,lifetime.Token));Status.Text=result.Message;if(current is "dashboard" or "sync")Navigate(current);else{FillGrid();RefreshBanner();}}
        catch(OperationCanceledException){}catch(Exception ex){Status.Text="Sync unavailable · Changes remain saved locally. "+(ex is HttpRequestException h&&h.StatusCode.HasValue?"Server status: "+(int)h.StatusCode.Value:ex.Message);}finally{syncing=false;RefreshBanner();}
    }
    /// <summary>
    /// Configure: empty URLs are allowed; non-empty ones must be absolute HTTPS. The stored token
    /// changes only when a new secret is typed. The device ID is shown read-only. Backup: writes a
    /// timestamped .db copy through store.Backup.
    /// </summary>
    private void Configure(){FormWindow window=new("Zenlatec connection",550){Owner=this};var url=window.Field("Sync API base URL · HTTPS",new TextBox{Text=settings.ServerUrl});var token=window.Field("Device secret · leave blank to keep current",new PasswordBox());var manifest=window.Field("Signed release manifest URL · HTTPS",new TextBox{Text=settings.ManifestUrl});var auto=window.Field("Application updates",new CheckBox{Content="Install verified updates automatically when idle",IsChecked=settings.AutoInstallUpdates});window.Field("Give this device ID to Zenlatec",new TextBox{Text=store.Meta("device_id"),IsReadOnly=true});window.Action("Save connection",()=>{if(url.Text.Length>0&&(!Uri.TryCreate(url.Text,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps))throw new ArgumentException("Use an HTTPS synchronization URL.");if(manifest.Text.Length>0&&(!Uri.TryCreate(manifest.Text,UriKind.Absolute,out var mu)||mu.Scheme!=Uri.UriSchemeHttps))throw new ArgumentException("Use an HTTPS release manifest URL.");settings.ServerUrl=url.Text.Trim();settings.ManifestUrl=manifest.Text.Trim();settings.AutoInstallUpdates=auto.IsChecked==true;if(token.Password.Length>0)settings.SetToken(token.Password);settings.Save(Path.Combine(directory,"settings.json"));window.DialogResult=true;});window.ShowDialog();}private void Backup(){SaveFileDialog dialog=new(){FileName="Zenlatec-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".db",Filter="SQLite backup|*.db"};if(dialog.ShowDialog(this)==true){store.Backup(dialog.FileName);Status.Text="Local database backup created, including unsynchronized changes.";}}
    /// <summary>
    /// Quotes one CSV cell. A leading = + - @ tab or CR gets an apostrophe so spreadsheets treat it
    /// as text, and inner quotes are doubled. For example, =SUM(A1) becomes "'=SUM(A1)", He said
    /// "hi" becomes "He said ""hi""", and -5 becomes "'-5".
    /// </summary>
    private static string Csv(string value){if(value.Length>0&&"=+-@\t\r".Contains(value[0]))value="'"+value;return "\""+value.Replace("\"","\"\"")+"\"";}
    /// <summary>
    /// Headers are field keys, not labels, which is the header form Import reads for students.
    /// Every stored record of the module is written, whatever the search box holds. The UTF-8
    /// encoding includes a byte-order mark.
    /// </summary>
    private void Export(){var module=Catalog.Get(current);SaveFileDialog dialog=new(){FileName=current+".csv",Filter="CSV file|*.csv"};if(dialog.ShowDialog(this)!=true)return;StringBuilder sb=new();sb.AppendLine(string.Join(",",module.Fields.Select(x=>Csv(x.Key))));foreach(var record in store.List(current))sb.AppendLine(string.Join(",",module.Fields.Select(x=>Csv(record.Data.GetValueOrDefault(x.Key,"")))));File.WriteAllText(dialog.FileName,sb.ToString(),new UTF8Encoding(true));Status.Text="Records exported.";}
    /// <summary>
    /// All or nothing: every row is parsed and validated, and admission numbers are checked for
    /// duplicates within the file and against stored students, before any row is saved. Example:
    /// two rows with admission "A12", or one matching an existing student, import nothing. Headers
    /// become dictionary keys as written and must be unique, and every row must have the header's
    /// column count.
    /// </summary>
    private void Import(){OpenFileDialog dialog=new(){Filter="Student CSV|*.csv"};if(dialog.ShowDialog(this)!=true)return;using var parser=new TextFieldParser(dialog.FileName,Encoding.UTF8){TextFieldType=FieldType.Delimited,HasFieldsEnclosedInQuotes=true};parser.SetDelimiters(",");string[]? headers=parser.ReadFields();if(headers==null)throw new ArgumentException("CSV is empty.");if(headers.Distinct().Count()!=headers.Length)throw new ArgumentException("Duplicate CSV headers.");var rows=new List<Dictionary<string,string>>();while(!parser.EndOfData){string[] values=parser.ReadFields()!;if(values.Length!=headers.Length)throw new ArgumentException("CSV column count differs from header.");var row=headers.Select((h,i)=>(h,values[i])).ToDictionary(x=>x.h,x=>x.Item2);Catalog.Validate("students",row);rows.Add(row);}if(rows.Select(x=>x["admission"]).Distinct().Count()!=rows.Count||rows.Any(x=>store.List("students").Any(y=>y.Data["admission"]==x["admission"])))throw new ArgumentException("Duplicate admission numbers. Nothing imported.");foreach(var row in rows)store.Save("students",row);FillGrid();RefreshBanner();Status.Text=$"Imported {rows.Count} students. Changes queued locally.";}
    /// <summary>
    /// Prints the school name, the receipt number, then one line per payments field, with student
    /// references replaced by the student's name.
    /// </summary>
    private void PrintReceipt(){var record=Selected();FlowDocument doc=new(){FontFamily=new System.Windows.Media.FontFamily("Segoe UI"),FontSize=14,PagePadding=new Thickness(45)};doc.Blocks.Add(new Paragraph(new Run(store.Meta("school"))){FontSize=24,FontWeight=FontWeights.Bold});doc.Blocks.Add(new Paragraph(new Run("FEE RECEIPT · "+record.Data["receipt"])){FontSize=19});foreach(var field in Catalog.Get("payments").Fields)doc.Blocks.Add(new Paragraph(new Run(field.Label+": "+(field.Type=="student"?store.Get(record.Data[field.Key])?.DisplayName:record.Data.GetValueOrDefault(field.Key)))));doc.Blocks.Add(new Paragraph(new Run("Recorded locally with Zenlatec Offline SMS. Payment gateway confirmation is not implied.")){FontSize=10});PrintDialog dialog=new();if(dialog.ShowDialog()==true)dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator,"Fee receipt");}

    /// <summary>
    /// interactive is true only from the sidebar entry; the timer and Loaded calls report results
    /// only in the status bar.
    /// </summary>
    private async Task CheckUpdates(bool interactive)
    {
        if(checkingUpdate)return;
        // Stamped before the manifest test, so an unconfigured install is not rechecked on every
        // tick but once an hour.
        lastUpdateCheck=DateTime.UtcNow;
        if(settings.ManifestUrl.Length==0)
        {
            if(interactive)MessageBox.Show(this,"Configure the Zenlatec signed release URL in Connection settings first.");
            return;
        }
        checkingUpdate=true;
        try
        {
            // ??= reuses a package already downloaded in this session. A null result means there
            // is no newer release.
            downloadedUpdate??=await Updates.Download(settings.ManifestUrl,Path.Combine(directory,"Update"),lifetime.Token);
            if(downloadedUpdate==null)
            {
                if(interactive)MessageBox.Show(this,"You are running the latest available release.");
                return;
            }
            Status.Text="A verified Zenlatec update is ready. It will preserve your local data and queue.";
            // Installs only when asked or auto-install is on, no sync is running and no owned
            // dialog is open. An automatic install also waits until the window is not active.
            // Trace: timer, auto-install on, window in background → installs without a prompt;
            // auto-install off and not interactive → the first test fails and only the status text
            // changes.
            if((interactive||settings.AutoInstallUpdates)&&!syncing&&OwnedWindows.Count==0&&(!IsActive||interactive)&&(settings.AutoInstallUpdates||MessageBox.Show(this,"Install the verified update and restart Zenlatec? Local data and pending changes are preserved.","Zenlatec update",MessageBoxButton.YesNo)==MessageBoxResult.Yes))
            {
                string updater=Path.Combine(AppContext.BaseDirectory,"Updater","Zenlatec.Updater.exe");
                if(!File.Exists(updater))throw new FileNotFoundException("The release updater is missing. Contact Zenlatec.");
                // Backs up the database to pre-update.db before handing over to the updater.
                store.Backup(Path.Combine(directory,"pre-update.db"));
                string runner=Path.Combine(directory,"Update","Runner-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(runner);
                // Copies the updater folder into a fresh runner directory and starts it from
                // there, so it does not run from the base directory it is given as an argument.
                foreach(string file in Directory.EnumerateFiles(Path.GetDirectoryName(updater)!))File.Copy(file,Path.Combine(runner,Path.GetFileName(file)));
                var info=new System.Diagnostics.ProcessStartInfo(Path.Combine(runner,"Zenlatec.Updater.exe")){UseShellExecute=false,CreateNoWindow=true};
                // Arguments: this process ID, the application base directory, and the folder
                // holding the downloaded package.
                foreach(string argument in new[]{Environment.ProcessId.ToString(),AppContext.BaseDirectory,Path.GetDirectoryName(downloadedUpdate)!})info.ArgumentList.Add(argument);
                System.Diagnostics.Process.Start(info);
                // syncing was checked false above, so Closing does not cancel this close.
                Close();
            }
        }
        catch(OperationCanceledException){}
        catch(Exception ex)
        {
            // Any failure goes to the status bar; a message box appears only for a manual check.
            Status.Text="Update check: "+ex.Message;
            if(interactive)MessageBox.Show(this,ex.Message,"Update not installed");
        }
        finally{checkingUpdate=false;}
    }
}
