using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Data;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// The native JSON API: ".../MethodName" invokes the database wrapper method of that name (a
/// stored procedure that is not internal) with the arguments from the query string, the form or
/// a JSON body, and answers its result as JSON. The API key must allow the native API.
/// </summary>
public abstract class JsonApiHandlerBase : ApiKeySecuredHandler
{
    /// <summary>
    /// Shared by all instances and keyed by the database wrapper type; every access locks on the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methodsByType = new();

    protected virtual NativeApiData GetNativeApiData() => DefaultNativeApiData ?? throw new InvalidOperationException("The native API has not been initialized.");

    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // Any method other than GET or POST gets 405 before the key is checked.
        StandardApiHandler.EnsureMethod(context, "GET", "POST");
        // Key text that names no stored key is refused here, even though it was sent.
        if (apiKey.Key == null)
            throw new HttpException(403, "A valid API key is required.");
        if (!apiKey.Key.AllowNativeApi)
            throw new HttpException(403, "The API key does not allow the native API.");

        // Names ignore case, and later sources overwrite earlier ones: the form overrides the
        // query string, and a JSON body overrides both.
        var args = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { context.Request.QueryString, context.Request.Form })
        {
            foreach (string name in source.Keys)
            {
                // Nameless items have a null key and are skipped.
                if (name != null)
                    args[name] = source[name];
            }
        }

        if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
        {
            // leaveOpen keeps the body open, so the base class can rewind and log it afterwards.
            var body = await new StreamReader(context.Request.InputStream, context.Request.ContentEncoding, leaveOpen: true).ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(body))
            {
                // A body that is not a JSON object throws here rather than being ignored.
                foreach (var property in JObject.Parse(body).Properties())
                    args[property.Name] = property.Value;
            }
        }

        // The last path segment names the method: "/api/json/Foo_Get/" gives "Foo_Get".
        var methodName = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimEnd('/').Split('/')[^1]);
        if (!this.GetMethods().TryGetValue(methodName, out var method))
            throw new HttpException(404, "There is no API method named " + methodName);

        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            // A missing or JSON-null argument takes the parameter's default, or null; Invoke turns
            // null into the default of a value-type parameter.
            if (!args.TryGetValue(p.Name, out var token) || token.Type == JTokenType.Null)
            {
                values[i] = p.HasDefaultValue ? p.DefaultValue : null;
                continue;
            }

            try
            {
                values[i] = ConvertArgument(token, p.ParameterType);
            }
            catch (Exception ex)
            {
                // A conversion failure answers 400 and names the argument.
                throw new HttpException(400, $"Invalid value for \"{p.Name}\": {ex.Message}");
            }
        }

        object result;
        try
        {
            result = method.Invoke(null, values);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is ArgumentException)
        {
            throw new HttpException(400, ex.InnerException.Message);
        }

        if (result is Task task)
        {
            await task;
            // Task<T>.Result is read by reflection because T is known only at run time; a plain
            // Task gives no result.
            result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        // A null result writes nothing, so the body stays empty.
        if (result != null)
        {
            context.Response.ContentType = "application/json";
            // UTF-8 without a BOM. leaveOpen leaves the logged stream to its owner, and disposing
            // the writer flushes it.
            using var writer = new StreamWriter(output, new UTF8Encoding(false), 4096, true);
            // YNIndicator values are written as JSON booleans.
            JsonSerializer.CreateDefault(new JsonSerializerSettings { Converters = { new YNIndicatorConverter() } }).Serialize(writer, result);
        }
    }

    private Dictionary<string, MethodInfo> GetMethods()
    {
        var data = this.GetNativeApiData();
        // When the outputs type is nested, the callable methods are on the class that declares it.
        var dbType = data.OutputsType.DeclaringType ?? data.OutputsType;
        // The lock is not held while the map is built, so two first requests may both build it;
        // the later store replaces the earlier.
        lock (methodsByType)
        {
            if (methodsByType.TryGetValue(dbType, out var cached))
                return cached;
        }

        // Names that differ only in case, and overloads, collapse to the first method found;
        // obsolete methods are never exposed.
        var dbMethods = dbType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => !m.IsDefined(typeof(ObsoleteAttribute)))
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var methods = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var proc in data.StoredProcs)
        {
            var type = proc.GetType();
            var name = type.GetProperty("StoredProc_Name")?.GetValue(proc) as string;
            var internalValue = type.GetProperty("Internal_Indicator")?.GetValue(proc);
            // A bool true, or a value whose text is "Y" in any case, marks the procedure internal;
            // null or any other text does not.
            bool isInternal = internalValue is bool b ? b : string.Equals(internalValue?.ToString(), "Y", StringComparison.OrdinalIgnoreCase);
            // A method is exposed only when a listed, non-internal procedure has the same name.
            if (name != null && !isInternal && dbMethods.TryGetValue(name, out var method))
                methods[name] = method;
        }

        lock (methodsByType)
            methodsByType[dbType] = methods;

        return methods;
    }

    private static object ConvertArgument(JToken token, Type type)
    {
        if (token.Type == JTokenType.String)
        {
            var text = (string)token;
            // A nullable target converts as its underlying type.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return text;
            // An empty string gives null for a reference or nullable type, e.g. "" for int? is
            // null; a plain value type goes on to its converter.
            if (text.Length == 0 && (!type.IsValueType || target != type))
                return null;

            var converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        // Numbers, booleans, objects, and strings with no converter are converted by Json.NET.
        return token.ToObject(type);
    }

    private sealed class YNIndicatorConverter : JsonConverter<YNIndicator>
    {
        public override void WriteJson(JsonWriter writer, YNIndicator value, JsonSerializer serializer) => writer.WriteValue((bool)value);
        /// <summary>
        /// Write only: this serializer never reads YNIndicator values.
        /// </summary>
        public override YNIndicator ReadJson(JsonReader reader, Type objectType, YNIndicator existingValue, bool hasExistingValue, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
