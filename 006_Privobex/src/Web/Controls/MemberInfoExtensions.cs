#nullable enable
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Web.Controls;

/// <summary>
/// The label and help text that an editor shows for a property: its [DisplayName] and [Description].
/// </summary>
public static class MemberInfoExtensions
{
    public static string? GetDisplayName(this MemberInfo member) => member.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

    public static string? GetDescription(this MemberInfo member) => member.GetCustomAttribute<DescriptionAttribute>()?.Description;
}
