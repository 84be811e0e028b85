/*
 * Stand-in for the Confio settings library, which no registry serves: only the members that
 * Ixvidor.Ipc uses.
 */
namespace Confio;

/// <summary>
/// Names the configuration section that a settings type is bound to.
/// </summary>
/// <param name="name">The section name.</param>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute(string name) : Attribute
{
    /// <summary>
    /// Gets the section name.
    /// </summary>
    public string Name { get; } = name;
}

/// <summary>
/// Marks a source-generated JSON context whose serializable types are settings.
/// </summary>
public interface ISettingsContext;
