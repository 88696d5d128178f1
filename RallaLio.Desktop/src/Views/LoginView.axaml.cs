/*
 * Adapts the login layout to the control's size and lets Enter submit credentials through the
 * shell view model's auth command.
 */
using  Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using RallaLio.Desktop.Shared.ViewModels;

namespace RallaLio.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        SizeChanged += (_, args) =>
        {
            var compact = args.NewSize.Width < 1200;
            Classes.Set("compact", compact);
            Classes.Set("compact-height", args.NewSize.Height < 720);
            Classes.Set("constrained-height", args.NewSize.Height < 580);
            // Below 1200 wide, for example 1100, the second column narrows from 400 to 370.
            LoginLayout.ColumnDefinitions[1].Width = new GridLength(compact ? 370 : 400);
        };
    }

    private void OnCredentialKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Return || args.KeyModifiers != KeyModifiers.None
            || DataContext is not ShellViewModel shell
            || shell.IsBusy
            || !shell.SubmitAuthCommand.CanExecute(null))
            return;

        // Marking the event handled before executing stops the Return press from bubbling to other
        // handlers.
        args.Handled = true;
        shell.SubmitAuthCommand.Execute(null);
    }
}
