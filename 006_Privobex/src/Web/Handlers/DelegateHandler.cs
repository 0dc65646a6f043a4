using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.Web.Handlers;

/// <summary>
/// Invokes an [AjaxMethod] method: a context parameter gets the request's context, the others
/// are read by name from the form or the query string. A result is written as JSON.
/// </summary>
internal sealed class DelegateHandler : IDelegatingHttpHandler, IHttpAsyncHandler
{
    public DelegateHandler(MethodInfo method) => this.Method = method;

    public MethodInfo Method { get; }

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        var parameters = this.Method.GetParameters();
        var args = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            args[i] = GetArgument(parameters[i], context);

        object result;
        try
        {
            // A null target: GetDelegateUrl gives URLs only to static methods.
            result = this.Method.Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrows the method's own exception with its original stack trace, so an
            // HttpException keeps its status code.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        var returnType = this.Method.ReturnType;
        if (result is Task task)
        {
            await task;
            // A plain Task, like a void method, writes no body.
            if (!returnType.IsGenericType)
                return;
            result = returnType.GetProperty("Result").GetValue(task);
        }
        else if (returnType == typeof(void))
        {
            return;
        }

        context.Response.ContentType = "application/json";
        // A null result from a non-void method is written as JSON null.
        context.Response.Write(JsonConvert.SerializeObject(result));
    }

    private static object GetArgument(ParameterInfo parameter, AhHttpContext context)
    {
        var type = parameter.ParameterType;
        // A context parameter receives the request itself, not a value from the form or the query
        // string.
        if (typeof(AhHttpContext).IsAssignableFrom(type))
            return context;
        if (type == typeof(CancellationToken))
            return context.CancellationToken;

        // The form takes precedence over the query string.
        var value = context.Request.Form[parameter.Name] ?? context.Request.QueryString[parameter.Name];
        if (value == null)
        {
            if (parameter.HasDefaultValue)
                return parameter.DefaultValue;
            // A missing argument with no default gets the type's default value, e.g. 0 for int.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        if (type == typeof(string) || type == typeof(object))
            return value;

        var underlying = Nullable.GetUnderlyingType(type);
        // An empty value for a nullable parameter gives null, e.g. "" for int?.
        if (underlying != null && value.Length == 0)
            return null;

        var converter = TypeDescriptor.GetConverter(underlying ?? type);
        if (converter.CanConvertFrom(typeof(string)))
        {
            try
            {
                // Invariant culture, so parsing does not depend on the server's locale.
                return converter.ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception ex)
            {
                throw new HttpException(400, $"Invalid value for argument {parameter.Name}.", ex);
            }
        }

        // A type with no string converter is parsed from the value as JSON.
        return JsonConvert.DeserializeObject(value, type);
    }
}
