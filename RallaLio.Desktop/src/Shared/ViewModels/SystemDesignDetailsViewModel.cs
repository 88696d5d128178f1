/*
 * Holds the section-tab state and prebuilt display cards for a system-design document. Update
 * takes new content and feature flags, rebuilds the card lists, and raises change notifications.
 * It also maps changed-section names to tabs that get a bullet marker in their header. Select is
 * the single path for changing the tab: each IsXSelected setter and Update route through it. It
 * refuses a section whose feature flag is off, so the view never shows a tab with nothing behind
 * it. The static Build methods turn document tables, endpoints and load estimates into cards made
 * of groups of rows.
 */
using System.ComponentModel;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed class SystemDesignDetailsViewModel : LocalizedObservableObject
{
    /// <summary>
    /// Sections whose header carries the " •" marker; replaced only when Update receives a non-null
    /// list of changed sections, so markers persist across Updates that pass none.
    /// </summary>
    private readonly HashSet<SystemDesignSection> changed = [];
    private DesignContent? content;
    private DesignFeatures? features;
    private SystemDesignSection selectedSection;

    public SystemDesignDetailsViewModel()
    {
    }

    /// <summary>
    /// The three card lists are rebuilt together in Update and on language change, and are empty
    /// whenever their feature flag is off or there is no content.
    /// </summary>
    public IReadOnlyList<DesignDetailCard> Tables { get; private set; } = [];
    public IReadOnlyList<DesignDetailCard> Endpoints { get; private set; } = [];
    public IReadOnlyList<DesignDetailCard> LoadEstimates { get; private set; } = [];

    protected override void OnLanguageChanged()
    {
        // Rebuilding here puts the text fetched through UiText into every card again, because
        // cards store finished strings rather than keys.
        Tables = HasDataModel && content is not null ? BuildTables(content) : [];
        Endpoints = HasApiContracts && content is not null ? BuildEndpoints(content) : [];
        LoadEstimates = HasCapacityEstimates && content is not null ? BuildLoadEstimates(content) : [];
    }

    public static string LoadDisclaimer => UiText.Get(
        "Это оценка спроса, а не доказанная производительность системы. Результаты не гарантируют, что система выдержит такую нагрузку. Накладные расходы, индексы/WAL/backup, компрессия и перцентили задержки автоматически не учитываются.");

    public static string InputSourceDisclaimer => UiText.Get(
        "«Требование» — заявленный источник, не автоматическая проверка. «Допущение» требует подтверждения.");

    public bool HasDataModel => features?.DataModel == true;

    public bool HasApiContracts => features?.ApiContracts == true;

    public bool HasCapacityEstimates => features?.CapacityEstimates == true;

    /// <summary>
    /// True with a data model or API contracts; capacity estimates alone do not count.
    /// </summary>
    public bool HasDetailFeatures => HasDataModel || HasApiContracts;

    public SystemDesignSection SelectedSection => selectedSection;

    public bool IsArchitectureSelected
    {
        get => selectedSection == SystemDesignSection.Architecture;
        // Assigning false is ignored, so a tab is only left by selecting another one; the same
        // holds for the three setters below.
        set { if (value) Select(SystemDesignSection.Architecture); }
    }

    public bool IsTablesSelected
    {
        get => selectedSection == SystemDesignSection.Tables;
        set { if (value) Select(SystemDesignSection.Tables); }
    }

    public bool IsApiSelected
    {
        get => selectedSection == SystemDesignSection.Api;
        set { if (value) Select(SystemDesignSection.Api); }
    }

    public bool IsLoadSelected
    {
        get => selectedSection == SystemDesignSection.Load;
        set { if (value) Select(SystemDesignSection.Load); }
    }

    public bool IsDetailSelected => !IsArchitectureSelected;

    public string ArchitectureHeader => Header(UiText.Get("Архитектура"), SystemDesignSection.Architecture);

    public string TablesHeader => Header(UiText.Get("Таблицы"), SystemDesignSection.Tables);

    public string ApiHeader => Header("API", SystemDesignSection.Api);

    public string LoadHeader => Header(UiText.Get("Нагрузка"), SystemDesignSection.Load);

    /// <summary>
    /// Architecture has no cards, so it falls to the empty default.
    /// </summary>
    public IReadOnlyList<DesignDetailCard> SelectedCards => selectedSection switch
    {
        SystemDesignSection.Tables => Tables,
        SystemDesignSection.Api => Endpoints,
        SystemDesignSection.Load => LoadEstimates,
        _ => []
    };

    public string EmptySectionText => selectedSection switch
    {
        SystemDesignSection.Tables => UiText.Get("Таблиц пока нет. Попросите спроектировать модель данных в сообщении ниже."),
        SystemDesignSection.Api => UiText.Get("API пока не описан. Попросите добавить HTTP-контракты в сообщении ниже."),
        SystemDesignSection.Load => UiText.Get("Оценок нагрузки пока нет. Задайте сценарий и исходные данные в сообщении ниже."),
        _ => ""
    };

    /// <summary>
    /// Change detection is by reference: passing the same content instance after mutating it in
    /// place does not rebuild the cards or raise notifications.
    /// </summary>
    public void Update(DesignContent? newContent, DesignFeatures? newFeatures, IReadOnlyList<string>? changedSections = null)
    {
        var contentChanged = !ReferenceEquals(content, newContent);
        var featuresChanged = !ReferenceEquals(features, newFeatures);
        content = newContent;
        features = newFeatures;

        if (contentChanged || featuresChanged)
        {
            Tables = HasDataModel && content is not null ? BuildTables(content) : [];
            Endpoints = HasApiContracts && content is not null ? BuildEndpoints(content) : [];
            LoadEstimates = HasCapacityEstimates && content is not null ? BuildLoadEstimates(content) : [];
            foreach (var property in new[] { nameof(Tables), nameof(Endpoints), nameof(LoadEstimates), nameof(HasDataModel), nameof(HasApiContracts), nameof(HasCapacityEstimates), nameof(HasDetailFeatures) })
                OnPropertyChanged(property);
            // A feature flag that turned off may leave the current tab unavailable; Architecture
            // is always available, so it is the fallback.
            if (!IsAvailable(selectedSection)) Select(SystemDesignSection.Architecture);
            OnPropertyChanged(nameof(SelectedCards));
        }

        // A null list keeps the previous change markers as they are; an empty list clears them.
        if (changedSections is null) return;
        changed.Clear();
        foreach (var section in changedSections)
        {
            // Unrecognised names map to null and are skipped, as are sections whose feature is
            // off. For example, with ["tables", "endpoints"], a data model and no API contracts,
            // only Tables is marked.
            var current = section switch
            {
                "nodes" or "edges" => SystemDesignSection.Architecture,
                "tables" or "table_relations" => SystemDesignSection.Tables,
                "endpoints" => SystemDesignSection.Api,
                "load_estimates" => SystemDesignSection.Load,
                _ => (SystemDesignSection?)null
            };
            if (current is { } value && IsAvailable(value)) changed.Add(value);
        }
        // If the current tab did not change, the view jumps to a changed one; with one selected
        // tab already among the changes it stays put.
        if (changed.Count > 0 && !changed.Contains(selectedSection)) Select(changed.First());
        NotifyHeaders();
    }

    public void Reset()
    {
        // With content and features already null this Update does nothing, which is why the
        // markers and tab are reset explicitly afterwards.
        Update(null, null);
        changed.Clear();
        Select(SystemDesignSection.Architecture);
        NotifyHeaders();
    }

    public void Select(SystemDesignSection section)
    {
        // SetProperty reporting no change stops here, so reselecting the current tab raises no
        // notifications.
        if (!IsAvailable(section) || !SetProperty(ref selectedSection, section, nameof(SelectedSection))) return;
        foreach (var property in new[] { nameof(IsArchitectureSelected), nameof(IsTablesSelected), nameof(IsApiSelected), nameof(IsLoadSelected), nameof(IsDetailSelected), nameof(SelectedCards), nameof(EmptySectionText) })
            OnPropertyChanged(property);
    }

    /// <summary>
    /// Load is available only with capacity estimates; otherwise Select never moves to it, a changed
    /// "load_estimates" section is not marked, and Update falls back to Architecture if Load was selected.
    /// </summary>
    private bool IsAvailable(SystemDesignSection section) => section switch
    {
        SystemDesignSection.Architecture => true,
        SystemDesignSection.Tables => HasDataModel,
        SystemDesignSection.Api => HasApiContracts,
        SystemDesignSection.Load => HasCapacityEstimates,
        _ => false
    };

    /// <summary>
    /// For example, Tables marked as changed yields the header label followed by " •".
    /// </summary>
    private string Header(string label, SystemDesignSection section) => changed.Contains(section) ? $"{label} •" : label;

    private void NotifyHeaders()
    {
        OnPropertyChanged(nameof(ArchitectureHeader));
        OnPropertyChanged(nameof(TablesHeader));
        OnPropertyChanged(nameof(ApiHeader));
        OnPropertyChanged(nameof(LoadHeader));
    }

    /// <summary>
    /// Produces one card per table and, if needed, an extra card for relations that name no table
    /// in the document.
    /// </summary>
    private static List<DesignDetailCard> BuildTables(DesignContent document)
    {
        var tables = document.Tables ?? [];
        var relations = document.TableRelations ?? [];
        var cards = new List<DesignDetailCard>();

        foreach (var table in tables)
        {
            var groups = new List<DesignDetailGroup>
            {
                new(UiText.Get("Столбцы"), table.Columns.Select(column =>
                {
                    var flags = new List<string> { column.DataType };
                    if (column.PrimaryKey) flags.Add("PK");
                    // A column is flagged FK when any relation starting at this table lists its
                    // name, compared case-insensitively. A non-key, non-unique, non-nullable uuid
                    // column referenced this way reads "uuid · FK · NOT NULL".
                    if (relations.Any(relation => relation.SourceTableId == table.Id && relation.SourceColumns.Contains(column.Name, StringComparer.OrdinalIgnoreCase))) flags.Add("FK");
                    if (column.Unique) flags.Add("UNIQUE");
                    flags.Add(column.Nullable ? "NULL" : "NOT NULL");
                    return new DesignDetailRow(column.Name, string.Join(" · ", flags), column.Description);
                }).ToArray())
            };
            var primaryKey = table.Columns.Where(column => column.PrimaryKey).Select(column => column.Name).ToArray();
            // Composite keys list all key columns in column order; the group is omitted when no
            // column is a primary key.
            if (primaryKey.Length > 0) groups.Add(new DesignDetailGroup(UiText.Get("Первичный ключ"), [new DesignDetailRow("PK", string.Join(", ", primaryKey))]));
            groups.Add(new DesignDetailGroup(UiText.Get("Индексы"), table.Indexes.Select(index => new DesignDetailRow(index.Name, $"({string.Join(", ", index.Columns)}) · {(index.Unique ? "UNIQUE" : UiText.Get("неуникальный"))}")).ToArray()));
            // A relation appears on both its source and target table cards, since either end
            // matching is enough.
            groups.Add(new DesignDetailGroup(UiText.Get("Связи FK"), relations.Where(relation => relation.SourceTableId == table.Id || relation.TargetTableId == table.Id).Select(relation => RelationRow(relation, tables)).ToArray()));
            cards.Add(new DesignDetailCard(table.Id, table.Name, UiText.Get("БД: ") + NodeLabel(document, table.DatabaseNodeId), table.Description, table.Locked, groups));
        }

        // Only relations with neither end among the tables land here; one with a single known end
        // is already shown on that table's card.
        var orphan = relations.Where(relation => tables.All(table => table.Id != relation.SourceTableId && table.Id != relation.TargetTableId)).ToArray();
        if (orphan.Length > 0) cards.Add(new DesignDetailCard("relations", UiText.Get("Связи таблиц"), UiText.Get("Таблицы не представлены в документе"), "", false, [new DesignDetailGroup(UiText.Get("Связи FK"), orphan.Select(relation => RelationRow(relation, tables)).ToArray())]));
        return cards;
    }

    /// <summary>
    /// Unknown table ids are shown as the raw id through TableLabel.
    /// </summary>
    private static DesignDetailRow RelationRow(DesignTableRelation relation, IReadOnlyList<DesignTable> tables)
        => new(
            $"{TableLabel(tables, relation.SourceTableId)} ({string.Join(", ", relation.SourceColumns)}) → {TableLabel(tables, relation.TargetTableId)} ({string.Join(", ", relation.TargetColumns)})",
            relation.Cardinality + " · ON DELETE " + relation.OnDelete + (relation.Locked ? UiText.Get(" · Защищено от AI") : ""),
            relation.Description);

    private static DesignDetailCard[] BuildEndpoints(DesignContent document) => (document.Endpoints ?? []).Select(endpoint =>
    {
        var groups = new List<DesignDetailGroup>
        {
            new(UiText.Get("Контракт"), new[]
            {
                new DesignDetailRow(UiText.Get("Назначение"), endpoint.Summary),
                new DesignDetailRow(UiText.Get("Авторизация"), endpoint.Auth),
                new DesignDetailRow(UiText.Get("Таблицы"), endpoint.TableIds.Count > 0 ? string.Join(", ", endpoint.TableIds.Select(id => TableLabel(document.Tables ?? [], id))) : UiText.Get("Не указаны"))
            }),
            new(UiText.Get("Поля запроса"), endpoint.RequestFields.Select(field => new DesignDetailRow(field.Name, $"{field.In} · {field.DataType} · {(field.Required ? UiText.Get("обязательное") : UiText.Get("необязательное"))}", field.Description)).ToArray())
        };
        // Each response status becomes its own group of fields, after the contract and
        // request-field groups.
        foreach (var response in endpoint.Responses) groups.Add(new DesignDetailGroup(UiText.Format($"Ответ {response.Status} — {response.Description}"), response.Fields.Select(field => new DesignDetailRow(field.Name, field.DataType, field.Description)).ToArray()));
        return new DesignDetailCard(endpoint.Id, endpoint.Method + " " + endpoint.Path, UiText.Get("Компонент: ") + NodeLabel(document, endpoint.ServiceNodeId), endpoint.Description, endpoint.Locked, groups);
    }).ToArray();

    private static DesignDetailCard[] BuildLoadEstimates(DesignContent document) => (document.LoadEstimates ?? []).Select(estimate => new DesignDetailCard(estimate.Id, estimate.Label, estimate.Kind, "", estimate.Locked, new[]
    {
        new DesignDetailGroup(UiText.Get("Исходные данные"), estimate.Inputs.Select(input => new DesignDetailRow(input.Name, FormatNumber(input.Value) + " · " + InputSource(input.Source), input.Note, input.Source == "assumption")).ToArray()),
        new DesignDetailGroup(UiText.Get("Результаты сервера"), (estimate.Results ?? []).Select(result => new DesignDetailRow(result.Name, FormatNumber(result.Value) + " " + result.Unit, UiText.Get("Формула: ") + result.Formula)).ToArray())
    })).ToArray();

    /// <summary>
    /// Sources other than the two known values are shown verbatim behind a prefix.
    /// </summary>
    private static string InputSource(string source) => source switch
    {
        "assumption" => UiText.Get("Допущение"),
        "requirement" => UiText.Get("Требование (заявлено)"),
        _ => UiText.Get("Источник: ") + source
    };

    /// <summary>
    /// A null id yields the unbound text, a matching node yields "Label (id)", and an id with no
    /// node is shown as is.
    /// </summary>
    private static string NodeLabel(DesignContent document, string? id)
        => id is null ? UiText.Get("Не привязано") : (document.Nodes.FirstOrDefault(node => node.Id == id) is { } node ? $"{node.Label} ({id})" : id);

    private static string TableLabel(IReadOnlyList<DesignTable> tables, string id)
        => tables.FirstOrDefault(table => table.Id == id)?.Name ?? id;

    /// <summary>
    /// Zero and magnitudes from 0.001 up to below 1e12 use grouped fixed notation, e.g. 1234.5678
    /// becomes "1,234.568" in a culture with comma grouping. Values outside that range switch to
    /// scientific form: 0.0005 becomes "5E-4" and 2e12 becomes "2E+12". The current culture decides
    /// the separators.
    /// </summary>
    private static string FormatNumber(double value)
        => value.ToString(value != 0 && (Math.Abs(value) < 0.001 || Math.Abs(value) >= 1e12) ? "0.######E+0" : "#,0.###");
}
