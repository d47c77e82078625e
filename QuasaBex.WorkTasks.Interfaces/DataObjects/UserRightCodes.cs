/*
 * Bit-flag rights that combine with |; the value 1 is unused, so FillForms | Queue is 10.
 */
using System;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [Flags]
    public enum UserRightCodes
    {
        None = 0,
        FillForms = 2,
        WorkItems = 4,
        Queue = 8
    }
}
