/*
 * Runs c2patool on a file and turns its JSON report into a CredentialReport. InspectAsync writes a
 * temporary settings file, passes every C2PA-prefixed environment variable name to the runner
 * mapped to null, and turns the tool's no-claim error into an Absent result. Otherwise it hands
 * standard output to Parse. Parse counts the manifests, maps validation_state to a status and
 * picks the active manifest. It then gathers the claim generator, the validation failures and
 * every action and digitalSourceType string found at any depth inside that manifest.
 */
using System.Text.Json;

namespace MetaClean.Core;

public sealed class C2paToolService(string executable, IProcessRunner runner)
{
    public async Task<CredentialReport> InspectAsync(string path, CancellationToken ct)
    {
        // The GUID gives each call its own settings file name, and the finally block deletes it
        // after the run.
        var settings = Path.Combine(Path.GetTempPath(), $"metaclean-c2pa-{Guid.NewGuid():N}.json");
        // Disables certificate-status and remote-manifest fetches
        // while keeping local hash-binding verification intact.
        await File.WriteAllTextAsync(
            settings, "{\"verify\":{\"remote_manifest_fetch\":false,\"ocsp_fetch\":false}}",
            new System.Text.UTF8Encoding(false), ct);
        // The settings file is deleted whatever the outcome; only an IOException from the delete
        // is swallowed, so other errors there still propagate.
        try
        {
            var environment = Environment.GetEnvironmentVariables().Keys.Cast<string>()
                .Where(k => k.StartsWith("C2PA", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(k => k, _ => (string?)null);
            var result = await runner.RunAsync(executable, [path, "--settings", settings], ToolTimeouts.Credentials(path), ct,
                environment);
            // Exit code 1 with exactly this trimmed message means the file has no claim, reported
            // as Absent with a zero count and no raw JSON; any other nonzero exit becomes a
            // MetadataException carrying the tool's error text.
            if (result.ExitCode == 1 && result.ErrorText.Trim() == "Error: No claim found")
                return new(CredentialStatus.Absent, 0, null, null, null, null, null, null, null);
            if (result.ExitCode != 0)
                throw new MetadataException($"c2patool failed: {result.ErrorText.Trim()}");
            return Parse(result.StandardOutput);
        }
        finally { try { File.Delete(settings); } catch (IOException) { } }
    }

    /// C2patool v1 report schema: active manifest, manifest store, validation status.
    public static CredentialReport Parse(byte[] data)
    {
        try
        {
            // JsonExceptions raised here are rethrown as MetadataException by the catch at the
            // end.
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // A report without a manifests object is treated as malformed, not as absent.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("manifests", out var manifests) ||
                manifests.ValueKind != JsonValueKind.Object)
                throw new MetadataException("c2patool JSON lacks manifests");
            var count = manifests.EnumerateObject().Count();
            // The raw JSON text is kept in every parsed result, unlike the no-claim path in
            // InspectAsync, which stores null.
            var raw = System.Text.Encoding.UTF8.GetString(data);
            if (count == 0)
                return new(CredentialStatus.Absent, 0, null, null, null, null, null, null, raw);

            // Matching ignores case; a missing, non-string or unknown state counts as present but
            // unvalidated.
            var state = String(root, "validation_state")?.ToLowerInvariant();
            var status = state switch
            {
                "valid" => CredentialStatus.Valid,
                "invalid" => CredentialStatus.Invalid,
                _ => CredentialStatus.PresentUnvalidated,
            };
            var activeLabel = String(root, "active_manifest");
            // If active_manifest is missing or names no stored manifest, the first manifest in
            // document order is used; count is at least 1 here, so First cannot fail.
            var active = activeLabel is not null && manifests.TryGetProperty(activeLabel, out var found)
                ? found
                : manifests.EnumerateObject().First().Value;
            // Falls back to the name and version of the first claim_generator_info entry, joined
            // by a space with blank parts dropped; if both are absent, the result is an empty
            // string, not null.
            var claimGenerator = String(active, "claim_generator") ??
                (active.TryGetProperty("claim_generator_info", out var infos) &&
                 infos.ValueKind == JsonValueKind.Array && infos.GetArrayLength() > 0
                    ? string.Join(" ", new[] { String(infos[0], "name"), String(infos[0], "version") }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
                    : null);
            var failures = new List<string>();
            // Each status object adds its explanation, or its code when there is no explanation
            // string; entries with neither are skipped.
            if (root.TryGetProperty("validation_status", out var validations) &&
                validations.ValueKind == JsonValueKind.Array)
                foreach (var item in validations.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object &&
                        (String(item, "explanation") ?? String(item, "code")) is { } failure)
                        failures.Add(failure);
            var actions = new List<string>(); var sourceTypes = new List<string>();
            Collect(active, "action", actions); Collect(active, "digitalSourceType", sourceTypes);
            return new(status, count, activeLabel, claimGenerator, actions.ToArray(),
                sourceTypes.ToArray(), failures.ToArray(), [], raw);
        }
        catch (JsonException error) { throw new MetadataException("Malformed c2patool JSON", error); }
    }

    /// <summary>
    /// Returns null instead of throwing when obj is not an object, the key is absent or the value
    /// is not a string, so lookups can be chained with ??.
    /// </summary>
    private static string? String(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Works depth-first: a matching string property is added before its value is searched, and
    /// values that are not strings are still searched, so matches nested at any depth are gathered
    /// in document order.
    /// </summary>
    private static void Collect(JsonElement node, string key, List<string> output)
    {
        if (node.ValueKind == JsonValueKind.Object)
            foreach (var property in node.EnumerateObject())
            {
                if (property.Name == key && property.Value.ValueKind == JsonValueKind.String)
                    output.Add(property.Value.GetString()!);
                Collect(property.Value, key, output);
            }
        else if (node.ValueKind == JsonValueKind.Array)
            foreach (var item in node.EnumerateArray()) Collect(item, key, output);
    }
}
