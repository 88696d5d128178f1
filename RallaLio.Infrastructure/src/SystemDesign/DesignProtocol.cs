/*
 * Checks JSON payloads for system design documents, generations, capabilities, revisions, restores
 * and pages against a fixed shape. It throws the protocol error from SystemDesignApi at the first
 * mismatch and returns nothing on success. Each public entry point walks one payload from the top
 * down, using small private checkers that read a named property and test its JSON kind, so a
 * missing property, a wrong kind or an out-of-range value stops the walk at once. Properties
 * beyond the listed ones are never rejected, because Fields only tests that names are present.
 * Document and Revision share the Content walk, which ends in Details for the optional sections,
 * while ReadGenerationProgress returns null instead of throwing.
 */
using System.Text.Json;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Infrastructure.SystemDesign;

internal static class DesignProtocol
{
    /// <summary>
    /// Validates the short listing form of a document, which needs a non-blank title at top level
    /// but has no content or layout; its two revision counters must each be at least 1.
    /// </summary>
    public static void DocumentSummary(JsonElement value)
    {
        Fields(
            value,
            "id",
            "title",
            "interview_session_id",
            "chat_id",
            "content_revision",
            "layout_revision",
            "active_generation_id",
            "created_at",
            "updated_at");
        NonEmpty(value, "id", "title", "interview_session_id");
        // chat_id and active_generation_id may be JSON null, and when present they must be
        // strings, though an empty string passes.
        NullableText(value, "chat_id", "active_generation_id");
        Positive(value, "content_revision", "layout_revision");
        Date(value, "created_at");
        Date(value, "updated_at");
    }

    /// <summary>
    /// Validates a full document, checking every top-level field before walking content and layout,
    /// so a bad header fails before the deeper walk starts.
    /// </summary>
    public static void Document(JsonElement value)
    {
        Fields(
            value,
            "id",
            "interview_session_id",
            "chat_id",
            "kind",
            "schema_version",
            "content_revision",
            "layout_revision",
            "content",
            "layout",
            "active_generation_id",
            "created_at",
            "updated_at");
        NonEmpty(value, "id", "interview_session_id");
        NullableText(value, "chat_id", "active_generation_id");
        // Only kind "system_design" with schema_version exactly 1 is accepted; a schema_version of
        // 2 throws here, and a non-integer one throws inside Integer.
        if (Text(value, "kind") != "system_design" || Integer(value, "schema_version") != 1)
        {
            Invalid();
        }
        Positive(value, "content_revision", "layout_revision");
        Date(value, "created_at");
        Date(value, "updated_at");
        Content(value.GetProperty("content"));
        JsonElement layout = value.GetProperty("layout");
        // Layout must be an object with a nodes array, and each entry pairs a non-blank node_id
        // with numeric x and y.
        Fields(layout, "nodes");
        foreach (JsonElement item in Array(layout, "nodes"))
        {
            Fields(item, "node_id", "x", "y");
            NonEmpty(item, "node_id");
            foreach (string key in new[] { "x", "y" })
            {
                // Number refuses non-numbers and values that overflow double, so the layout never
                // carries infinity.
                Number(item, key);
            }
        }
    }

    /// <summary>
    /// Walks the content body shared by Document and Revision: a non-blank title, requirements as
    /// any string, constraints as an array of strings, then decisions, nodes and edges, each entry
    /// an object with the listed fields, and finally the optional detail sections.
    /// </summary>
    private static void Content(JsonElement value)
    {
        Fields(value, "title", "requirements", "constraints", "decisions", "nodes", "edges");
        NonEmpty(value, "title");
        // Text is called only for its type check and its result is discarded, so an empty
        // requirements string is accepted.
        Text(value, "requirements");
        Strings(value, "constraints");
        foreach (JsonElement item in Array(value, "decisions"))
        {
            Fields(item, "id", "text", "locked");
            NonEmpty(item, "id", "text");
            Boolean(item, "locked");
        }
        foreach (JsonElement item in Array(value, "nodes"))
        {
            Fields(item, "id", "type", "label", "description", "technology", "parent_id", "locked");
            NonEmpty(item, "id", "type", "label");
            Text(item, "description");
            // technology and parent_id accept JSON null or a string, and a null parent_id passes
            // without any lookup.
            NullableText(item, "technology", "parent_id");
            Boolean(item, "locked");
        }
        foreach (JsonElement item in Array(value, "edges"))
        {
            Fields(item, "id", "source", "target", "type", "label", "description", "locked");
            NonEmpty(item, "id", "source", "target", "type");
            Text(item, "label");
            Text(item, "description");
            Boolean(item, "locked");
        }
        Details(value);
    }

