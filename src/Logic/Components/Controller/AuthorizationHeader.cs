/*
 * Data holder for the HTTP Authorization header value sent to the Controller.
 */
using System.Text.Json.Serialization;
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Logic.Components.Controller;

public class AuthorizationHeader
{
    public string Authorization { get; set; }  
}
