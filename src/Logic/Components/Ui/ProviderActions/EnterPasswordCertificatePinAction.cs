/*
 * Prompts for a certificate PIN and stores a factory that maps a string to SignedData. The class
 * never invokes the factory itself, and the Pin property is kept separately from it.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    public Func<string,SignedData> CreateSignedDataFunction { get; }

    /// <summary>
    /// remedyProperties must be non-null: its DisplayName is read for the base call before the body
    /// runs.
    /// </summary>
    public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        Func<string, SignedData> createSignedDataFunction) : base(id, message, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public string Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
