/*
 * Builds, once on first use, a case-insensitive catalogue of callable API methods. Each
 * non-internal row returned by __GetStoredProcInfo is paired with the public static DB method of
 * the same name. Each entry exposes the reflected parameters, flags which of them are listed as
 * output properties, and derives a return category from the method's return type. Invoke maps a
 * name-to-value dictionary onto the method's parameters and calls it statically.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.Otter.Data;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodInfo
    {
        /// <summary>
        /// Reading Methods forces allMethods, whose constructor calls read allDbMethods, so the DB
        /// reflection map is built first despite the declaration order. A failure in either factory
        /// is cached by Lazy and rethrown on later reads.
        /// </summary>
        private static Lazy<ReadOnlyDictionary<string, ApiMethodInfo>> allMethods = new Lazy<ReadOnlyDictionary<string, ApiMethodInfo>>(GetApiMethods);
        private static Lazy<ReadOnlyDictionary<string, MethodInfo>> allDbMethods = new Lazy<ReadOnlyDictionary<string, MethodInfo>>(GetDbMethods);

        private ApiMethodInfo(StoredProcInfo info)
        {
            this.Description = info.Description_Text;
            this.Remarks = info.Remarks_Text;
            // Throws KeyNotFoundException if a listed procedure has no matching non-obsolete
            // public static DB method, which fails the whole catalogue load.
            this.Method = allDbMethods.Value[info.StoredProc_Name];

            // A null CSV leaves every parameter not-out; otherwise names compare
            // case-insensitively. For example, "Count,,Total" marks parameters count and total as
            // out, and the empty entry is dropped.
            string[] outParams = info.OutputPropertyNames_Csv?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            this.Parameters = Array.AsReadOnly(
                this.Method.GetParameters()
                    .Select(p => new ApiMethodParameterInfo(p, outParams?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) ?? false))
                    .ToArray()
            );
        }

        public static ReadOnlyDictionary<string, ApiMethodInfo> Methods => allMethods.Value;
        public string Name => this.Method.Name;
        public string Description { get; }
        public string Remarks { get; }
        public MethodInfo Method { get; }
        /// <summary>
        /// Checks run in order and the first match decides: void is Void, exactly IList&lt;T&gt; is
        /// Table, a type nested in DB.Outputs is Set, one nested in Tables is Row, and anything
        /// else, such as int or List&lt;T&gt;, is OutParameter.
        /// </summary>
        public ApiMethodReturnType ReturnType
        {
            get
            {
                var type = this.Method.ReturnType;
                if (type == typeof(void))
                    return ApiMethodReturnType.Void;
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
                    return ApiMethodReturnType.Table;
                else if (type.IsNested && type.DeclaringType == typeof(DB.Outputs))
                    return ApiMethodReturnType.Set;
                else if (type.IsNested && type.DeclaringType == typeof(Tables))
                    return ApiMethodReturnType.Row;
                else
                    return ApiMethodReturnType.OutParameter;
            }
        }
        public ReadOnlyCollection<ApiMethodParameterInfo> Parameters { get; }

        /// <summary>
        /// Static call with a null target; a TargetInvocationException is unwrapped so callers see
        /// the exception the DB method itself threw.
        /// </summary>
        public object Invoke(IReadOnlyDictionary<string, object> args)
        {
            var parameters = this.MapArguments(args);
            try
            {
                return this.Method.Invoke(null, parameters);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Overloads share a name, so grouping keeps only the first of each in reflection order;
        /// obsolete methods are removed before grouping, so an obsolete overload never shadows a
        /// current one.
        /// </summary>
        private static ReadOnlyDictionary<string, MethodInfo> GetDbMethods()
        {
            return new ReadOnlyDictionary<string, MethodInfo>(
                new Dictionary<string, MethodInfo>(
                    typeof(DB)
                        .GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .Where(m => m.GetCustomAttribute<ObsoleteAttribute>() == null)
                        .GroupBy(m => m.Name)
                        .ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase)
                )
            );
        }
        /// <summary>
        /// The explicit cast turns the row's YNIndicator into bool, and only rows where it is false
        /// become API methods; two rows yielding the same method name make ToDictionary throw.
        /// </summary>
        private static ReadOnlyDictionary<string, ApiMethodInfo> GetApiMethods()
        {
            return new ReadOnlyDictionary<string, ApiMethodInfo>(
                new Dictionary<string, ApiMethodInfo>(
                    new DbContext()
                        .GetStoredProcInfo()
                        .Where(s => !(bool)s.Internal_Indicator)
                        .Select(s => new ApiMethodInfo(s))
                        .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase)
                )
            );
        }

        /// <summary>
        /// Matches by parameter name using the comparer of the supplied dictionary; a missing
        /// argument takes the parameter's declared default, or null when it has none. Values are
        /// passed as given, without type conversion.
        /// </summary>
        private object[] MapArguments(IReadOnlyDictionary<string, object> args)
        {
            var parameters = this.Method.GetParameters();
            var mappedArgs = new object[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (!args.TryGetValue(p.Name, out var arg))
                {
                    if (p.HasDefaultValue)
                        arg = p.DefaultValue;
                    else
                        arg = null;
                }
                mappedArgs[i] = arg;
            }

            return mappedArgs;
        }

        private sealed class DbContext : SqlServerDatabaseContext
        {
            public DbContext() : base(false)
            {
            }

            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__GetStoredProcInfo"));
            }
        }
    }
    internal sealed class ApiMethodParameterInfo
    {
        public ApiMethodParameterInfo(ParameterInfo p, bool isOut = false)
        {
            this.Name = p.Name;
            this.Type = p.ParameterType;
            this.HasDefaultValue = p.HasDefaultValue;
            if (p.HasDefaultValue)
                this.DefaultValue = p.DefaultValue;

            this.IsOut = isOut;
        }

        public string Name { get; }
        public Type Type { get; }
        /// <summary>
        /// YNIndicator and nullable YNIndicator are exposed as string; every other type, nullable
        /// ones included, is returned unchanged.
        /// </summary>
        public Type SoapType => (Nullable.GetUnderlyingType(this.Type) ?? this.Type) == typeof(YNIndicator) ? typeof(string) : this.Type;
        public object DefaultValue { get; }
        public bool HasDefaultValue { get; }
        public bool IsOut { get; }
        /// <summary>
        /// Unwraps nullable types, so int? reports Int32.
        /// </summary>
        public string FriendlyTypeName => (Nullable.GetUnderlyingType(this.Type) ?? this.Type).Name;
    }
    /// <summary>
    /// Row shape for __GetStoredProcInfo results, filled by StrongDataReader; the _Csv fields hold
    /// comma-separated names.
    /// </summary>
    internal sealed class StoredProcInfo
    {
        public string StoredProc_Name { get; set; }
        public YNIndicator Internal_Indicator { get; set; }
        public string ReturnType_Name { get; set; }
        public string DataTableNames_Csv { get; set; }
        public string OutputPropertyNames_Csv { get; set; }
        public string Description_Text { get; set; }
        public string Remarks_Text { get; set; }
    }
}
