/*
 * View-model base that registers with UiText.Current on construction; on a language switch it runs
 * the OnLanguageChanged hook, then signals that every property changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RallaLio.Desktop.Shared.Localization;

public abstract class LocalizedObservableObject : ObservableObject, ILanguageListener
{
    protected LocalizedObservableObject()
    {
        UiText.Current.Listen(this);
    }

    void ILanguageListener.LanguageChanged()
    {
        OnLanguageChanged();
        OnPropertyChanged((string?)null);
    }

    protected virtual void OnLanguageChanged()
    {
    }
}
