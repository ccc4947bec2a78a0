/*
 * Command priorities are ascending integers, from Low at 0 to Critical at 3.
 */
namespace Common.Models;

public static class CommandPriority
{
    public const int Low = 0;
    public const int Normal = 1;
    public const int High = 2;
    public const int Critical = 3;
}
