/*
 * Checks a profile link by parsing it and discarding the result. It returns true when
 * ProfileLink.Parse succeeds and false on a FormatException, and any other exception reaches the
 * caller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Links;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        try
        {
            ProfileLink.Parse(Contract.Url);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
