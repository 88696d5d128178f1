using RallaLio.Application.Contracts;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// One row of the session list. Vacancy holds the technologies text shown under the title (or the
/// "no vacancy" placeholder when HasVacancyDetails is false).
/// </summary>
public sealed record SessionListItem(
    string Id,
    string? ChatId,
    string Title,
    string Vacancy,
    string DateText,
    IReadOnlyList<ChatDto> Chats,
    string? AnswerLanguage,
    bool HasVacancyDetails);
