/*
 * Starting an update returns a bool and hands an ErrorMessage out.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
}
