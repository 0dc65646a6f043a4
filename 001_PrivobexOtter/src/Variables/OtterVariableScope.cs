/*
 * Variable scope flags; Global is 0, and Environment | Server combines to 9.
 */
using System;

namespace Privobex.Otter.Variables
{
    [Flags]
    public enum OtterVariableScope
    {
        Global = 0,
        Environment = 1,
        ServerRole = 1 << 1,
        Server = 1 << 3,
        Inherited = 1 << 4
    }
}