    /// <summary>
    /// Validates four optional sections: tables, table_relations, endpoints and load_estimates.
    /// OptionalArray yields an empty array for an absent key, so content without them passes, but a
    /// present key whose value is not an array throws. Inside each present entry, the nested
    /// columns, indexes, request_fields, responses and inputs arrays are required.
    /// </summary>
    private static void Details(JsonElement content)
    {
        foreach (JsonElement table in OptionalArray(content, "tables"))
        {
            Fields(table, "id", "name", "description", "database_node_id", "columns", "indexes", "locked");
            NonEmpty(table, "id", "name");
            Text(table, "description");
            NullableText(table, "database_node_id");
            Boolean(table, "locked");
            foreach (JsonElement column in Array(table, "columns"))
            {
                Fields(column, "name", "data_type", "nullable", "primary_key", "unique", "description");
                NonEmpty(column, "name", "data_type");
                Text(column, "description");
                Boolean(column, "nullable");
                Boolean(column, "primary_key");
                Boolean(column, "unique");
            }
            foreach (JsonElement index in Array(table, "indexes"))
            {
                Fields(index, "name", "columns", "unique");
                NonEmpty(index, "name");
                // Index columns must be strings and may be an empty array.
                Strings(index, "columns");
                Boolean(index, "unique");
            }
        }
        foreach (JsonElement relation in OptionalArray(content, "table_relations"))
        {
            Fields(
                relation,
                "id",
                "source_table_id",
                "source_columns",
                "target_table_id",
                "target_columns",
                "cardinality",
                "on_delete",
                "description",
                "locked");
            // cardinality and on_delete must be non-blank strings, but no fixed set of values is
            // checked here.
            NonEmpty(relation, "id", "source_table_id", "target_table_id", "cardinality", "on_delete");
            Strings(relation, "source_columns");
            Strings(relation, "target_columns");
            Text(relation, "description");
            Boolean(relation, "locked");
        }
        foreach (JsonElement endpoint in OptionalArray(content, "endpoints"))
        {
            Fields(
                endpoint,
                "id",
                "service_node_id",
                "method",
                "path",
                "summary",
                "description",
                "auth",
                "request_fields",
                "responses",
                "table_ids",
                "locked");
            NonEmpty(endpoint, "id", "method", "path");
            NullableText(endpoint, "service_node_id");
            Text(endpoint, "summary");
            Text(endpoint, "description");
            Text(endpoint, "auth");
            Strings(endpoint, "table_ids");
            Boolean(endpoint, "locked");
            foreach (JsonElement field in Array(endpoint, "request_fields"))
            {
                Fields(field, "name", "in", "data_type", "required", "description");
                NonEmpty(field, "name", "in", "data_type");
                Boolean(field, "required");
                Text(field, "description");
            }
            foreach (JsonElement response in Array(endpoint, "responses"))
            {
                Fields(response, "status", "description", "fields");
                // Response status must be an integer from 100 to 599 inclusive: 204 passes, while
                // 99 or 600 throw below, and 200.5 throws inside Integer.
                long status = Integer(response, "status");
                if (status is < 100 or > 599)
                {
                    Invalid();
                }
                Text(response, "description");
                foreach (JsonElement field in Array(response, "fields"))
                {
                    Fields(field, "name", "data_type", "description");
                    NonEmpty(field, "name", "data_type");
                    Text(field, "description");
                }
            }
        }
        foreach (JsonElement estimate in OptionalArray(content, "load_estimates"))
        {
            Fields(estimate, "id", "kind", "label", "inputs", "locked");
            NonEmpty(estimate, "id", "kind", "label");
            Boolean(estimate, "locked");
            foreach (JsonElement input in Array(estimate, "inputs"))
            {
                Fields(input, "name", "value", "source", "note");
                // Each input needs a non-blank name, source and note, and its value may be any
                // finite number, so 0 or -3.5 pass.
                NonEmpty(input, "name", "source", "note");
                Number(input, "value");
            }
            // results is optional for each estimate, unlike inputs, so an estimate with only
            // inputs passes.
            foreach (JsonElement result in OptionalArray(estimate, "results"))
            {
                Fields(result, "name", "value", "unit", "formula");
                NonEmpty(result, "name", "unit", "formula");
                Number(result, "value");
            }
        }
    }

