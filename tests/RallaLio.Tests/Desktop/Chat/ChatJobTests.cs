using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Desktop.Views;
using RallaLio.Platform.Abstractions;
using RallaLio.Tests.Desktop.Shell;
using RallaLio.Tests.MacOS;

namespace RallaLio.Tests.Desktop.Chat;

/// <summary>
/// The interview window's jobs through ShellViewModel and its ChatViewModel as the program's host
/// joins them, against the backend stand-in (unpaid unless the test itself marks the account paid).
/// </summary>
[Collection("Desktop shell")]
public sealed class ChatJobTests
{
    /// <summary>
    /// One password for every account, so registration and sign-in always match.
    /// </summary>
    private const string Password = "correct-horse-1";

    /// <summary>
    /// The account is marked paid before sign-in, so the shell's first request already sees the
    /// plan. The result has exactly one session, and that session is open.
    /// </summary>
    private static async Task<ShellViewModel> OpenSessionAsync(ShellTestHost test, IHost host, string email, bool paid)
    {
        await test.RegisterAsync(email, Password);
        if (paid)
        {
            test.Backend.Store.SetPaid(email);
        }

        var shell = await ShellTestHost.SignInAsync(host.Services, email, Password);
        shell.SessionTitle = "Backend";
        shell.Technologies = "C#";
        await shell.CreateSessionCommand.ExecuteAsync(null);
        // Assert.Single picks the session and also checks that creating it left exactly one.
        await shell.OpenSessionCommand.ExecuteAsync(Assert.Single(shell.Sessions));
        return shell;
    }

    /// <summary>Types and sends once the window would let the user send (the chat's design check runs on opening).</summary>
    private static async Task SendAsync(ShellViewModel shell, string text)
    {
        shell.MessageText = text;
        // WaitUntilAsync polls until the command is enabled. The text is set first because that
        // check may read it. An empty text still sends when a screenshot is pending, as the
        // screenshot test shows.
        await ShellTestHost.WaitUntilAsync(() => shell.SendMessageCommand.CanExecute(null));
        await shell.SendMessageCommand.ExecuteAsync(null);
    }

