/*
 * Builds the profile drop-down card: a title with the profile count, a scrollable list with one
 * button row per stored profile, then entries to add a profile, renew access (sometimes), open
 * settings and sign out. BuildLineMenu reads the clock once and passes that instant to every
 * LineRow, so all expiry labels are measured against the same moment. Rows and entries share the
 * line-item class, which the card-level styles paint, and the active row also carries the current
 * class. Each row, edit button and entry click calls CloseLineMenu before its action, and Escape
 * on the card also closes it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Styling;
using LibVLCSharp.Avalonia;
using BriroRa.Core;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BriroRa.Desktop;
public sealed partial class MainWindow:Window{
Control BuildLineMenu(){Border sep(){var s=new Border();s.Height=1;s.Margin=new Thickness(8,6);s.Background=Ui.Hairline;return s;}
DateTimeOffset now=DateTimeOffset.UtcNow;var titleLabel=Ui.Text(L.T("IPTV-PROFILE · ","IPTV PROFILES · ")+_lines.All.Count,11,Ui.TextSecondary,FontWeight.SemiBold);titleLabel.LetterSpacing=1.5;var title=new Border{Child=titleLabel};title.Margin=new Thickness(12,10,12,8);
// The loop index goes to each row, where it sets the automation name and the Alt shortcut number.
var list=Ui.Stack(2);for(int i=0;i<_lines.All.Count;i++)list.Children.Add(LineRow(_lines.All[i],i,now));
// MaxHeight keeps a long profile list scrolling inside 380 units so the entries below stay
// visible. With horizontal scrolling off, rows take the card width and trim their text.
var scroll=new ScrollViewer{Content=list,MaxHeight=380,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
var add=new Border{Width=40,Height=40,CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),BorderBrush=LineHairline,Child=Ui.Icon("plus",Ui.TextPrimary,16)};add.Margin=new Thickness(-2,0,0,0);
var addRow=MenuItem("AddProfile",add,L.T("Neues Profil hinzufügen","Add a new profile"),Ui.TextPrimary,()=>Run(()=>ShowLineFormAsync(null)));addRow.MinHeight=56;
var menu=Ui.Stack(0);menu.Children.Add(title);menu.Children.Add(scroll);menu.Children.Add(sep());menu.Children.Add(addRow);menu.Children.Add(sep());
bool custom=IsCustomProvider;
// The renew entry appears only when Renewable(now) is true and the provider is not custom.
if(Renewable(now)&&!custom)menu.Children.Add(MenuItem("ProfileRenew",Ui.Icon("clock",Quiet.Warn,17),L.T("Zugang jetzt verlängern","Renew access now"),Ui.TextSecondary,OpenRenewalPage));
menu.Children.Add(MenuItem("ProfileSettings",Ui.Icon("settings",Ui.TextSecondary,17),L.T("Einstellungen","Settings"),Ui.TextSecondary,ShowSettings));
// Uses the active profile's name, then the pill's text, then an empty string, so the sign-out
// label always has a name to insert.
string active=_lines.Active?.Name??_linePillName?.Text??"";
menu.Children.Add(MenuItem("ProfileSignOut",Ui.Icon("logout",Ui.TextSecondary,17),L.T("Von „"+active+"“ abmelden","Sign out of “"+active+"”"),Ui.TextSecondary,()=>Run(SignOutAsync)));
var card=new Border{Name="ProfileMenuCard",Width=392,Padding=new Thickness(8),CornerRadius=new CornerRadius(18),Background=MenuFill,BorderThickness=new Thickness(1),BorderBrush=LineHairline,BoxShadow=BoxShadows.Parse("0 18 44 -14 #8C000000"),Child=menu};card.Margin=new Thickness(30,8,30,64);
Quiet.Look(card,s=>s.OfType<Button>().Class("line-item"),Brushes.Transparent,Quiet.Rest);
Quiet.Look(card,s=>s.OfType<Button>().Class("line-item").Class("current"),Ui.SurfaceRaised,Ui.SurfaceRaised);
// The new design replaces the background, rim, radius and shadow, and registers the current-row
// style again with accent tints. The glow colour is written as eight hex digits with invariant
// formatting, so the shadow string parses in any culture.
if(NavigationPreferences.NewDesign){card.Background=Ui.Gradient(false,new(string,double)[]{("#F71D1D25",0),("#F7121217",1)});card.BorderBrush=Accent.Rim(1.3);card.CornerRadius=new CornerRadius(20);card.BoxShadow=BoxShadows.Parse("0 24 56 -12 #A6000000, "+FormattableString.Invariant($"0 0 40 -8 #{Accent.With(Accent.Main,0.25).ToUInt32():X8}"));Quiet.Look(card,s=>s.OfType<Button>().Class("line-item").Class("current"),Accent.Tint(0.18),Accent.Tint(0.24));}
// After closing, focus goes back to the pill so keyboard users keep their place.
card.KeyDown+=(_,e)=>{if(e.Key==Key.Escape){e.Handled=true;CloseLineMenu();_linePill?.Focus();}};
// The card starts transparent, 6px higher and at 98% scale. The end values are posted at Render
// priority after attach, so the transitions see a change and animate instead of showing the final
// state at once.
if(Motion.Enabled){card.Opacity=0;card.RenderTransform=TransformOperations.Parse("translateY(-6px) scale(0.98)");card.Transitions=new Transitions{new DoubleTransition{Property=Visual.OpacityProperty,Duration=TimeSpan.FromMilliseconds(200),Easing=new Avalonia.Animation.Easings.SplineEasing(.22,1,.36,1)},new TransformOperationsTransition{Property=Visual.RenderTransformProperty,Duration=TimeSpan.FromMilliseconds(280),Easing=new Avalonia.Animation.Easings.SplineEasing(.22,1,.36,1)}};card.AttachedToVisualTree+=(_,_)=>Avalonia.Threading.Dispatcher.UIThread.Post(()=>{card.Opacity=1;card.RenderTransform=TransformOperations.Parse("none");},Avalonia.Threading.DispatcherPriority.Render);}
return card;}

Button LineRow(ProviderProfile line,int index,DateTimeOffset now){
// Current needs both a matching active id and a loaded account. An active profile without an
// account behaves like any other row, and clicking it switches.
bool current=line.Id==_lines.ActiveId&&_xc.Account!=null;
var mark=LineMark(40,12,14);PaintMark(mark,line.Name,line.Hue);
var name=Ui.Text(line.Name,14,Ui.TextPrimary,FontWeight.SemiBold);
var host=new TextBlock{Text=LineHostLabel(line),FontFamily=Ui.Mono,FontSize=11.5,Foreground=Ui.TextTertiary};
string label;IBrush hue;
// The current row uses the live account's expiry. Other rows use the stored expiry only if they
// were used before, and rows never used show a "not connected" label in tertiary colour.
if(!current){if(line.LastUsed!=default){(label,hue)=LineStatus(line.Expires,now);}else{label=L.T("Noch nicht verbunden","Not connected yet");hue=Ui.TextTertiary;}}else{(label,hue)=LineStatus(_xc.Account.Expires,now);}
var text=Ui.Row(6,new Ellipse{Width=6,Height=6,Fill=hue,VerticalAlignment=VerticalAlignment.Center},Ui.Text(label,12,hue,FontWeight.SemiBold));text.Margin=new Thickness(0,3,0,0);
foreach(var tb in new[]{name,host}){tb.TextWrapping=TextWrapping.NoWrap;tb.TextTrimming=TextTrimming.CharacterEllipsis;}
var texts=Ui.Stack(0,name,host,text);texts.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(texts,1);
var edit=new Button{Name="EditProfile-"+index,Content=Ui.Icon("edit",Ui.TextSecondary,15),Width=30,Height=30,MinWidth=0,MinHeight=0,Padding=new Thickness(7),CornerRadius=new CornerRadius(8),Opacity=.5};edit.Classes.Add("line-item");AutomationProperties.SetName(edit,L.T("Profil "+line.Name+" bearbeiten","Edit profile "+line.Name));ToolTip.SetTip(edit,L.T("Bearbeiten","Edit"));
// Handled stops the click from bubbling to the surrounding row button, which would also close the
// menu and switch profile.
edit.Click+=(_,e)=>{e.Handled=true;CloseLineMenu();Run(()=>ShowLineFormAsync(line));};
// The first nine rows get a key cap showing index+1 (index 0 gives "Alt 1", index 8 gives "Alt
// 9"). Later rows get an empty Border, and the current row gets a check.
Control shortcutMark=current?Ui.Icon("check",Signal,18):index<9?Ui.Keycap(L.T("Alt ","Alt ")+(index+1)):new Border();
var actions=Ui.Row(8,edit,shortcutMark);actions.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(actions,2);
var grid=new Grid{ColumnDefinitions=new ColumnDefinitions("40,*,Auto"),ColumnSpacing=12};grid.Children.Add(mark);grid.Children.Add(texts);grid.Children.Add(actions);
var row=new Button{Name="Profile-"+index,Content=grid,Padding=new Thickness(12,10),CornerRadius=new CornerRadius(12),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
row.Classes.Add("line-item");row.Classes.Set("current",current);AutomationProperties.SetName(row,$"{line.Name}, {LineHostLabel(line)}, {label}"+(current?L.T(", aktiv",", active"):""));
// The edit button rests at half opacity. Each exit handler checks the other condition, so leaving
// with the mouse while focus stays inside keeps it fully opaque, and the reverse also holds.
row.PointerEntered+=(_,_)=>edit.Opacity=1;row.PointerExited+=(_,_)=>edit.Opacity=row.IsKeyboardFocusWithin?1:.5;row.GotFocus+=(_,_)=>edit.Opacity=1;row.LostFocus+=(_,_)=>edit.Opacity=row.IsPointerOver?1:.5;
// Clicking the current row only closes the menu.
row.Click+=(_,_)=>{CloseLineMenu();if(!current)Run(()=>SwitchLineAsync(line,false));};
return row;}

/// <summary>
/// Makes a full-width entry with the lead control in a 38-wide left column and one-line trimmed
/// text, which is also its automation name. On click the menu closes first, then the action runs.
/// </summary>
Button MenuItem(string name,Control lead,string text,IBrush color,Action action){
var tb=Ui.Text(text,14,color,FontWeight.Medium);tb.TextWrapping=TextWrapping.NoWrap;tb.TextTrimming=TextTrimming.CharacterEllipsis;
var mark=new Border{Width=38,Child=lead,HorizontalAlignment=HorizontalAlignment.Left};lead.HorizontalAlignment=HorizontalAlignment.Left;
var grid=new Grid{ColumnDefinitions=new ColumnDefinitions("Auto,*"),ColumnSpacing=10};grid.Children.Add(mark);Grid.SetColumn(tb,1);grid.Children.Add(tb);
var b=new Button{Name=name,Content=grid,MinHeight=44,Padding=new Thickness(12,0),CornerRadius=new CornerRadius(12),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Center};
b.Classes.Add("line-item");AutomationProperties.SetName(b,text);b.Click+=(_,_)=>{CloseLineMenu();action();};return b;}}
