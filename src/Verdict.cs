/*
 * Three verdict values, Vanilla, Busy and Released, fixed at 0, 1 and 2.
 */
namespace TheDeadRemain;

internal enum Verdict
{
    Vanilla = 0,
    Busy = 1,
    Released = 2
}
