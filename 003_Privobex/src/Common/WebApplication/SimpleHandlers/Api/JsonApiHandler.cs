/*
 * Serves a JSON API under /api/json. When a request names a method, its query-string, form and
 * JSON-body values are matched to that method's parameters and converted to their types, then the
 * method is called and its result is written back as JSON. A request whose path names no method
 * gets an HTML reference page built from the same method table, showing each method's arguments,
 * return shape and remarks. CoerceString converts text values and CoerceProperty converts JSON
 * tokens; both treat YNIndicator specially, and the nested converter writes YNIndicator back out
 * as a JSON boolean.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using Privobex.AgentFileSystem;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Configurations;
using Privobex.ExecutionEngine;
using Privobex.Extensions.PackageSources;
using Privobex.Otter.Extensibility.Escaping;
using Privobex.Role;
using Privobex.Serialization;
using Privobex.Serialization.Json;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    /// <summary>
    /// The route takes every path under /api/json, so paths that UrlRegex rejects end on the help
    /// page instead of failing to route.
    /// </summary>
    [RegexUrl("/api/json", "(?>.*)")]
    internal sealed class JsonApiHandler : ApiKeySecuredHandler
    {
        private const string RootPath = "/api/json";
        /// <summary>
        /// Captures exactly one path segment, with an optional trailing slash, into the group named
        /// 1: "/api/json/GetItems/" yields "GetItems", while "/api/json" and "/api/json/a/b" do not
        /// match.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex("^/api/json/(?<1>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected override bool AllowGZip => true;

        protected override async Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            SharedApiHandler.EnsureMethod(context, "GET", "POST");

            ValidateKey(apiKey.Key);

            var methodMatch = UrlRegex.Match(context.Request.Url.AbsolutePath);
            if (!methodMatch.Success)
            {
                DisplayHelp(context, output);
                return;
            }

            // The segment is URL-unescaped before lookup, so "%5F" in the path matches "_" in a
            // method name; if the name is not in ApiMethodInfo.Methods, GetValueOrDefault gives
            // null and the request ends with 404.
            var methodName = Uri.UnescapeDataString(methodMatch.Groups[1].Value);
            var method = ApiMethodInfo.Methods.GetValueOrDefault(methodName);
            if (method == null)
                throw new HandlerException(HttpStatusCode.NotFound, "There is no API method named " + methodName);

            // Keys are case-insensitive, and form values are copied after query values, so a form
            // field replaces a query parameter of the same name.
            var rawArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var key in context.Request.QueryString.Keys.Cast<string>())
                rawArgs[key] = context.Request.QueryString[key];
            foreach (var key in context.Request.Form.Keys.Cast<string>())
                rawArgs[key] = context.Request.Form[key];

            // Removing the key here keeps it from binding to any parameter; the case-insensitive
            // comparer makes this also remove "api_key".
            rawArgs.Remove("API_Key");

            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in rawArgs)
            {
                // Values whose names match no parameter are dropped without error.
                var p = method.Parameters.FirstOrDefault(pa => string.Equals(raw.Key, pa.Name, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                    continue;

                try
                {
                    // The value is stored under the parameter's declared name, so later JSON-body
                    // values for the same parameter overwrite it whatever their casing.
                    args[p.Name] = CoerceString(p.Type, raw.Value);
                }
                catch (Exception ex)
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, $"Invalid value for \"{p.Name}\": {ex.Message}");
                }
            }

            // This matches content types such as "application/json; charset=utf-8"; with no
            // content type the comparison is null > -1, which is false, so the body is not read.
            // The body must be a JSON object for JObject.Load to succeed.
            if (context.Request.ContentType?.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
            {
                using (var reader = new RequestInputStreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                using (var jreader = new JsonTextReader(reader))
                foreach (var jprop in JObject.Load(jreader).Properties())
                {
                    // The key is skipped here separately because the earlier removal applied only
                    // to query and form values.
                    if (string.Equals(jprop.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var p = method.Parameters.FirstOrDefault(pa => string.Equals(jprop.Name, pa.Name, StringComparison.OrdinalIgnoreCase));
                    if (p == null)
                        continue;

                    try
                    {
                        args[p.Name] = CoerceProperty(p.Type, jprop.Value);
                    }
                    catch (Exception ex)
                    {
                        throw new HandlerException(HttpStatusCode.BadRequest, $"Invalid value for \"{p.Name}\": {ex.Message}");
                    }
                }
            }

            object result;
            try
            {
                // Only ArgumentException becomes 400; other exceptions from the method pass up
                // unchanged.
                result = method.Invoke(args);
            }
            catch (ArgumentException ex)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, ex.Message);
            }

            // A null result, such as from a void method, leaves the response body empty and the
            // content type unset.
            if (result != null)
            {
                context.Response.ContentType = "application/json";

                // The final true leaves the output stream open after the writer is disposed.
                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                {
                    // Without this converter, YNIndicator values would not be written as true or
                    // false.
                    JsonSerializer.Create(new JsonSerializerSettings { Converters = { new YNIndicatorConverter() } }).Serialize(writer, result);
                    await writer.FlushAsync();
                }
            }
        }

        private static void DisplayHelp(HttpContext context, LoggedResponseStream output)
        {
            output.SkipLoggingResponse = true;

            context.Response.ContentType = "text/html";

            using (var rawWriter = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
            {
                rawWriter.WriteLine("<!DOCTYPE html>");
                using (var writer = new SlimHtmlTextWriter(rawWriter))
                {
                    // Methods are listed alphabetically by name.
                    var methods = ApiMethodInfo.Methods.Values.OrderBy(m => m.Name);

                    writer.WriteStartTag("html");
                    writer.WriteStartTag("head");
                    WriteElementString(writer, "title", "Native JSON API Reference");
                    writer.WriteStartTag("style");
                    writer.WriteAttribute("type", "text/css");
                    writer.WriteLine(".dataType { color: blue; font-family: Consolas, \"Courier New\"; }");
                    writer.WriteLine(".code { font-family: Consolas, \"Courier New\"; }");
                    writer.WriteEndTag();
                    writer.WriteEndTag();
                    writer.WriteStartTag("body");
                    WriteElementString(writer, "h1", "Native JSON API Reference");

                    foreach (var method in methods)
                    {
                        WriteMethodInfo(writer, method);
                        writer.WriteStartTag("br");
                        writer.WriteEndTag();
                    }

                    writer.WriteEndTag();
                    writer.WriteEndTag();
                }
            }
        }
        /// <summary>
        /// Writes one method's section: a name heading, the description, an argument list, the
        /// return shape in a pre block, and remarks if there are any.
        /// </summary>
        private static void WriteMethodInfo(SlimHtmlTextWriter writer, ApiMethodInfo storedProcRow)
        {
            WriteElementString(writer, "h2", storedProcRow.Name);
            WriteElementString(writer, "p", storedProcRow.Description);

            writer.WriteStartTag("p");
            WriteElementString(writer, "em", "Arguments:");
            writer.WriteEndTag();
            writer.WriteStartTag("ul");

            var parameters = storedProcRow.Parameters;
            if (parameters.Count > 0)
            {
                foreach (var p in parameters)
                {
                    writer.WriteStartTag("li");

                    writer.WriteStartTag("span");
                    writer.WriteAttribute("class", "code");

                    writer.WriteStartTag("span");
                    writer.WriteAttribute("class", "dataType");
                    writer.WriteEncodedText(p.FriendlyTypeName);
                    writer.WriteEndTag();

                    writer.Write(' ');
                    writer.WriteEncodedText(p.Name);

                    // Parameters with a default value and out parameters are both marked optional.
                    if (p.HasDefaultValue || p.IsOut)
                    {
                        writer.Write(' ');
                        WriteElementString(writer, "em", "(optional)");
                    }

                    writer.WriteEndTag();

                    writer.WriteEndTag();
                }
            }
            else
            {
                WriteElementString(writer, "li", "None");
            }

            writer.WriteEndTag();

            writer.WriteStartTag("p");
            WriteElementString(writer, "em", "Returns:");
            writer.WriteEndTag();

            writer.WriteStartTag("pre");
            writer.WriteAttribute("class", "code");

            // Row prints the properties of the return type; Table prints the properties of its
            // first generic argument inside brackets; Set prints each property as an array of its
            // element type; OutParameter prints the type of the first out parameter. Any other
            // value leaves the pre block empty.
            switch (storedProcRow.ReturnType)
            {
                case ApiMethodReturnType.Void:
                    writer.Write(FormatDataType(typeof(void)));
                    break;
                case ApiMethodReturnType.Row:
                    WriteType(writer, storedProcRow.Method.ReturnType, 0);
                    break;
                case ApiMethodReturnType.Table:
                    writer.WriteLine('[');
                    WriteType(writer, storedProcRow.Method.ReturnType.GetGenericArguments()[0], 1);
                    writer.WriteLine(']');
                    break;
                case ApiMethodReturnType.Set:
                    WriteMultiType(writer, storedProcRow.Method.ReturnType, 0);
                    break;
                case ApiMethodReturnType.OutParameter:
                    writer.Write(FormatDataType(storedProcRow.Parameters.First(p => p.IsOut).Type));
                    break;
            }

            writer.WriteEndTag();

            if (!string.IsNullOrWhiteSpace(storedProcRow.Remarks))
            {
                writer.WriteStartTag("p");
                WriteElementString(writer, "em", "Remarks:");
                writer.WriteEndTag();
                writer.WriteStartTag("p");

                bool first = true;
                bool inPre = false;
                // Lines that start with a tab go into a pre block with the tab removed; other
                // lines are separated by <br/>. For example "A\n\tx\n\ty\nB" becomes A, then a pre
                // block holding x, a newline and y, then B.
                foreach (var paraText in Regex.Split(storedProcRow.Remarks, "\r?\n"))
                {
                    if (paraText.StartsWith("\t"))
                    {
                        if (!inPre)
                        {
                            // This tag is written as raw text, outside the writer's own start and
                            // end tags, and is matched by the raw </pre> writes below.
                            writer.Write("<pre class=\"code\">");
                            inPre = true;
                            // Resetting first keeps a blank line from appearing at the start of
                            // the block.
                            first = true;
                        }
                        if (!first)
                        {
                            writer.Write(Environment.NewLine);
                        }
                        writer.Write(HttpUtility.HtmlEncode(paraText.Substring(1)));
                    }
                    else
                    {
                        if (inPre)
                        {
                            writer.Write("</pre>");
                            inPre = false;
                            // Resetting first keeps a <br/> from following directly after a
                            // closing pre.
                            first = true;
                        }
                        if (!first)
                        {
                            writer.Write("<br/>");
                        }
                        writer.WriteEncodedText(paraText);
                    }
                    first = false;
                }
                // Closes a pre block left open when the remarks end on a tab-indented line.
                if (inPre)
                {
                    writer.Write("</pre>");
                }

                writer.WriteEndTag();
            }
        }

        /// <summary>
        /// Converts a query or form string to the parameter type, with Nullable&lt;T&gt; unwrapped
        /// to T. An empty string is not treated as null, so "" for an int? parameter throws and
        /// becomes a 400.
        /// </summary>
        private static object CoerceString(Type targetType, string value)
        {
            Type underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (underlyingType == typeof(YNIndicator))
            {
                // Forms that YNIndicator.TryParse does not accept are retried as booleans, so
                // "true" and "False" both work.
                var yn = YNIndicator.TryParse(value);
                if (yn != null)
                    return yn;

                bool b;
                if (bool.TryParse(value, out b))
                    return new YNIndicator(b);

                throw new ArgumentException("Value must be Y, N, true, or false.");
            }

            if (underlyingType == typeof(byte[]))
            {
                return Convert.FromBase64String(value);
            }

            // Convert.ChangeType uses the current thread culture, so the way decimals are parsed
            // can depend on the server's culture.
            return Convert.ChangeType(value, underlyingType);
        }
        /// <summary>
        /// Converts a JSON token to the parameter type, with Nullable&lt;T&gt; unwrapped in the
        /// same way as CoerceString.
        /// </summary>
        private static object CoerceProperty(Type targetType, JToken value)
        {
            Type underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if ((object)value == null || value.Type == JTokenType.Null)
            {
                // JSON null is allowed for reference types and Nullable<T> (where the unwrapped
                // type differs from the declared one), but not for plain value types such as int.
                if (underlyingType.IsClass || underlyingType != targetType)
                    return null;
                else
                    throw new ArgumentException("Value cannot be null.");
            }

            if (underlyingType == typeof(YNIndicator))
            {
                // A JSON boolean converts directly; any other token is read as a string and
                // parsed.
                var b = value.Type == JTokenType.Boolean ? (bool?)value : null;
                if (b != null)
                    return new YNIndicator(b.Value);

                var yn = YNIndicator.TryParse((string)value);
                if (yn == null)
                    throw new ArgumentException("Value must be Y, N, true, or false.");

                return yn.Value;
            }

            // JValue tokens convert through IConvertible; an object or array token throws here,
            // and the caller turns that into a 400.
            return Convert.ChangeType(value, underlyingType);
        }
        /// <summary>
        /// Writes the public properties of a type as a JSON-like object, indenting two spaces per
        /// tab level. At tabs 1, for example, this gives "  {" and then lines such as "
        /// \"Name\": String".
        /// </summary>
        private static void WriteType(TextWriter writer, Type type, int tabs)
        {
            WriteTabs(writer, tabs);
            writer.WriteLine('{');
            foreach (var prop in type.GetProperties())
            {
                WriteTabs(writer, tabs + 1);
                writer.WriteLine($"\"{prop.Name}\": {FormatDataType(prop.PropertyType)}");
            }
            WriteTabs(writer, tabs);
            writer.WriteLine('}');
        }
        /// <summary>
        /// Each property is treated as a generic collection, and the shape of its first type
        /// argument is written inside brackets two levels deeper.
        /// </summary>
        private static void WriteMultiType(TextWriter writer, Type type, int tabs)
        {
            WriteTabs(writer, tabs);
            writer.WriteLine('{');
            foreach (var prop in type.GetProperties())
            {
                WriteTabs(writer, tabs + 1);
                writer.WriteLine($"\"{prop.Name}\": [");
                WriteType(writer, prop.PropertyType.GetGenericArguments()[0], tabs + 2);
                WriteTabs(writer, tabs + 1);
                writer.WriteLine(']');
            }
            WriteTabs(writer, tabs);
            writer.WriteLine('}');
        }
        /// <summary>
        /// Returns HTML for a type name with Nullable unwrapped, so int? is shown as Int32.
        /// </summary>
        private static string FormatDataType(Type type) => $"<span class=\"dataType\">{HttpUtility.HtmlEncode((Nullable.GetUnderlyingType(type) ?? type).Name)}</span>";
        private static void WriteElementString(SlimHtmlTextWriter writer, string tagName, string value)
        {
            writer.WriteStartTag(tagName);
            // A null value produces an empty element, so a method with no description still gets
            // an empty paragraph.
            writer.WriteEncodedText(value ?? string.Empty);
            writer.WriteEndTag();
        }
        private static void WriteTabs(TextWriter writer, int count)
        {
            for (int i = 0; i < count; i++)
                writer.Write("  ");
        }

        /// <summary>
        /// Used only when writing responses, so reading is not supported.
        /// </summary>
        private sealed class YNIndicatorConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(YNIndicator) || objectType == typeof(YNIndicator?);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // The as-cast gives null both for a null value and for a value that is not a
                // YNIndicator, and in either case null is written.
                if ((value as YNIndicator?) == null)
                    writer.WriteNull();
                else
                    writer.WriteValue((bool)(YNIndicator)value);
            }
        }
    }
}
