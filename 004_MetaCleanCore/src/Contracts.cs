/*
 * Declares two asynchronous contracts: one runs an external executable with arguments and a
 * timeout, the other fetches an update response from a URL.
 */
namespace MetaClean.Core;

public interface IProcessRunner
{
    /// <summary>
    /// The environment map and the standard-input bytes are optional and default to null.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken ct,
        IReadOnlyDictionary<string, string?>? environment = null,
        byte[]? input = null);
}

public interface IUpdateTransport
{
    Task<UpdateResponse> GetAsync(Uri url, CancellationToken cancellationToken);
}