    /// <summary>
    /// Validates a generation record. Common fields are checked first, then the input object, and
    /// then status decides what must be null. Queued and running need result, error and
    /// completed_at all null. Completed needs a result object and a null error. Failed, cancelled
    /// and conflict need a null result and an error object.
    /// </summary>
    public static void Generation(JsonElement value)
    {
        Fields(value, "id", "document_id", "chat_id", "user_message_id", "assistant_message_id", "status", "input", "base_content_revision", "effective_base_content_revision", "rebase_count", "result", "error", "created_at", "started_at", "completed_at");
        NonEmpty(value, "id", "document_id");
        NullableText(value, "chat_id", "user_message_id", "assistant_message_id");
        // Both revision fields must be at least 1 and rebase_count must be at least 0; nothing
        // ties these values to one another.
        Positive(value, "base_content_revision", "effective_base_content_revision");
        if (Integer(value, "rebase_count") < 0) Invalid();
        Date(value, "created_at");
        // started_at and completed_at may be null at this point; completed_at is checked again, as
        // required, once the status is terminal.
        Date(value, "started_at", true);
        Date(value, "completed_at", true);
        JsonElement input = value.GetProperty("input");
        Fields(input, "base_content_revision", "content", "attachment_ids", "selected_node_ids", "intent");
        Positive(input, "base_content_revision");
        Text(input, "content");
        Strings(input, "attachment_ids");
        Strings(input, "selected_node_ids");
        string intent = Text(input, "intent");
        // Intent must be one of three literal values, and case matters, so "Edit" throws.
        if (intent is not ("auto" or "explain" or "edit")) Invalid();
        string status = Text(value, "status");
        JsonElement result = value.GetProperty("result");
        JsonElement error = value.GetProperty("error");
        if (status is "queued" or "running")
        {
            if (result.ValueKind != JsonValueKind.Null
                || error.ValueKind != JsonValueKind.Null
                || value.GetProperty("completed_at").ValueKind != JsonValueKind.Null)
            {
                Invalid();
            }
            // The early return skips the terminal checks below, so started_at stays optional for
            // every status.
            return;
        }
        // Any status other than the six named ones throws here, before completed_at is required.
        if (status is not ("completed" or "failed" or "cancelled" or "conflict"))
        {
            Invalid();
        }
        // Terminal statuses need a parsable completed_at, whereas the nullable check above let
        // null through.
        Date(value, "completed_at");
        if (status == "completed")
        {
            if (error.ValueKind != JsonValueKind.Null) Invalid();
            Fields(
                result,
                "kind",
                "message",
                "assumptions",
                "questions",
                "content_revision",
                "layout_revision",
                "changed_node_ids",
                "removed_node_ids",
                "changed_edge_ids",
                "removed_edge_ids",
                "document_url");
            string kind = Text(result, "kind");
            if (kind is not ("graph_updated" or "explanation" or "clarification")) Invalid();
            NonEmpty(result, "message", "document_url");
            Positive(result, "content_revision", "layout_revision");
            foreach (string field in new[] { "assumptions", "questions", "changed_node_ids", "removed_node_ids", "changed_edge_ids", "removed_edge_ids" })
            {
                Strings(result, field);
            }
            // changed_sections is optional, but when present it must be an array of strings like
            // the six required lists above.
            if (result.TryGetProperty("changed_sections", out _))
            {
                Strings(result, "changed_sections");
            }
        }
        else
        {
            if (result.ValueKind != JsonValueKind.Null) Invalid();
            // For failed, cancelled and conflict, the error must carry a non-blank code and
            // message plus a boolean retryable flag.
            Fields(error, "code", "message", "retryable");
            NonEmpty(error, "code", "message");
            Boolean(error, "retryable");
        }
    }

