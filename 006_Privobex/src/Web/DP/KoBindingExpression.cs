/*
 * Carries a Knockout binding expression, or a .NET value turned into script text, for the `params`
 * attribute of the dp components. The non-generic type holds only text. Format picks a script form
 * for any value by its type. The generic type holds either a raw expression or a literal T and
 * formats the literal on demand.
 */
using System;

namespace Privobex.Web.DP
{
    public struct KoBindingExpression
    {
        private string bindingExpression;

        /// <summary>
        /// The text is stored as given, so `new KoBindingExpression("Name")` refers to the view
        /// model's `Name`.
        /// </summary>
        public KoBindingExpression(string bindingExpression)
        {
            this.bindingExpression = bindingExpression;
        }

        public static implicit operator string(KoBindingExpression value) => value.bindingExpression;
        /// <summary>
        /// Unlike the constructor, assigning a string encodes it as a quoted script literal, with
        /// null becoming `""`. For example, `"Name"` becomes the string `"Name"`, not a binding.
        /// </summary>
        public static implicit operator KoBindingExpression(string value) => new KoBindingExpression { bindingExpression = System.Web.HttpUtility.JavaScriptStringEncode(value ?? "", true) };

        public override string ToString() => this.bindingExpression;

        /// <summary>
        /// Returns null for null, and an existing expression's text unchanged. Otherwise the value
        /// is formatted by its type.
        /// </summary>
        public static string Format(object val)
        {
            if (val == null)
                return null;
            if (val is KoBindingExpression)
                return ((KoBindingExpression)val).bindingExpression;

            var type = val.GetType();
            var undertype = Nullable.GetUnderlyingType(type);
            if (undertype != null)
                type = undertype;
            // These numeric types are written bare through ToString.
            if (type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(decimal))
                return val.ToString();
            if (type == typeof(bool) || type == typeof(Data.YNIndicator))
                return (val is bool ? (bool)val : (bool)(Data.YNIndicator)val) ? "true" : "false";
            // Enums are sent as their integer value, so 2 for the third member of a default enum.
            // This cast needs an int underlying type.
            if (type.IsEnum)
                return ((int)val).ToString();

            // Any other value type, and strings, become quoted, script-encoded strings of their
            // ToString text. Everything else is serialized as JSON.
            if (type == typeof(string) || val.GetType().IsValueType)
                return System.Web.HttpUtility.JavaScriptStringEncode(val?.ToString() ?? "", true);

            return PrivobexLib.Util.JavaScript.ToJson(val);
        }
    }

    /// <summary>
    /// Assigning a string stores it raw as a binding. Assigning a T stores it as a literal, which
    /// is formatted only when the value is read as a string.
    /// </summary>
    public struct KoBindingExpression<T>
    {
        private string bindingExpression;
        private T literalValue;

        public static implicit operator string(KoBindingExpression<T> value) => value.ToString();
        public static implicit operator KoBindingExpression<T>(string value) => new KoBindingExpression<T> { bindingExpression = value };

        public static implicit operator T(KoBindingExpression<T> value) => value.literalValue;
        public static implicit operator KoBindingExpression<T>(T value) => new KoBindingExpression<T> { literalValue = value };

        public override string ToString()
        {
            // A non-blank expression wins. Otherwise the literal goes through Format: for example,
            // `"selectedTags"` stays as is and `DpStatusType.Success` becomes its integer. An
            // unset instance formats default(T).
            return !string.IsNullOrWhiteSpace(this.bindingExpression) ? this.bindingExpression : KoBindingExpression.Format(this.literalValue);
        }
    }
}
