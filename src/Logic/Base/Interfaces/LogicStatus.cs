/*
 * Two values; Idle is the default, being the zero value.
 */
namespace Shared.Client.Logic.Base.Interfaces;

public enum LogicStatus
{
    Idle,
    Working
}