    /// <summary>
    /// Reads one progress event without throwing. A missing property, a wrong kind, or a negative
    /// or non-integer sequence yields null, so a sequence of -1 or a phase given as a number
    /// returns null. A built object is returned only if the shared contract rules accept it.
    /// </summary>
    internal static DesignGenerationProgress? ReadGenerationProgress(
        JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("sequence", out JsonElement sequenceValue)
            || sequenceValue.ValueKind != JsonValueKind.Number
            || !sequenceValue.TryGetInt64(out long sequence)
            || sequence < 0
            || !value.TryGetProperty("phase", out JsonElement phaseValue)
            || phaseValue.ValueKind != JsonValueKind.String
            || !value.TryGetProperty("preview_text", out JsonElement previewValue)
            || previewValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // The null-forgiving operators hold because both properties were just checked to be JSON
        // strings.
        var progress = new DesignGenerationProgress
        {
            Sequence = sequence,
            Phase = phaseValue.GetString()!,
            PreviewText = previewValue.GetString()!
        };
        return IsValidGenerationProgress(progress) ? progress : null;
    }

    internal static bool IsValidGenerationProgress(
        DesignGenerationProgress progress)
    {
        return DesignContractRules.IsValidGenerationProgress(progress);
    }

    /// <summary>
    /// Validates the capabilities payload. schema_version must be 1, and the nineteen limits in
    /// required must all be present as non-negative integers. The nine detail limits are checked
    /// only when present. features, if present, must be an object whose three known flags are
    /// booleans when they appear.
    /// </summary>
    public static void Capabilities(JsonElement value)
    {
        Fields(value, "schema_version", "node_types", "edge_types", "limits", "access");
        if (Integer(value, "schema_version") != 1) Invalid();
        Strings(value, "node_types");
        Strings(value, "edge_types");
        JsonElement limits = value.GetProperty("limits");
        string[] required = new[] { "max_nodes", "max_edges", "max_operations", "max_group_depth", "max_title_chars", "max_requirements_chars", "max_constraints", "max_constraint_chars", "max_decisions", "max_decision_chars", "max_label_chars", "max_description_chars", "max_technology_chars", "max_message_chars", "max_attachments", "max_selected_nodes", "max_body_bytes", "coordinate_abs_max", "max_semantic_rebases" };
        Fields(limits, required);
        // Zero is allowed for every limit and only negatives throw, so max_nodes of 0 passes.
        foreach (string name in required) if (Integer(limits, name) < 0) Invalid();
        foreach (string name in new[] { "max_tables", "max_columns_per_table", "max_indexes_per_table", "max_table_relations", "max_endpoints", "max_endpoint_fields", "max_endpoint_responses", "max_load_estimates", "max_detail_text_chars" })
        {
            if (limits.TryGetProperty(name, out _) && Integer(limits, name) < 0) Invalid();
        }
        if (value.TryGetProperty("features", out JsonElement features))
        {
            // Called with no names, Fields only checks that features is a JSON object.
            Fields(features);
            foreach (string name in new[] { "data_model", "api_contracts", "capacity_estimates" })
            {
                if (features.TryGetProperty(name, out _)) Boolean(features, name);
            }
        }
        JsonElement access = value.GetProperty("access");
        // reason may be null, and each of the four free-request counters is checked on its own for
        // being non-negative.
        Fields(access, "can_generate", "reason", "has_active_subscription", "free_requests_limit", "free_requests_used", "free_requests_reserved", "free_requests_remaining");
        Boolean(access, "can_generate");
        Boolean(access, "has_active_subscription");
        NullableText(access, "reason");
        foreach (string name in new[] { "free_requests_limit", "free_requests_used", "free_requests_reserved", "free_requests_remaining" })
        {
            if (Integer(access, name) < 0) Invalid();
        }
    }

    /// <summary>
    /// Validates a revision entry; when requireContent is false, a content property is neither
    /// required nor inspected.
    /// </summary>
    public static void Revision(JsonElement value, bool requireContent)
    {
        Fields(value, "content_revision", "source", "generation_id", "restored_from_revision", "created_at");
        Positive(value, "content_revision");
        string source = Text(value, "source");
        if (source is not ("initial" or "manual" or "ai" or "restore")) Invalid();
        NullableText(value, "generation_id");
        // restored_from_revision is either null or an integer of at least 1, so zero throws.
        if (value.GetProperty("restored_from_revision").ValueKind != JsonValueKind.Null)
        {
            Positive(value, "restored_from_revision");
        }
        Date(value, "created_at");
        if (requireContent)
        {
            Fields(value, "content");
            Content(value.GetProperty("content"));
        }
    }

