/*
 * Command-line entry point that routes "license" subcommands to the license service and
 * "inspect"/"clean" to a media service, printing results as indented camelCase JSON and mapping
 * outcomes to exit codes. Media commands run only after the license service confirms an active
 * license. Clean parses category flags, cleans into a result, requires its verification to pass,
 * exports it to the destination and always discards the result afterwards. Ctrl+C cancels one
 * shared token, and every failure is turned into a one-line stderr message and a nonzero code.
 */
using MetaClean.Core;
using MetaClean.Licensing;
using System.Text.Json;
using System.Text.Json.Serialization;

static class Program
{
    const string Usage = "Usage: MetaClean.Cli inspect FILE | MetaClean.Cli clean FILE --output DEST [--privacy|--all|category flags] | MetaClean.Cli license status|refresh|activate KEY";

    static readonly JsonSerializerOptions Json = CreateJson();

    /// <summary>
    /// Enums are written as camelCase strings; the true argument still lets integer values through
    /// when reading.
    /// </summary>
    static JsonSerializerOptions CreateJson() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Length == 0 || args[0] is "help" or "--help" or "-h")
            {
                Console.WriteLine(Usage);
                // A bare invocation is a usage error (2), while an explicit help request succeeds
                // (0).
                return args.Length == 0 ? 2 : 0;
            }

            // On Windows a named mutex is opened without taking ownership and held until Main
            // returns; elsewhere the variable is null.
            using var singleInstance = OperatingSystem.IsWindows() ? new Mutex(false, "Local\\MetaClean.Running") : null;
            using var cancellation = new CancellationTokenSource();
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Keeping the process alive lets the cancelled token unwind normally, so the
                // finally block below still discards a clean result.
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            var token = cancellation.Token;

            var licenseService = LicenseService.CreateDefault();
            if (args[0] == "license")
                return await LicenseCommand(licenseService, args, token);

            if (args[0] is not ("inspect" or "clean"))
                throw new ArgumentException(Usage);

            // Reached only once the command name is valid, so misspelled commands fail without any
            // license call.
            await licenseService.RequireActiveAsync(token);
            IMediaService service = new MediaService(null, null, null);
            if (args[0] == "inspect")
            {
                if (args.Length != 2) throw new ArgumentException(Usage);
                Console.WriteLine(JsonSerializer.Serialize(await service.InspectAsync(args[1], token), Json));
                return 0;
            }

            // Expected layout is clean FILE --output DEST followed by flags; for "clean a.jpg
            // --output b.jpg --exif --xmp" the flags parsed are --exif and --xmp.
            if (args.Length < 4 || args[2] != "--output") throw new ArgumentException(Usage);
            var options = Options(args.Skip(4));
            if (!options.HasSelections) throw new ArgumentException("Choose at least one cleaning category.");

            VerifiedCleanResult? result = null;
            try
            {
                result = await service.CleanAsync(args[1], options, null, token);
                // A result that fails verification is never exported; the exception becomes exit
                // code 1.
                if (result.Verification.Status != VerificationStatus.Passed)
                    throw new MetadataException(result.Verification.Message);
                await service.ExportAsync(result, args[3], token);
                Console.WriteLine(JsonSerializer.Serialize(result.Verification, Json));
                return 0;
            }
            finally
            {
                // Null when CleanAsync threw, since nothing was created to discard.
                if (result is not null)
                    await service.DiscardAsync(result);
            }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("metaclean: canceled");
            // 130 follows the shell convention for an interrupt (128 + SIGINT 2).
            return 130;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("metaclean: " + ex.Message);
            return 1;
        }
    }

    static async Task<int> LicenseCommand(LicenseService service, string[] args, CancellationToken token)
    {
        if (args.Length < 2) throw new ArgumentException(Usage);
        // Each subcommand demands an exact argument count, so extra words fall to the usage error.
        var state = args[1] switch
        {
            "status" when args.Length == 2 => await service.StatusAsync(token),
            "refresh" when args.Length == 2 => await service.RefreshIfNeededAsync(true, token),
            "activate" when args.Length == 3 => await service.ActivateAsync(args[2], token),
            _ => throw new ArgumentException(Usage)
        };
        // Only these five state fields are printed, named in camelCase by the shared options.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            state.IsActive,
            state.IsTrial,
            state.DisplayMessage,
            state.LicenseId,
            state.ExpiresAt
        }, Json));
        // An inactive license yields 1 even when the query itself succeeded.
        return state.IsActive ? 0 : 1;
    }

    static CleaningOptions Options(IEnumerable<string> input)
    {
        var values = input.ToArray();
        // Ordinal comparison makes flags case-sensitive, so "--EXIF" is reported as unknown.
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "--all", "--privacy", "--credentials", "--personal", "--location", "--device",
            "--descriptive", "--timestamps", "--editing", "--custom", "--exif", "--xmp", "--iptc",
            "--quicktime", "--software"
        };
        var unknown = values.Where(x => !allowed.Contains(x)).ToArray();
        if (unknown.Length > 0) throw new ArgumentException("Unknown option(s): " + string.Join(", ", unknown));

        var set = values.ToHashSet(StringComparer.Ordinal);
        // Presets must stand alone; since duplicates collapse in the set, "--all --all" is still
        // accepted.
        if (set.Contains("--all") || set.Contains("--privacy"))
        {
            if (set.Count > 1)
                throw new ArgumentException("Preset options cannot be combined with other cleaning options");
        }

        if (set.Contains("--all")) return CleaningOptions.All;
        if (set.Contains("--privacy")) return CleaningOptions.Privacy;

        // "--personal" sets RemovePrivacy, which is separate from the "--privacy" preset.
        return new CleaningOptions
        {
            RemoveCredentials = set.Contains("--credentials"),
            RemovePrivacy = set.Contains("--personal"),
            RemoveLocation = set.Contains("--location"),
            RemoveDevice = set.Contains("--device"),
            RemoveDescriptive = set.Contains("--descriptive"),
            RemoveTimestamps = set.Contains("--timestamps"),
            RemoveEditing = set.Contains("--editing"),
            RemoveCustom = set.Contains("--custom"),
            RemoveEXIF = set.Contains("--exif"),
            RemoveXMP = set.Contains("--xmp"),
            RemoveIPTC = set.Contains("--iptc"),
            RemoveQuickTime = set.Contains("--quicktime"),
            RemoveSoftware = set.Contains("--software")
        };
    }
}
