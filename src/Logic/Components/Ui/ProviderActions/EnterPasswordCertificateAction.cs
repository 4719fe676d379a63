/*
 * Prompts for a certificate password and stores a parameterless SignedData factory for callers to
 * run. remedyProperties must be non-null, since its DisplayName is passed to the base constructor
 * as the source.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    public Func<SignedData> CreateSignedDataFunction { get; }

    public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        Func<SignedData> createSignedDataFunction) : base(id, message, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public override string Type => "enterPasswordCertificate";
}