    /// <summary>
    /// Validates a restore result: document_id must be non-blank and all three revision numbers
    /// must be at least 1.
    /// </summary>
    public static void Restore(JsonElement value)
    {
        Fields(value, "document_id", "restored_from_revision", "content_revision", "layout_revision");
        NonEmpty(value, "document_id");
        Positive(value, "restored_from_revision", "content_revision", "layout_revision");
    }

    /// <summary>
    /// Validates a paginated wrapper in which data must be an array, though its items are not
    /// inspected here.
    /// </summary>
    public static void Page(JsonElement value)
    {
        Fields(value, "data", "links", "meta");
        Array(value, "data");
        Fields(value.GetProperty("links"), "next");
        NullableText(value.GetProperty("links"), "next");
        JsonElement meta = value.GetProperty("meta");
        Fields(meta, "current_page", "last_page", "per_page", "total");
        // current_page, last_page and per_page start at 1, while total may be 0 for an empty
        // result.
        Positive(meta, "current_page", "last_page", "per_page");
        if (Integer(meta, "total") < 0) Invalid();
    }

    /// <summary>
    /// Requires value to be a JSON object that has every named property. Extra properties are
    /// ignored, and a property present with value null still counts as present.
    /// </summary>
    private static void Fields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object || names.Any(name => !value.TryGetProperty(name, out _))) Invalid();
    }

    private static string Text(JsonElement value, string name)
    {
        JsonElement item = value.GetProperty(name);
        if (item.ValueKind != JsonValueKind.String) Invalid();
        return item.GetString()!;
    }

    private static void NonEmpty(JsonElement value, params string[] names)
    {
        // IsNullOrWhiteSpace rejects empty and whitespace-only strings, so "  " throws while "a"
        // passes; Text has already thrown for a non-string.
        foreach (string name in names) if (string.IsNullOrWhiteSpace(Text(value, name))) Invalid();
    }

    private static void NullableText(JsonElement value, params string[] names)
    {
        // A null value is skipped, and any other value must be a string or Text throws.
        foreach (string name in names) if (value.GetProperty(name).ValueKind != JsonValueKind.Null) Text(value, name);
    }

    /// <summary>
    /// Accepts only JSON numbers that fit a 64-bit integer; fractions and out-of-range values throw
    /// the protocol error directly.
    /// </summary>
    private static long Integer(JsonElement value, string name)
    {
        JsonElement item = value.GetProperty(name);
        if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out long result)) throw SystemDesignApi.ProtocolError();
        return result;
    }

    private static void Positive(JsonElement value, params string[] names)
    {
        foreach (string name in names) if (Integer(value, name) < 1) Invalid();
    }

    /// <summary>
    /// Returns a lazy enumerator, so items are checked only as the caller iterates.
    /// </summary>
    private static JsonElement.ArrayEnumerator Array(JsonElement value, string name)
    {
        if (value.GetProperty(name).ValueKind != JsonValueKind.Array) Invalid();
        return value.GetProperty(name).EnumerateArray();
    }

    /// <summary>
    /// An absent key yields an empty array and a non-array value throws; copying the items gives
    /// both cases the same array type.
    /// </summary>
    private static JsonElement[] OptionalArray(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out _)) return [];
        return [.. Array(value, name)];
    }

    private static void Number(JsonElement value, string name)
    {
        JsonElement item = value.GetProperty(name);
        if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out double result) || !double.IsFinite(result))
        {
            Invalid();
        }
    }

    private static void Strings(JsonElement value, string name)
    {
        foreach (JsonElement item in Array(value, name)) if (item.ValueKind != JsonValueKind.String) Invalid();
    }

    private static void Boolean(JsonElement value, string name)
    {
        var kind = value.GetProperty(name).ValueKind;
        if (kind is not (JsonValueKind.True or JsonValueKind.False)) Invalid();
    }

    /// <summary>
    /// With nullable set, JSON null passes; otherwise the value must be a string that
    /// TryGetDateTimeOffset can parse.
    /// </summary>
    private static void Date(JsonElement value, string name, bool nullable = false)
    {
        JsonElement item = value.GetProperty(name);
        if (nullable && item.ValueKind == JsonValueKind.Null) return;
        if (item.ValueKind != JsonValueKind.String || !item.TryGetDateTimeOffset(out _)) Invalid();
    }

    /// <summary>
    /// Every failed check ends here, so validation stops at the first problem.
    /// </summary>
    private static void Invalid() => throw SystemDesignApi.ProtocolError();
}
