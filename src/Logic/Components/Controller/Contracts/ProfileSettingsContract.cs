/*
 * Profile settings from the Controller: the profile links, whether an admin controls them, and
 * Force. ToString counts the links and treats a null list as zero.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ProfileSettingsContract
{
    /// <summary>
    /// The profile links the Controller configures.
    /// </summary>
    public List<string> Profiles { get; set; } = [];
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }

    public override string ToString() => $"Profiles: {Profiles?.Count ?? 0}, ControlledByAdmin: {ControlledByAdmin}, Force: {Force}";
}
