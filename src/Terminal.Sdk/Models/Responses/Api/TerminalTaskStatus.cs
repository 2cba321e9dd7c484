/*
 * Task states whose underlying values follow declaration order: InProcess 0, Success 1, Failed 2.
 * Reordering the members changes those values.
 */
namespace Terminal.Sdk.Models;

public enum TerminalTaskStatus
{
    InProcess,

    Success,

    Failed
}