    [Fact]
    public Task An_unpaid_send_shows_the_subscription_message_and_keeps_the_draft()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "unpaid@example.com", paid: false);

            await SendAsync(shell, "Как работает сборка мусора?");

            // A refused send leaves the typed text in the box and adds no message, so the user can
            // resend it after paying.
            Assert.Equal(ClientErrorPresenter.SubscriptionRequiredMessage, shell.ErrorMessage);
            Assert.True(shell.IsSubscriptionRequired);
            Assert.Empty(shell.Messages);
            Assert.Equal("Как работает сборка мусора?", shell.MessageText);
            // The first message still names the chat.
            Assert.Equal("Как работает сборка мусора?", Assert.Single(shell.Chats).Title);
        });
    }

    [Fact]
    public Task A_paid_answer_streams_in_and_matches_the_server_history()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "paid@example.com", paid: true);

            await SendAsync(shell, "Что такое dependency injection?");

            Assert.Null(shell.ErrorMessage);
            // Statuses are the exact Russian UI text, so a wording change breaks these assertions.
            Assert.Equal("Ответ получен", shell.ChatStatus);
            Assert.Equal(string.Empty, shell.MessageText);
            Assert.Collection(shell.Messages,
                question => Assert.Equal("Что такое dependency injection?", question.Text),
                answer =>
                {
                    Assert.True(answer.IsAssistant);
                    Assert.Contains("Что такое dependency injection?", answer.Text);
                });
            // Kept so it can be compared with the clipboard and with the history reloaded from the
            // server.
            var streamed = shell.Messages[1].Text;

            // The answer's copy button puts its text on the clipboard.
            var window = host.Services.GetRequiredService<InterviewWindow>();
            window.DataContext = shell;
            window.Show();
            Button? copy = null;
            // The copy button is found by its "copyAnswer" class once layout has made it visible.
            // The lambda assigns it to copy.
            await ShellTestHost.WaitUntilAsync(() => (copy = window.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(button => button.Classes.Contains("copyAnswer") && button.IsVisible)) is not null);
            copy!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The Tag switches to "Скопировано" only after the copy, so waiting on it makes the
            // clipboard read below race-free.
            await ShellTestHost.WaitUntilAsync(() => Equals(copy.Tag, "Скопировано"));
            Assert.Equal(streamed, await window.Clipboard!.TryGetTextAsync());

            // Opacity and message font size come from the settings.
            Assert.Equal(shell.SessionOpacity, window.Opacity);
            // Set after the window is shown, so this checks that a change reaches views that
            // already exist.
            shell.MessageFontSize = 18;
            var views = window.GetVisualDescendants().OfType<RallaLio.Desktop.Shared.Controls.MarkdownMessageView>().ToList();
            // Two views: the question and the answer.
            Assert.Equal(2, views.Count);
            Assert.All(views, view => Assert.Equal(18, view.MessageFontSize));
            window.Close();

            // Leaving the chat for a new one and coming back loads the same text from the server.
            await shell.CreateChatCommand.ExecuteAsync(null);
            Assert.Empty(shell.Messages);
            // This relies on the original chat being first in the list.
            await shell.SelectChatCommand.ExecuteAsync(shell.Chats[0]);
            Assert.Equal(streamed, shell.Messages[1].Text);
            // The empty chat created meanwhile was deleted when it was left.
            Assert.Single(shell.Chats);
        });
    }

    [Fact]
    public Task Stop_ends_a_streaming_answer_and_keeps_what_arrived()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "stop@example.com", paid: true);

            // Not awaited, so Stop can be pressed while the answer streams. The long prompt keeps
            // the stream going long enough.
            var sending = SendAsync(shell, "Explain the actor model with Akka and Orleans examples in detail");
            // Stop is pressed only once some answer text has arrived, so there is partial text to
            // keep.
            await ShellTestHost.WaitUntilAsync(() => shell.Messages.Count == 2 && shell.Messages[1].Text.Length > 0);

            shell.StopGenerationCommand.Execute(null);
            await sending;

            Assert.Equal("Генерация остановлена", shell.ChatStatus);
            Assert.Null(shell.ErrorMessage);
            Assert.False(shell.IsGenerating);
            Assert.DoesNotContain("first question", shell.Messages[^1].Text);
        });
    }

    [Fact]
    public Task Drafts_follow_their_chat_and_model_and_context_changes_reach_the_server()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "chats@example.com", paid: true);
            // Captured before the clear, so the context version can be checked to rise by exactly
            // one.
            var first = shell.Chats[0];

            await SendAsync(shell, "Вопрос про индексы");
            // A draft typed after a send belongs to this chat and must come back when the chat is
            // reselected.
            shell.MessageText = "черновик первого чата";
            await shell.CreateChatCommand.ExecuteAsync(null);
            Assert.Equal(string.Empty, shell.MessageText);
            shell.MessageText = "черновик второго чата";
            // A chat with a typed draft but no message is still empty and goes when it is left.
            await shell.SelectChatCommand.ExecuteAsync(shell.Chats[0]);
            Assert.Equal("черновик первого чата", shell.MessageText);
            Assert.Single(shell.Chats);

            await shell.SelectModelCommand.ExecuteAsync("claude-sonnet-5");
            Assert.Equal("claude-sonnet-5", shell.SelectedModel);
            Assert.Equal("claude-sonnet-5", shell.Chats[0].Model);

            await shell.ClearContextCommand.ExecuteAsync(null);
            Assert.Equal("Контекст очищен", shell.ChatStatus);
            // Clearing the context raises the version by one, both on the shell and on the chat
            // record.
            Assert.Equal(first.ContextVersion + 1, shell.ActiveContextVersion);
            Assert.Equal(shell.ActiveContextVersion, shell.Chats[0].ContextVersion);
        });
    }

    [Fact]
    public Task A_screenshot_uploads_and_goes_with_the_next_message()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "shots@example.com", paid: true);

            // The platform stand-in grabs the X display.
            await ShellTestHost.WaitUntilAsync(() => shell.CaptureScreenCommand.CanExecute(null));
            await shell.CaptureScreenCommand.ExecuteAsync(null);
            var shot = Assert.Single(shell.PendingAttachments);
            // The upload finishes in the background. The server gives the attachment an id
            // starting with "att_".
            await ShellTestHost.WaitUntilAsync(() => shot.IsReady);
            Assert.StartsWith("att_", shot.Id);

            // Sent without text, the screenshot goes with the default image prompt.
            await SendAsync(shell, string.Empty);

            // A completed answer keeps the screenshot; a failed one would hand it back to the composer.
            Assert.Empty(shell.PendingAttachments);
            Assert.Equal("Ответ получен", shell.ChatStatus);
            Assert.Equal("Реши задачу или ответь на вопрос, содержащийся на изображении.", shell.Messages[0].Text);
            Assert.Contains(shell.Messages[0].Text, shell.Messages[1].Text);
        });
    }

    [Fact]
    public Task A_failing_local_archive_warns_but_the_screenshot_still_uploads()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            // An unpaid account is enough here, because the upload goes through without a
            // subscription.
            var shell = await OpenSessionAsync(test, host, "archive@example.com", paid: false);
            // A file where the screenshot folder belongs makes every archive write fail.
            var storage = host.Services.GetRequiredService<RallaLio.Application.LocalFiles.ILocalFileStorage>();
            var media = Directory.CreateDirectory(Path.Combine(storage.ActiveDirectory, "media")).FullName;
            // A plain file named "screenshots" blocks the folder the archive would create.
            File.WriteAllText(Path.Combine(media, "screenshots"), "not a folder");

            await ShellTestHost.WaitUntilAsync(() => shell.CaptureScreenCommand.CanExecute(null));
            await shell.CaptureScreenCommand.ExecuteAsync(null);
            // The wait needs both the warning and the finished upload, so it shows the archive
            // failure does not block the upload.
            await ShellTestHost.WaitUntilAsync(() => shell.Chat.LocalArchiveWarning is not null && shell.PendingAttachments[0].IsReady);

            Assert.StartsWith("Не удалось сохранить файл в локальный архив.", shell.Chat.LocalArchiveWarning);
            shell.Chat.DismissLocalArchiveWarningCommand.Execute(null);
            Assert.Null(shell.Chat.LocalArchiveWarning);
        });
    }

    [Fact]
    public Task The_window_shortcuts_toggle_chats_move_the_window_and_send_a_quick_reply()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "keys@example.com", paid: false);
            // The window as the coordinator builds it; the headless window has no native handle, so
            // every shortcut goes through the window's own key handling.
            var window = host.Services.GetRequiredService<InterviewWindow>();
            window.DataContext = shell;
            window.Show();

            // Each shortcut is a press followed by a release, as a real keystroke would be.
            void Press(Key key, RawInputModifiers modifiers, PhysicalKey physical)
            {
                window.KeyPress(key, modifiers, physical, null);
                window.KeyRelease(key, modifiers, physical, null);
            }

            Assert.True(shell.IsChatSidebarExpanded);
            Press(Key.B, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.B);
            Assert.False(shell.IsChatSidebarExpanded);

            var start = window.Position;
            Press(Key.Right, RawInputModifiers.Control, PhysicalKey.ArrowRight);
            // Ctrl+Right moves the window 50 pixels to the right.
            Assert.Equal(start.X + 50, window.Position.X);

            // Ctrl+1 is pressed only once the quick reply can send. Otherwise the key press would
            // do nothing.
            await ShellTestHost.WaitUntilAsync(() => shell.Chat.SendQuickReplyCommand.CanExecute("x"));
            Press(Key.D1, RawInputModifiers.Control, PhysicalKey.Digit1);
            // The account is unpaid, so the quick reply ends in the subscription error, yet its
            // text still names the chat.
            await ShellTestHost.WaitUntilAsync(() => shell.ErrorMessage is not null && !shell.IsGenerating);
            Assert.Equal(ClientErrorPresenter.SubscriptionRequiredMessage, shell.ErrorMessage);
            Assert.Equal("Подскажи, что сказать?", shell.Chats[0].Title);
            window.Close();
        });
    }

    [Fact]
    public Task A_recorded_question_is_transcribed_and_answered()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            // The default recording source is system audio.
            var wav = MacOSAudioTests.MakeSpeech("What is the difference between a process and a thread?");
            // The variable is process-wide, so its old value is kept and restored in finally.
            var previous = Environment.GetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO");
            Environment.SetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO", wav);
            try
            {
                await using var test = await ShellTestHost.StartAsync();
                using var host = test.CreateProgramHost();
                var shell = await OpenSessionAsync(test, host, "voice@example.com", paid: true);

                await ShellTestHost.WaitUntilAsync(() => shell.ToggleVoiceRecordingCommand.CanExecute(null));
                var recording = shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
                await ShellTestHost.WaitUntilAsync(() => shell.IsVoiceRecording);

                // Records in real time for 3.5 seconds, so the speech in the file is captured.
                await Task.Delay(3500);
                await shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
                await recording;
                // Stops waiting on either an error or a finished answer, so a failure shows up at
                // once.
                await ShellTestHost.WaitUntilAsync(() => shell.ErrorMessage is not null || (!shell.IsGenerating && shell.Messages.Count == 2));

                Assert.Null(shell.ErrorMessage);
                Assert.Equal(VoiceInputState.Idle, shell.CurrentVoiceInputState);
                Assert.False(string.IsNullOrWhiteSpace(shell.Messages[0].Text));
                Assert.True(shell.Messages[1].IsAssistant);
                Assert.Equal(string.Empty, shell.MessageText);
            }
            finally
            {
                Environment.SetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO", previous);
                // MakeSpeech puts the file in its own directory, which is removed whole.
                Directory.Delete(Path.GetDirectoryName(wav)!, recursive: true);
            }
        });
    }

    [Fact]
    public Task A_stored_device_that_is_no_longer_listed_gives_way_to_the_default_one()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            // Settings are saved before the host is built, so the program starts with the
            // unplugged device ids.
            var store = new LocalUiSettingsStore();
            store.Save(store.Load() with
            {
                RecordingSource = AudioCaptureSource.MicrophoneAndSystemAudio,
                MicrophoneInputDeviceId = "unplugged-microphone",
                SystemAudioOutputDeviceId = "unplugged-speakers"
            });
            using var host = test.CreateProgramHost();
            var shell = await OpenSessionAsync(test, host, "devices@example.com", paid: false);

            await ShellTestHost.WaitUntilAsync(() => shell.ToggleVoiceRecordingCommand.CanExecute(null));
            var recording = shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
            // Recording is stopped right away, so only the silence of the default devices is
            // captured.
            await shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
            await recording;

            // The default devices recorded (silence here), so the answer is about the speech.
            Assert.Equal("Не удалось расслышать речь. Попробуйте записать вопрос ещё раз.", shell.ErrorMessage);
        });
    }

    [Fact]
    public Task Automatic_listening_answers_a_question_heard_in_system_audio()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            var wav = MacOSAudioTests.MakeSpeech("Tell me how garbage collection works in dot net");
            var previous = Environment.GetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO");
            Environment.SetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO", wav);
            try
            {
                await using var test = await ShellTestHost.StartAsync();
                using var host = test.CreateProgramHost();
                var shell = await OpenSessionAsync(test, host, "listen@example.com", paid: true);

                await ShellTestHost.WaitUntilAsync(() => shell.CanChangeVoiceRecordingMode
                    && shell.ToggleVoiceRecordingCommand.CanExecute(null));
                // Index 1 is automatic listening, as IsAutomaticListening below confirms.
                shell.VoiceRecordingModeIndex = 1;
                var listening = shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
                await ShellTestHost.WaitUntilAsync(() => shell.IsAutomaticListening || shell.ErrorMessage is not null);
                Assert.Null(shell.ErrorMessage);
                await ShellTestHost.WaitUntilAsync(() => shell.ErrorMessage is not null
                    || (shell.Messages.Count == 2 && !shell.IsGenerating));
                // Toggling again stops automatic listening and ends the task started above.
                await shell.ToggleVoiceRecordingCommand.ExecuteAsync(null);
                await listening;

                Assert.Null(shell.ErrorMessage);
                Assert.False(shell.IsAutomaticListening);
                Assert.Equal("Автоматический режим остановлен", shell.ChatStatus);
                Assert.False(shell.Messages[0].IsAssistant);
                Assert.True(shell.Messages[1].IsAssistant);
                Assert.False(shell.HasAutomaticListeningUnansweredQuestion);
            }
            finally
            {
                Environment.SetEnvironmentVariable("RALLALIO_STANDIN_SYSTEM_AUDIO", previous);
                Directory.Delete(Path.GetDirectoryName(wav)!, recursive: true);
            }
        });
    }
}
