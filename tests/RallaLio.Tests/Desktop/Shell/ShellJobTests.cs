/*
 * Drives the desktop shell end to end against a running local backend. Each test starts a fresh
 * ShellTestHost (BackendStandIn plus a private data folder) and builds the program's real host on
 * it. It then acts on the resolved ShellViewModel, sometimes through a shown main window and its
 * views. Every test body runs inside ShellTestHost.OnUiThreadAsync, so commands and Avalonia
 * controls are touched on the headless UI thread. Accounts are registered over HTTP before the
 * host signs in, so sign-in goes through SubmitAuthCommand against that backend. Tests that need a
 * next start dispose the first host and create another on the same ShellTestHost, so whatever was
 * saved in the data folder carries over.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Desktop.Views;

namespace RallaLio.Tests.Desktop.Shell;

/// <summary>
/// The shell's jobs through ShellViewModel as the program's host joins it, against the backend
/// stand-in.
/// </summary>
[Collection("Desktop shell")]
public sealed class ShellJobTests
{
    /// <summary>
    /// Shared password for the registered accounts; SignInAsync defaults to it, so only the
    /// wrong-password test passes a different one.
    /// </summary>
    private const string Password = "correct-horse-1";

    private static Task<ShellViewModel> SignInAsync(IServiceProvider services, string email, string password = Password) =>
        ShellTestHost.SignInAsync(services, email, password);

    /// <summary>The program's main window, shown on the settings page.</summary>
    private static (Window Window, ShellViewModel Shell, ShellView View) OpenSettings(IServiceProvider services)
    {
        // The window is created through IWindowCoordinator, and its content is cast to ShellView.
        // Navigating to Settings and then calling UpdateLayout makes the settings controls exist
        // before the caller looks them up by name.
        var window = services.GetRequiredService<IWindowCoordinator>().CreateMainWindow();
        window.Show();
        var shell = services.GetRequiredService<ShellViewModel>();
        // The page is chosen by the same string that Page reports in the other tests.
        shell.NavigateCommand.Execute("Settings");
        window.UpdateLayout();
        return (window, shell, (ShellView)window.Content!);
    }

    [Fact]
    public Task Signing_in_with_email_and_password_opens_the_sessions_page()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            using var host = test.CreateProgramHost();

            // A successful sign-in moves the page to Sessions and empties the password field.
            var shell = await SignInAsync(host.Services, "anna@example.com");

            Assert.Equal("Sessions", shell.Page);
            Assert.Equal(string.Empty, shell.Password);
            // The stand-in answers unpaid: the profile shows what the code gives for no subscription.
            Assert.Equal("Нет подписки", shell.SubscriptionStatus);
            // CanUseAi follows the unpaid subscription, so it stays false.
            Assert.False(shell.CanUseAi);
        });
    }

    [Fact]
    public Task A_small_window_gives_the_sign_in_page_its_compact_title_and_form()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var window = host.Services.GetRequiredService<IWindowCoordinator>().CreateMainWindow();
            window.Show();
            // At 1100 by 700 the login page is expected to switch to its compact layout. RunJobs
            // lets the resize settle before layout is measured.
            window.Width = 1100;
            window.Height = 700;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            // The login view is found in the visual tree, and its title and form are matched by
            // style class. Single fails if either class is missing or repeated.
            var login = window.GetVisualDescendants().OfType<LoginView>().Single();
            var title = login.GetLogicalDescendants().OfType<TextBlock>().Single(block => block.Classes.Contains("authTitle"));
            var form = login.GetLogicalDescendants().OfType<StackPanel>().Single(panel => panel.Classes.Contains("authForm"));
            // The compact sizes, 24 for the title font and 8 for the form spacing, are compared as
            // one tuple so a failure shows both.
            Assert.Equal((24d, 8d), (title.FontSize, form.Spacing));
            window.Close();
        });
    }

    [Fact]
    public Task A_wrong_password_stays_on_the_login_page_with_the_credentials_message()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            using var host = test.CreateProgramHost();

            // A registered email with a wrong password keeps the Login page and sets the
            // credentials message.
            var shell = await SignInAsync(host.Services, "anna@example.com", "wrong-password");

            Assert.Equal("Login", shell.Page);
            Assert.Equal("Неверный email или пароль.", shell.ErrorMessage);
        });
    }

    [Fact]
    public Task The_sign_in_is_restored_at_the_next_start_and_logout_ends_it()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            // The first host signs in and is disposed, like a closed program. The second host over
            // the same data folder must restore that sign-in from what the first one saved.
            using (var first = test.CreateProgramHost())
            {
                await SignInAsync(first.Services, "anna@example.com");
            }

            using var second = test.CreateProgramHost();
            var shell = second.Services.GetRequiredService<ShellViewModel>();
            // RestoreSessionAsync reads the saved sign-in and lands on Sessions with the same
            // email.
            await shell.RestoreSessionAsync();
            Assert.Equal("Sessions", shell.Page);
            Assert.Equal("anna@example.com", shell.Email);

            // Logout returns to Login and clears the email, unlike the expiry case below, which
            // keeps it.
            await shell.LogoutCommand.ExecuteAsync(null);
            Assert.Equal("Login", shell.Page);
            Assert.Equal(string.Empty, shell.Email);
        });
    }

    [Fact]
    public Task An_expired_sign_in_returns_to_the_login_page_and_keeps_the_email()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            using var host = test.CreateProgramHost();
            var shell = await SignInAsync(host.Services, "anna@example.com");

            // A restarted backend on the same port knows none of the client's tokens, so the
            // subscription refresh, an authorized call, is refused.
            await test.RestartBackendAsync();
            await shell.RefreshSubscriptionCommand.ExecuteAsync(null);
            // The expiry is handled on a posted UI-thread job.
            await Task.Delay(200);

            // After the expiry the shell is back on Login with the expiry message, but the email
            // is kept for the next attempt.
            Assert.Equal("Login", shell.Page);
            Assert.Equal("Время входа истекло. Войдите снова.", shell.ErrorMessage);
            Assert.Equal("anna@example.com", shell.Email);
        });
    }

    [Fact]
    public Task A_session_is_created_found_by_search_and_deleted()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            using var host = test.CreateProgramHost();
            var shell = await SignInAsync(host.Services, "anna@example.com");

            // A vacancy that is not a web link is refused before any request.
            shell.Vacancy = "not a link";
            await shell.CreateSessionCommand.ExecuteAsync(null);
            Assert.Equal("Проверьте название сессии и ссылку на вакансию.", shell.ErrorMessage);
            Assert.Empty(shell.Sessions);

            // A valid request: a title, a web link, a technologies list with a blank entry, and a
            // language given by its display name.
            shell.SessionTitle = "Backend";
            shell.Vacancy = "https://jobs.example.com/42";
            shell.Technologies = " C#, ,SQL ";
            shell.SelectedLanguage = "English";
            await shell.CreateSessionCommand.ExecuteAsync(null);
            // The session's Vacancy holds the trimmed technologies with the empty entry dropped,
            // so " C#, ,SQL " becomes "C#, SQL". The display name English is stored as the code
            // en.
            var created = Assert.Single(shell.Sessions);
            Assert.Equal("Backend", created.Title);
            Assert.Equal("C#, SQL", created.Vacancy);
            Assert.Equal("en", created.AnswerLanguage);

            // The lower-case "sql" still finds the session whose technologies hold "SQL", and
            // "frontend" matches nothing.
            shell.SearchQuery = "sql";
            Assert.Single(shell.FilteredSessions);
            shell.SearchQuery = "frontend";
            Assert.Empty(shell.FilteredSessions);

            // Delete takes the session item itself as its command parameter.
            await shell.DeleteSessionCommand.ExecuteAsync(created);
            Assert.Empty(shell.Sessions);
        });
    }

    [Fact]
    public Task Local_files_are_cleared_only_after_confirmation_and_the_current_log_stays()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            // The local files folder comes from the settings view model, inside the test's private
            // data home.
            var settings = host.Services.GetRequiredService<ShellViewModel>().Settings;
            var media = Path.Combine(settings.LocalFilesDirectory, "media");
            Directory.CreateDirectory(media);
            // A 2048-byte file under media is the data that the confirmed clear must remove.
            await File.WriteAllBytesAsync(Path.Combine(media, "shot.png"), new byte[2048]);
            // Today's log is named rallalio-yyyyMMdd.log in UTC. The loop below polls up to 400
            // times at 5 ms, about 2 s, for the log writer to create it.
            var log = Path.Combine(settings.LocalFilesDirectory, "logs", $"rallalio-{DateTime.UtcNow:yyyyMMdd}.log");
            // The host's start is logged by the writer task.
            for (var wait = 0; wait < 400 && !File.Exists(log); wait++) await Task.Delay(5);

            // The first command only asks for confirmation: the flag is raised and the file is
            // still there.
            settings.ClearLocalFilesCommand.Execute(null);
            Assert.True(settings.IsConfirmingClearLocalFiles);
            Assert.True(File.Exists(Path.Combine(media, "shot.png")));

            // Confirming deletes the files. The status reports the removed count first and ends
            // with one skipped file, the open log.
            await settings.ConfirmClearLocalFilesCommand.ExecuteAsync(null);
            Assert.False(File.Exists(Path.Combine(media, "shot.png")));
            // The running copy's own log stays and is counted as skipped.
            Assert.True(File.Exists(log));
            Assert.StartsWith("Удалено файлов: ", settings.LocalFilesStatus);
            Assert.EndsWith("Пропущено: 1.", settings.LocalFilesStatus);
        });
    }

    [Fact]
    public Task A_refused_shortcut_leaves_the_button_showing_the_one_in_force()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var (window, shell, view) = OpenSettings(host.Services);
            // The toggle-window shortcut editor holds one button. Focusing and clicking it starts
            // capture of the next key press.
            var button = view.ToggleWindowShortcutEditor!.GetVisualDescendants().OfType<Button>().Single();
            var inForce = shell.ToggleWindowShortcut;

            // The capture takes Ctrl+Shift+B, which already toggles the chat list.
            button.Focus();
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The headless window delivers Ctrl+Shift+B as a real key press.
            window.KeyPress(Key.B, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.B, null);

            // The refusal message lands in settings, and the button still shows the shortcut that
            // was in force before the capture.
            Assert.Equal("Сочетание Ctrl+Shift+B уже используется. Выберите другое.", shell.Settings.ShortcutMessage);
            Assert.Equal(inForce, button.Content);
            window.Close();
        });
    }

    [Fact]
    public Task A_refused_capture_protection_change_leaves_the_switch_and_the_setting_off()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            // The store is written before the host starts, so the program begins with capture
            // protection off.
            var store = new LocalUiSettingsStore();
            store.Save(store.Load() with { HideApplicationFromScreenCapture = false });
            using var host = test.CreateProgramHost();
            var (window, shell, view) = OpenSettings(host.Services);
            var toggle = view.ScreenCapturePrivacyToggle!;

            // The platform here refuses capture protection; the switch is turned on as a click does.
            toggle.SetCurrentValue(ToggleSwitch.IsCheckedProperty, true);
            // RunJobs lets the change handler and the platform's refusal run before the asserts.
            Dispatcher.UIThread.RunJobs();

            // The switch is turned back off and the saved setting stays false, so the view and the
            // store agree with the refusal.
            Assert.Equal("Не удалось изменить защиту от записи экрана.", shell.PrivacyStatusMessage);
            Assert.False(toggle.IsChecked);
            Assert.False(store.Load().HideApplicationFromScreenCapture);
            window.Close();
        });
    }

    [Fact]
    public Task Settings_are_saved_and_read_back_at_the_next_start()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            using (var first = test.CreateProgramHost())
            {
                // All changes are made on the first host. Disposing it ends that start, after
                // which the store is read directly from disk.
                var shell = first.Services.GetRequiredService<ShellViewModel>();
                shell.NavigateCommand.Execute("Settings");
                shell.SelectedLanguage = "English";
                shell.Settings.DefaultModel = "claude-sonnet-5";
                shell.SessionOpacity = 0.5;
                shell.MessageFontSize = 18;
                shell.ToggleWindowShortcut = "Ctrl+Shift+K";
                // A shortcut already used by another action is refused and the old one kept.
                var captureScreen = shell.CaptureScreenShortcut;
                shell.CaptureScreenShortcut = "Ctrl+Shift+K";
                Assert.Equal(captureScreen, shell.CaptureScreenShortcut);
            }

            // The answer language is saved as the code en, along with the model, opacity 0.5, font
            // size 18 and the new toggle shortcut.
            var saved = new LocalUiSettingsStore().Load();
            Assert.Equal(("en", "claude-sonnet-5", 0.5, 18d, "Ctrl+Shift+K"),
                (saved.AnswerLanguage, saved.DefaultModel, saved.SessionOpacity, saved.MessageFontSize, saved.ToggleWindowShortcut));

            // The saved default model survives the workspace load of the next sign-in.
            using var second = test.CreateProgramHost();
            // The second host signs in, which loads the workspace; the selected model must still
            // be the saved default.
            var next = await SignInAsync(second.Services, "anna@example.com");
            Assert.Equal("claude-sonnet-5", next.SelectedModel);
            Assert.Equal(0.5, next.SessionOpacity);
        });
    }

    [Fact]
    public Task The_default_model_picker_shows_the_saved_model_after_a_restart()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            await test.RegisterAsync("anna@example.com", Password);
            var store = new LocalUiSettingsStore();
            // The default model is saved before the host starts, so it is the value the picker
            // must show.
            store.Save(store.Load() with { DefaultModel = "claude-sonnet-5" });
            using var host = test.CreateProgramHost();
            var window = host.Services.GetRequiredService<IWindowCoordinator>().CreateMainWindow();
            window.Show();

            var shell = await SignInAsync(host.Services, "anna@example.com");
            shell.NavigateCommand.Execute("Settings");
            // The picker is found by its name in the window's logical tree.
            var picker = window.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Name == "ModelComboBox");
            Assert.Equal("claude-sonnet-5", picker.SelectedItem);

            // Signing in again refills the list; the picker and the saved setting keep the model.
            await shell.LogoutCommand.ExecuteAsync(null);
            await SignInAsync(host.Services, "anna@example.com");
            // After the second sign-in, both the picker's selection and the stored default still
            // hold the model.
            Assert.Equal(("claude-sonnet-5", "claude-sonnet-5"), (picker.SelectedItem, store.Load().DefaultModel));
            window.Close();
        });
    }
}
