using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using RallaLio.Desktop.Shared.Controls;
using Markdig;

namespace RallaLio.Desktop.Views;

public partial class InterviewWindow : Window
{
}
