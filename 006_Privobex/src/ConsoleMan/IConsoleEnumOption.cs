using System;

namespace ConsoleMan;

/// <summary>
/// An option whose value must be one of the names of <typeparamref name="TEnum"/> (in any case).
/// </summary>
public interface IConsoleEnumOption<TEnum> : IConsoleOption where TEnum : struct, Enum
{
}
