/*
 * Turns the launch arguments after the program path into an ActivationRequest. Arguments that name
 * existing files become full paths, and the first argument that parses as an absolute URI, without
 * being a fully qualified path, becomes the URI. The kind is File if any file is found, otherwise
 * Uri, otherwise Launch.
 */
namespace Ixvidor.Ipc;

/// <summary>
/// Contains the command-line activation data captured by a primary application instance.
/// </summary>
/// <param name="Kind">The kind of work represented by the activation.</param>
/// <param name="Arguments">The command-line arguments after the program path.</param>
/// <param name="FilePaths">Existing file paths recognized from the activation arguments.</param>
/// <param name="Uri">A non-file activation URI, if one is present.</param>
public sealed record ActivationRequest(
    ActivationKind Kind,
    string[] Arguments,
    string[] FilePaths,
    Uri? Uri)
{
    /// <summary>
    /// Creates an activation request from the current process's command-line arguments.
    /// </summary>
    public static ActivationRequest FromCurrentProcess()
        => FromArguments(Environment.GetCommandLineArgs().Skip(1).ToArray());

    /// <summary>
    /// Creates an activation request from command-line arguments.
    /// </summary>
    /// <param name="arguments">The command-line arguments after the program path.</param>
    public static ActivationRequest FromArguments(string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // ToArray copies the array, so the record does not share the caller's array.
        var args = arguments.ToArray();
        var files = new List<string>();
        Uri? uri = null;

        // The file test comes first, so an argument naming an existing file is never taken as the
        // URI. Fully qualified paths are skipped because a path like C:\x would otherwise parse as
        // an absolute file URI.
        foreach (var argument in args)
        {
            if (File.Exists(argument))
            {
                files.Add(Path.GetFullPath(argument));
            }
            else if (uri is null
                     && !Path.IsPathFullyQualified(argument)
                     && Uri.TryCreate(argument, UriKind.Absolute, out var activationUri))
            {
                uri = activationUri;
            }
        }

        var kind = files.Count > 0
            ? ActivationKind.File
            : uri is not null ? ActivationKind.Uri : ActivationKind.Launch;
        return new ActivationRequest(kind, args, files.ToArray(), uri);
    }
}
