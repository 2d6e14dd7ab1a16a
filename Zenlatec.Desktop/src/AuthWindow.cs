/*
 * Shows a dialog that creates the first administrator when the store has no users, and otherwise
 * signs a user in. The click handler first checks a lockout time, then calls the store, and closes
 * the dialog with DialogResult true on success. Failed sign-ins and thrown errors, such as
 * mismatched passwords, both add to one attempt count, and from the fifth onward each failure
 * blocks clicks for 30 seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zenlatec.Core;

namespace Zenlatec.Desktop;

public sealed class AuthWindow : FormWindow
{
    public AuthWindow(LocalStore store) : base("Zenlatec offline access", "Administrator access") {
        // Setup mode is decided once, when the window is built. The attempt count and lock time
        // are captured by the click handler, so they last across clicks but only for this window.
        var setup=!store.HasUsers; int attempts=0; DateTime lockedUntil=DateTime.MinValue;
        var username=new TextBox{Text=setup?"administrator":""}; var school=new TextBox{Text=setup?"Offline School":""}; var password=new PasswordBox(); var confirm=new PasswordBox(); var feedback=new TextBlock{Foreground=System.Windows.Media.Brushes.Red, TextWrapping=TextWrapping.Wrap};
        // An empty UIElement takes the place of each setup-only field, so sign-in mode shows no
        // extra boxes.
        Body.Children.Add(Card(new StackPanel{Children={new TextBlock{Text=setup?"Create first administrator":"Sign in",FontSize=31,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,18)},Labeled("Username",username),setup?Labeled("School name",school):new UIElement(),Labeled("Password",password),setup?Labeled("Confirm password",confirm):new UIElement(),feedback}}));
        var save=new Button{Content=setup?"Create secure account":"Sign in",Style=(Style)Application.Current.Resources["Primary"],Margin=new Thickness(0,8,0,0),IsDefault=true};
        save.Click+=(_,_)=>{try{if(DateTime.UtcNow<lockedUntil){feedback.Text="Please wait before trying again.";return;}
            // A click made during the lockout returns before this point, so it neither counts as
            // an attempt nor extends the lock.
            if(setup){if(password.Password!=confirm.Password)throw new ArgumentException("Passwords do not match.");store.CreateAdministrator(username.Text,password.Password,school.Text);}else if(!store.Login(username.Text,password.Password)){attempts++;if(attempts>=5)lockedUntil=DateTime.UtcNow.AddSeconds(30);feedback.Text="Username or password is incorrect.";return;}DialogResult=true;}catch(Exception ex){feedback.Text=ex.Message;attempts++;if(attempts>=5)lockedUntil=DateTime.UtcNow.AddSeconds(30);} };
        Body.Children.Add(Card(save));
    }
}
