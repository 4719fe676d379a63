/*
 * Handler type of UpdateStateChanged, which passes an UpdateClientResult to listeners.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void UpdateStateChangedDelegate(UpdateClientResult result);
}
