/*
 * Declares two password prompts built from remedy properties. One is for credentials and keeps the
 * entered password; the other is for an external source and carries a name. Both pass the remedy
 * display name to the base as the source.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    
    public string Password {get; set; }

    /// <summary>
    /// remedyProperties must be non-null, since its DisplayName is read in the base constructor
    /// call before RemedyProperties is assigned.
    /// </summary>
    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
    }

    public override string ToString()
    {
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password}";
    }

    public override string Type => "enterPasswordCredentials";
}

public class EnterPasswordExternalAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }

    /// <summary>
    /// Same precondition: a null remedyProperties fails in the base call. The name is stored as
    /// given.
    /// </summary>
    public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string groupId, string name)
        : base(id, message, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    public override string Type => "enterPasswordExternal";
}
