using BriroRa;
using BriroRa.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Styling;
using Avalonia.Data;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation.Provider;
using Process = System.Diagnostics.Process;
using Avalonia.Interactivity;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Metadata;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Vlc = LibVLCSharp.Shared;
using System.Text.Json;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
}
