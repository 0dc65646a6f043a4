using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Serialization;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// The native JSON API: ".../MethodName" invokes the database wrapper method of that name (a
/// stored procedure that is not internal) with the arguments from the query string, the form or
/// a JSON body, and answers its result as JSON. The request needs an API key that allows the
/// native API.
/// </summary>
[WriteExceptionsAsText]
public abstract class JsonApiHandlerBase : IHttpAsyncHandler
{
    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methodsByType = new();

    protected abstract NativeApiData GetNativeApiData();
    protected abstract Task LogRequestAsync(LogRequestInput request);
    protected abstract bool TryGetApiKey(string name, out IApiKeyData key);

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        StandardApiHandler.EnsureMethod(context, "GET", "POST");

        var requestDate = DateTimeOffset.Now;
        var args = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { context.Request.QueryString, context.Request.Form })
        {
            foreach (string name in source.Keys)
            {
                if (name != null)
                    args[name] = source[name];
            }
        }

        string requestBody = null;
        if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            requestBody = await reader.ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(requestBody))
            {
                foreach (var property in JObject.Parse(requestBody).Properties())
                    args[property.Name] = property.Value;
            }
        }

        var keyText = AH.CoalesceString(context.Request.Headers["X-ApiKey"], (string)args.GetValueOrDefault("key"), (string)args.GetValueOrDefault("API_Key"));
        if (string.IsNullOrEmpty(keyText) || !this.TryGetApiKey(keyText, out var keyData))
            throw new HttpException(403, "A valid API key is required.");
        if (Persistence.DeserializeFromPersistedObjectXml(keyData.ApiKey_Configuration) is not ApiKey apiKey || !apiKey.AllowNativeApi)
            throw new HttpException(403, "The API key does not allow the native API.");

        var methodName = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimEnd('/').Split('/')[^1]);
        if (!this.GetMethods().TryGetValue(methodName, out var method))
            throw new HttpException(404, "There is no API method named " + methodName);

        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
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
            result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        string responseBody = null;
        if (result != null)
        {
            responseBody = JsonConvert.SerializeObject(result);
            context.Response.ContentType = "application/json";
            context.Response.Write(responseBody);
        }

        await this.LogRequestAsync(
            new LogRequestInput
            {
                ApiKey = keyText,
                RequestDate = requestDate,
                RequestUrl = context.Request.RawUrl,
                RequestMethod = context.Request.HttpMethod,
                RequestIpAddress = context.Request.UserHostAddress,
                RequestBody = apiKey.DoNotLogRequest ? null : requestBody,
                ResponseStatusCode = context.Response.StatusCode,
                ResponseBody = apiKey.DoNotLogResponse ? null : responseBody
            }
        );
    }

    private Dictionary<string, MethodInfo> GetMethods()
    {
        var data = this.GetNativeApiData();
        var dbType = data.OutputsType.DeclaringType ?? data.OutputsType;
        lock (methodsByType)
        {
            if (methodsByType.TryGetValue(dbType, out var cached))
                return cached;
        }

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
            bool isInternal = internalValue is bool b ? b : string.Equals(internalValue?.ToString(), "Y", StringComparison.OrdinalIgnoreCase);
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
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return text;
            if (text.Length == 0 && (!type.IsValueType || target != type))
                return null;

            var converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        return token.ToObject(type);
    }
}
