/*
 * Names the kinds of work that an activation carries: a plain launch, files to open, or a URI.
 */
namespace Ixvidor.Ipc;

/// <summary>
/// Describes the kind of work represented by an activation.
/// </summary>
public enum ActivationKind
{
    /// <summary>
    /// A launch with no recognized file or URI.
    /// </summary>
    Launch,

    /// <summary>
    /// A launch with one or more existing files.
    /// </summary>
    File,

    /// <summary>
    /// A launch with an activation URI.
    /// </summary>
    Uri,
}
