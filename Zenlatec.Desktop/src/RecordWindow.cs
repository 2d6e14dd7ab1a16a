/*
 * Builds a form for one module's fields, filled in from an existing record when one is given, and
 * passes the collected values to the store. Each field's type string picks its control, and any
 * unknown type falls back to a single-line text box. The controls dictionary links each field key
 * to its input, so the save handler can read every value back in a single pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zenlatec.Core;

namespace Zenlatec.Desktop;

public sealed class RecordWindow:FormWindow {
    /// <summary>
    /// An empty module subtitle is replaced with a default line. The window opens at 1040 by 720.
    /// </summary>
    public RecordWindow(LocalStore store,Module module,SchoolRecord? record=null):base(module.Title,module.Subtitle==""?"Add a secure offline school record":module.Subtitle,1040,720){
        var panel=new WrapPanel{Margin=new Thickness(8)};var controls=new Dictionary<string,FrameworkElement>();
        foreach(var field in module.Fields){
            // A choice box is editable only when the field is optional and has no listed choices,
            // which lets the user type a free value. Photo and number fields are plain text boxes,
            // and only their tooltips guide what to enter.
            FrameworkElement input=field.Type switch{"textarea"=>new TextBox{Text=record?.Data.GetValueOrDefault(field.Key)??"",Height=94,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},
                "choice"=>new ComboBox{ItemsSource=field.Choices,SelectedItem=record?.Data.GetValueOrDefault(field.Key),IsEditable=!field.Required&&field.Choices!.Length==0},
                "photo"=>new TextBox{Text=record?.Data.GetValueOrDefault(field.Key)??"",ToolTip="Enter an offline image path, then validate before saving",Height=38},
                "number"=>new TextBox{Text=record?.Data.GetValueOrDefault(field.Key)??"",ToolTip="Enter a whole number.",Height=38},
                _=>new TextBox{Text=record?.Data.GetValueOrDefault(field.Key)??"",Height=38}};
            // Each input is stored under its field key, so a later field with the same key
            // replaces the earlier control that the save handler reads.
            var label=field.Label+(field.Required?" *":"");controls[field.Key]=input;panel.Children.Add(Card(Labeled(label,input),430));
        }
        var save=new Button{Content="Save securely",Style=(Style)Application.Current.Resources["Primary"],Margin=new Thickness(8)};
        // Text is trimmed and an empty selection saves as an empty string; a null record id saves
        // a new record rather than editing one. A refused save shows why and keeps the form open.
        save.Click+=(_,_)=>{var values=controls.ToDictionary(x=>x.Key,x=>x.Value switch{TextBox t=>t.Text.Trim(),ComboBox c=>c.SelectedValue as string??c.SelectedItem?.ToString()??"",_=>""});try{store.Save(module.Key,values,record?.Id,false);}catch(Exception ex){MessageBox.Show(this,ex.Message,"Please check");return;}DialogResult=true;};
        // The save button goes into the same wrap panel, so it flows in after the last field card.
        panel.Children.Add(save);Body.Children.Add(panel);
    }
}
