using Microsoft.Extensions.DependencyInjection;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Tests.Desktop.Shell;

namespace RallaLio.Tests.Desktop.English;

/// <summary>
/// The interface language chosen in the settings, through the program's own host: the shell's
/// texts follow it from the embedded English resources and come back to Russian.
/// </summary>
[Collection("Desktop shell")]
public sealed class InterfaceLanguageTests
{
    [Fact]
    public Task Switching_the_interface_language_in_the_settings_relocalizes_the_shell_texts_and_back()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();
            var shell = host.Services.GetRequiredService<ShellViewModel>();
            var settings = shell.Settings;
            var refreshed = 0;
            shell.PropertyChanged += (_, e) => refreshed += e.PropertyName is null ? 1 : 0;
            var russianTooltip = shell.CaptureRegionTooltip;
            Assert.Equal("Обновить", shell.UpdateButtonText);
            Assert.Equal($"Снимок выбранной области ({shell.CaptureRegionShortcut})", russianTooltip);

            try
            {
                settings.SelectedInterfaceLanguage = settings.InterfaceLanguages.Single(option => option.Code == "en");

                // Bindings are told that every shell property may have changed.
                Assert.NotEqual(0, refreshed);
                Assert.Equal("Update", shell.UpdateButtonText);
                Assert.Equal($"Capture selected area ({shell.CaptureRegionShortcut})", shell.CaptureRegionTooltip);
            }
            finally
            {
                settings.SelectedInterfaceLanguage = settings.InterfaceLanguages.Single(option => option.Code == "ru");
            }

            Assert.Equal("Обновить", shell.UpdateButtonText);
            Assert.Equal(russianTooltip, shell.CaptureRegionTooltip);
        });
    }
}
