/*
 * Starts the desktop app by choosing a per-user data folder under local application data, with a
 * separate Demo subfolder when started with --demo, and opening the local store inside it. In demo
 * mode the store is seeded with sample records and sign-in is skipped; otherwise the sign-in
 * dialog must succeed before the main window is shown. DemoData fills an empty store with clearly
 * labelled sample records. FormWindow is a base window that stacks a title, labelled inputs, cards
 * and action buttons in a scrolling panel, and shows any exception an action throws in a message
 * box.
 */
using System;
using System.Windows;
using Zenlatec.Core;
namespace Zenlatec.Desktop;
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown;
        try {
            var folder=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"Zenlatec","OfflineSMS");
            // Demo runs get their own school.db, so sample data never mixes with a real database.
            if(e.Args.Contains("--demo")) folder=System.IO.Path.Combine(folder,"Demo");
            System.IO.Directory.CreateDirectory(folder);var store=new LocalStore(System.IO.Path.Combine(folder,"school.db"));
            // Any dialog result other than true, such as cancel or closing the dialog, ends the
            // app before a main window is created.
            if(e.Args.Contains("--demo")) DemoData.Initialize(store); else if(new AuthWindow(store).ShowDialog()!=true){Shutdown();return;}
            var main=new MainWindow(store,folder);MainWindow=main;ShutdownMode=System.Windows.ShutdownMode.OnMainWindowClose;main.Show();
        } catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Zenlatec could not start");Shutdown(1);}    }
}
internal static class DemoData
{
    public static void Initialize(LocalStore store)
    {
        // Seeding happens only on a store with no users, so starting demo mode again does not add
        // duplicate records.
        if(store.HasUsers)return;
        // The password is a fresh GUID with a fixed suffix, so nobody knows it; demo mode never
        // asks for it.
        store.CreateAdministrator("demo",System.Guid.NewGuid().ToString()+"Aa!","Zenlatec Demonstration School · SAMPLE DATA");
        var names=new[]{("Aarav Sharma","VI","Anita Sharma"),("Ananya Verma","VI","Sunita Verma"),("Ishaan Das","VII","Priya Das"),("Meera Singh","VIII","Ritu Singh"),("Kabir Roy","VII","Neha Roy")};
        // n runs from 1 to 5, which gives admissions DEMO-001 to DEMO-005. The fourth student is
        // marked Absent today, and only the first three get receipts DEMO-R-1 to DEMO-R-3.
        int n=0;foreach(var (name,cls,guardian) in names){
            // The id returned by Save links this student's attendance and payment records.
            n++;var id=store.Save("students",new(){["admission"]="DEMO-"+n.ToString("D3"),["name"]=name+" (sample)",["class"]=cls,["section"]="A",["guardian"]=guardian+" (sample)",["status"]="Active"});
            store.Save("attendance",new(){["studentId"]=id,["date"]=System.DateTime.Today.ToString("yyyy-MM-dd"),["status"]=n==4?"Absent":"Present"});
            if(n<=3) store.Save("payments",new(){["studentId"]=id,["receipt"]="DEMO-R-"+n,["date"]=System.DateTime.Today.ToString("yyyy-MM-dd"),["amount"]="1500.00",["mode"]="Cash",["note"]="Demonstration receipt only"});
        }
        store.Save("staff",new(){["code"]="DEMO-T-01",["name"]="Sample Teacher",["designation"]="Class teacher"});
        store.Save("classes",new(){["name"]="VI",["section"]="A",["session"]="2026–27",["teacher"]="Sample Teacher"});
        store.Save("books",new(){["accession"]="DEMO-B-01",["title"]="Science · sample book",["author"]="Sample author",["copies"]="12"});
        store.Save("notices",new(){["title"]="Welcome to Zenlatec Offline SMS",["date"]=System.DateTime.Today.ToString("yyyy-MM-dd"),["audience"]="All",["message"]="This is an isolated demonstration database. No school records have been imported."});
    }
}
public class FormWindow : Window
{ protected readonly System.Windows.Controls.StackPanel Body=new(){Margin=new System.Windows.Thickness(30)};
 /// <summary>
 /// The window grows with its content up to 850 pixels tall, and the scroll viewer handles anything
 /// taller. Body always starts with the title text.
 /// </summary>
 public FormWindow(string title,double width=550){Title=title;Width=width;SizeToContent=System.Windows.SizeToContent.Height;MaxHeight=850;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterScreen;Content=new System.Windows.Controls.ScrollViewer{Content=Body,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto};Body.Children.Add(new System.Windows.Controls.TextBlock{Text=title,FontSize=25,FontWeight=System.Windows.FontWeights.SemiBold,Margin=new System.Windows.Thickness(0,0,0,22)});}
 /// <summary>
 /// The form with a subtitle under the title; a height, when given, replaces sizing to the content.
 /// </summary>
 public FormWindow(string title,string subtitle,double width=550,double height=double.NaN):this(title,width){Body.Children.Add(new System.Windows.Controls.TextBlock{Text=subtitle,Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new System.Windows.Thickness(0,-14,0,22)});if(!double.IsNaN(height)){SizeToContent=System.Windows.SizeToContent.Manual;Height=height;}}
 /// <summary>
 /// Adds the labelled input to Body. Labeled() returns the same pair in a panel of its own, for windows that place it themselves.
 /// </summary>
 public T Field<T>(string label,T input) where T:System.Windows.FrameworkElement{Body.Children.Add(Labeled(label,input));return input;}
 /// <summary>
 /// Builds a new panel without adding it to Body.
 /// </summary>
 public System.Windows.Controls.StackPanel Labeled(string label,System.Windows.UIElement input)=>new(){Children={new System.Windows.Controls.TextBlock{Text=label,Foreground=System.Windows.Media.Brushes.SlateGray,Margin=new System.Windows.Thickness(0,10,0,6)},input}};
 /// <summary>
 /// A white rounded card around the element, like the main window's cards.
 /// </summary>
 public System.Windows.Controls.Border Card(System.Windows.UIElement child,double width=double.NaN)=>new(){Child=child,Width=width,Background=System.Windows.Media.Brushes.White,CornerRadius=new System.Windows.CornerRadius(10),Padding=new System.Windows.Thickness(24),Margin=new System.Windows.Thickness(8),BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229,235,244)),BorderThickness=new System.Windows.Thickness(1)};
 /// <summary>
 /// The button is appended to Body. If the action throws, the message is shown owned by this window
 /// and the form stays open for correction.
 /// </summary>
 public System.Windows.Controls.Button Action(string title,Action action){var b=new System.Windows.Controls.Button{Content=title,Margin=new System.Windows.Thickness(0,24,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};b.Click+=(_,_)=>{try{action();}catch(Exception ex){System.Windows.MessageBox.Show(this,ex.Message,"Please check");}};Body.Children.Add(b);return b;}
}
