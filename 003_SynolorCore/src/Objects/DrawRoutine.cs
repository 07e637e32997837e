/*
 * Enumerates five draw routines, numbered 0 to 4 in declaration order.
 */
namespace Synolor.Core.Objects;

public enum DrawRoutine
{
    B5AE,
    B5C7,
    B37C,
    B3E0,
    B034
}
