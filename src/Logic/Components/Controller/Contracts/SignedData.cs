/*
 * Data with its signature and a certificate, all as strings.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class SignedData
{
    public string Data { get; set; }
    public string Signature { get; set; }
    public string Certificate { get; set; }
}
