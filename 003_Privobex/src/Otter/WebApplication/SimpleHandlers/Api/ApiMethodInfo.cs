/*
 * Builds a catalog of callable API methods from stored-procedure metadata returned by
 * "__GetStoredProcInfo". Internal entries are left out, and each remaining entry is matched by
 * name to a public static, non-obsolete method on DB. Both lookup tables are built lazily on first
 * use and then cached. Invoke fills the method's parameters by name from a dictionary and calls
 * the static method through reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data;

#pragma warning disable

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodInfo
    {
	    /// <summary>
		/// Gets a readonly dictionary of all methods where the key is the method name and the valeu is a "Method" object
		/// </summary>
		public static ReadOnlyDictionary<string, ApiMethodInfo> Methods => allMethods.Value;

		/// <summary>
		/// Gets the name of the method.
		/// </summary>
		public string Name => this.Method.Name;
		/// <summary>
		/// Gets the description of the method.
		/// </summary>
		public string Description { get; }
		/// <summary>
		/// Gets the remarks of the method.
		/// </summary>
		public string Remarks { get; }
		/// <summary>
		/// Gets the underlying method.
		/// </summary>
		public MethodInfo Method { get; }
		/// <summary>
		/// The checks run in order, so a method returning IList&lt;Tables.X&gt; counts as Table,
		/// not Row; any return type not matched below counts as OutParameter.
		/// </summary>
		public ApiMethodReturnType ReturnType
		{
			get
			{
				var outputTypeName = this.Method.ReturnType;

				if (outputTypeName == typeof(void))
					return ApiMethodReturnType.Void;

				if (outputTypeName.IsGenericType && outputTypeName.GetGenericTypeDefinition() == typeof(IList<>))
					return ApiMethodReturnType.Table;

				if (outputTypeName.IsNested && outputTypeName.DeclaringType == typeof(DB.Outputs))
					return ApiMethodReturnType.Set;

				if (outputTypeName.IsNested && outputTypeName.DeclaringType == typeof(Tables))
					return ApiMethodReturnType.Row;

				return ApiMethodReturnType.OutParameter;
			}
		}
		/// <summary>
		/// Gets the parameters that the method takes.
		/// </summary>
		public ReadOnlyCollection<ApiMethodParameterInfo> Parameters { get; }

		/// <summary>
		/// Invokes the method with the specified arguments, and returns the resulting value.
		/// </summary>
		public object Invoke(IReadOnlyDictionary<string, object> args)
		{
			// Each parameter is filled from args by name; a missing one gets its declared default
			// value, or null if it has none.
			var arguments = this.MapArguments(args);
			try
			{
				return this.Method.Invoke(null, arguments);
			}
			catch (TargetInvocationException ex)
			{
				// Unwraps the reflection wrapper so callers see the exception the DB method itself
				// threw.
				throw ex.InnerException;
			}
		}

		private static ReadOnlyDictionary<string, MethodInfo> GetDbMethods()
		{
			// Overloads are grouped by name and only the first one GetMethods returns is kept;
			// lookups ignore case.
			return new ReadOnlyDictionary<string, MethodInfo>(
				typeof(DB)
					.GetMethods(BindingFlags.Public | BindingFlags.Static)
					.Where(m => m.GetCustomAttribute<ObsoleteAttribute>() == null)
					.GroupBy(m => m.Name)
					.ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase)
			);
		}
		private static ReadOnlyDictionary<string, ApiMethodInfo> GetApiMethods()
		{
			// Names must be unique regardless of case, or ToDictionary throws.
			var dictionaryItems = new DbContext().GetStoredProcInfo()
				.Where(s => !s.Internal_Indicator)
				.Select(s => new ApiMethodInfo(s))
				.ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);

			return new ReadOnlyDictionary<string, ApiMethodInfo>(dictionaryItems);
		}
		private object[] MapArguments(IReadOnlyDictionary<string, object> args)
		{
			var parameters = this.Method.GetParameters();
			var arguments = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				var p = parameters[i];
				if (!args.TryGetValue(p.Name, out var value))
				{
					if (p.HasDefaultValue)
						value = p.DefaultValue;
					else
						value = null;
				}
				arguments[i] = value;
			}
			return arguments;
		}
		private ApiMethodInfo(StoredProcInfo info)
		{
            this.Description = info.Description_Text;
            this.Remarks = info.Remarks_Text;
            // Throws KeyNotFoundException if no DB method has the stored procedure's name.
            this.Method = allDbMethods.Value[info.StoredProc_Name];
            // For example, "Id,,Count" splits into "Id" and "Count"; a parameter is marked as out
            // when its name is in that list, ignoring case.
            var outParams = info.OutputPropertyNames_Csv?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            this.Parameters = Array.AsReadOnly(
                this.Method.GetParameters()
                .Select(p => new ApiMethodParameterInfo(p, outParams?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) ?? false))
                .ToArray()
            );
        }
        /// <summary>
        /// Getting this value first builds allDbMethods, because each ApiMethodInfo constructor
        /// reads it.
        /// </summary>
        private static readonly Lazy<ReadOnlyDictionary<string, ApiMethodInfo>> allMethods
			= new Lazy<ReadOnlyDictionary<string, ApiMethodInfo>>(GetApiMethods);
		private static readonly Lazy<ReadOnlyDictionary<string, MethodInfo>> allDbMethods
			= new Lazy<ReadOnlyDictionary<string, MethodInfo>>(GetDbMethods);

		private sealed class DbContext : SqlServerDatabaseContext
		{
			public DbContext() : base(false)
			{
			}

			public IEnumerable<StoredProcInfo> GetStoredProcInfo()
			{
				// Executes "__GetStoredProcInfo" and maps its result rows to StoredProcInfo
				// objects.
				return StrongDataReader.Read<StoredProcInfo>(this.Execute("__GetStoredProcInfo"));
			}
		}
    }
}
