/*
 * Shows and edits the public static properties of OtterConfig and of its nested types, found by
 * reflection, in a client-side editor. CreateChildControls gathers the settings through
 * GetAllSettings, sorts them by scope and then property name, turns each into a ConfigSettingData
 * model and hands the list to the AdvancedSettingsPage.Init script entry point. It also passes the
 * administration overview URL and the Ajax URL of ChangeSetting to that entry point. ChangeSetting
 * finds a setting again by its dotted name and assigns the new value through ConfigSetting, which
 * converts it to the property's type before setting the static property.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Privobex.Extensions;
using Privobex.Licensing;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration;

[PageTitle("Advanced Settings")]
[CanonicalUrl("/administration/all-settings")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[LicenseNotRequired]
internal sealed class AllSettingsPage : OtterSimplePage
{
    /// <summary>
    /// Chosen per setting by ConfigSetting.ControlType and sent to the client as its name string.
    /// </summary>
    private enum GeneratedControlType
    {
        Text,
        Array,
        Number,
        Checkbox,
        Password
    }

    /// <summary>
    /// Wraps one static property together with the dotted scope of the nested type it was found in.
    /// </summary>
    private sealed class ConfigSetting
    {
        public ConfigSetting(string scope, PropertyInfo property)
        {
            this.Scope = scope;
            this.Property = property;
        }

        public ConfigSettingData ToModel() => new()
        {
            ControlType = this.ControlType.ToString(),
            Description = this.Description,
            Name = this.Name,
            PropertyName = this.Property.Name,
            Value = this.Value
        };

        /// <summary>
        /// For a property Host found under scope "Proxy" this gives "Proxy.Host"; top-level
        /// properties have a null scope, so their name starts with a bare dot. ChangeSetting
        /// matches against this value case-insensitively.
        /// </summary>
        public string Name => this.Scope + "." + this.Property.Name;
        public string? Description => this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;
        public string Scope { get; }
        public PropertyInfo Property { get; }
        public Type Type => this.Property.PropertyType;
        public string TypeName => this.Type.Name;
        public GeneratedControlType ControlType
        {
            get
            {
                // The name check comes first, so a property called Password gets a password
                // control whatever its type.
                if (this.Property.Name.Equals("password", StringComparison.OrdinalIgnoreCase))
                    return GeneratedControlType.Password;
                else
                {
                    var type = this.Type;
                    if (type.IsArray)
                        return GeneratedControlType.Array;
                    else if (type == typeof(bool))
                        return GeneratedControlType.Checkbox;
                    else if (IsNumeric(type))
                        return GeneratedControlType.Number;

                    return GeneratedControlType.Text;
                }
            }
        }
        public object? Value
        {
            // Both accessors pass null as the target because every wrapped property is static.
            get => this.Property.GetValue(null);
            set => this.Property.SetValue(null, ConvertType(value, this.Type));
        }

        /// <summary>
        /// A value already of the target type is returned as is; anything else goes through its
        /// string form. For an array type the text is split on line breaks and each line is
        /// converted to the element type, so "a\r\nb" for string[] gives two elements and a
        /// trailing newline adds an empty one. Text that does not parse makes the Parse call throw,
        /// so the property is left unchanged. Types not listed fall through as the string itself.
        /// </summary>
        private static object ConvertType(object? obj, Type target)
        {
            if (obj?.GetType() == target)
                return obj;

            var value = obj?.ToString();

            if (target.IsArray)
            {
                var elementType = target.GetElementType()!;
                var lines = Regex.Split(value!, @"\r?\n");
                var array = Array.CreateInstance(elementType, lines.Length);
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(ConvertType(lines[i], elementType), i);
                return array;
            }

            // A nullable target recurses with the original object, so "5" for int? is converted as
            // int and gives 5.
            var underlying = Nullable.GetUnderlyingType(target);
            if (underlying != null)
                return ConvertType(obj, underlying);

            if (target == typeof(bool))
                return bool.Parse(value!);
            if (target == typeof(int))
                return int.Parse(value!);
            if (target == typeof(long))
                return long.Parse(value!);
            if (target == typeof(decimal))
                return decimal.Parse(value!);
            if (target == typeof(double))
                return double.Parse(value!);
            if (target == typeof(byte))
                return byte.Parse(value!);
            if (target == typeof(DateTime))
                return AH.ParseDate(value!);

            return value!;
        }
        private static bool IsNumeric(Type type) => new Type[] { typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(byte) }.Contains(type);
    }

    /// <summary>
    /// The shape serialized to the client editor; ControlType carries the enum name as text.
    /// </summary>
    [DebuggerDisplay("{Name} = {Value}")]
    public sealed class ConfigSettingData
    {
        public string? Name { get; set; }
        public string? PropertyName { get; set; }
        public string? Description { get; set; }
        public object? Value { get; set; }
        public string? ControlType { get; set; }
    }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AllSettingsPage>();

    protected override void CreateChildControls()
    {
        // Settings with a null scope, those directly on OtterConfig, sort ahead of the scoped
        // ones.
        var entries = GetAllSettings(typeof(OtterConfig), null).OrderBy(s => s.Scope).ThenBy(s => s.Property.Name).Select(s => s.ToModel()).ToList();

        var editor = new KnockoutContainer(this)
        {
            EntryPoint = "AdvancedSettingsPage.Init",
            InputArguments = (AdministrationOverviewPage.BuildUrl(), Ajax.GetUrl(ChangeSetting), entries),
        };

        this.MainContent.Add(editor);
    }

    /// <summary>
    /// Rebuilds the full settings list on each call and takes the first name that matches, ignoring
    /// case; an unknown name throws instead of returning false.
    /// </summary>
    [AjaxMethod]
    private static object ChangeSetting(string name, object? newValue)
    {
        var setting = GetAllSettings(typeof(OtterConfig), null).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (setting == null)
            throw new InvalidOperationException($"Setting {name} not found.");

        setting.Value = newValue;
        return true;
    }

    /// <summary>
    /// A lazy iterator that yields a type's own properties, skipping any marked Undisclosed, and
    /// then recurses into its nested types. Scopes extend with each level, so a type Inner nested
    /// in Proxy yields the scope "Proxy.Inner".
    /// </summary>
    private static IEnumerable<ConfigSetting> GetAllSettings(Type rootType, string? rootScope)
    {
        var properties = rootType.GetProperties(BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.Static | BindingFlags.Public).Where(p => !Attribute.IsDefined(p, typeof(UndisclosedAttribute)));
        foreach (var p in properties)
            yield return new ConfigSetting(rootScope, p);
        foreach (var nestedType in rootType.GetNestedTypes())
        {
            var scope = nestedType.Name;
            if (!string.IsNullOrEmpty(rootScope))
                scope = rootScope + "." + scope;

            foreach (var child in GetAllSettings(nestedType, scope))
                yield return child;
        }
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/administration/allsettingspage.cs.js"));
        // The dark-mode stylesheet is added after the base one.
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/allsettingspage.cs.darkmode.css"));
        }
    }
}
