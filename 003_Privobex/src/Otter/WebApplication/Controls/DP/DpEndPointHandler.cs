/*
 * Routes HTTP requests to public static methods of static classes marked with DpEndPointAttribute,
 * and writes the method's return value as JSON. URLs under /0x56/ name the class by full name and
 * the method by name, and bind parameters from the query string or form. Other URLs are matched
 * against ApiNamespaceAttribute prefixes, which can nest through RelativeTo, and then against
 * ApiMethodAttribute route templates whose {name} tokens bind parameters from path segments.
 * Either path yields an InnerDpEndpointHandler holding the method and its parsed arguments, or
 * null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using static Privobex.PrivobexLib.Util;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public class DpEndPointHandler : Handler
    {
        private readonly Assembly assembly;
        /// <summary>
        /// Built on first use, so the reflection scan of the assembly runs on the first request and
        /// not in the constructor.
        /// </summary>
        private readonly Lazy<Dictionary<string, Type>> internalEndpoints;
        private readonly Lazy<PublicEndpointInfo[]> publicEndpoints;
        private readonly string[] rootPublicEndpoints;

        public DpEndPointHandler(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            this.assembly = assembly;

            this.internalEndpoints = new Lazy<Dictionary<string, Type>>(this.GetInternalEndpoints);
            this.publicEndpoints = new Lazy<PublicEndpointInfo[]>(this.GetPublicEndpoints);
            // Holds the URL prefixes of the top-level namespaces, with slashes on both ends, e.g.
            // Url "api/foo" gives "/api/foo/". GetPublicHandler uses them as a quick filter before
            // walking the endpoint tree. Sealed plus abstract is how a C# static class appears
            // through reflection.
            this.rootPublicEndpoints = (
                from t in this.assembly.DefinedTypes
                where t.IsSealed && t.IsAbstract && t.IsDefined(typeof(DpEndPointAttribute))
                from a in t.GetCustomAttributes<ApiNamespaceAttribute>()
                select new
                {
                    Type = t,
                    Attribute = a
                }
                into t
                where t.Attribute.RelativeTo == null
                select "/" + t.Attribute.Url.Trim('/') + "/"
            ).ToArray();
        }

        /// <summary>
        /// Builds the URL that GetInternalHandler parses back: the escaped full type name, then the
        /// escaped method name.
        /// </summary>
        public static string GetInternalMethodUrl(MethodInfo method)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));

            if (!method.DeclaringType.IsDefined(typeof(DpEndPointAttribute)))
                throw new ArgumentException(method.DeclaringType.FullName + " does not have a DpEndPointAttribute.");

            return "/0x56/" + Uri.EscapeDataString(method.DeclaringType.FullName) + "/" + Uri.EscapeDataString(method.Name);
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            // The prefix test is ordinal on the handler's URL, but GetInternalHandler re-reads the
            // path from the request itself.
            return args.Url.StartsWith("/0x56/") ? GetInternalHandler(args.Context) : GetPublicHandler(args.Context, args.Url);
        }

        private InnerDpEndpointHandler GetInternalHandler(HttpContext context)
        {
            // /0x56/.../...
            var path = context.Request.Url.AbsolutePath;

            // Splitting into at most two pieces keeps any further slashes in the method piece,
            // which is then unescaped. For "/0x56/A.B/Run" the pieces are "A.B" and "Run".
            var pathPieces = path.Substring("/0x56/".Length).Split(new[] { '/' }, 2);
            if (pathPieces.Length != 2 || string.IsNullOrEmpty(pathPieces[0]) || string.IsNullOrEmpty(pathPieces[1]))
                return null;

            // The type piece is looked up exactly as it appears in the path, without unescaping,
            // against full names from GetInternalEndpoints.
            var type = this.internalEndpoints.Value.GetValueOrDefault(pathPieces[0]);
            if (type == null)
                return null;

            // note that this uses the method name directly, unlike the public API below, which has an explicit endpoint name in an attribute
            var method = type.GetMethod(Uri.UnescapeDataString(pathPieces[1]));
            // Type.GetMethod(string) finds only public methods and throws AmbiguousMatchException
            // when the name is overloaded.
            if (method == null)
                return null;

            var parameters = method.GetParameters();
            var args = new List<object>(parameters.Length);
            foreach (var parameter in parameters)
            {
                // The query string takes precedence over the form when both carry the same name.
                var value = context.Request.QueryString[parameter.Name] ?? context.Request.Form[parameter.Name];

                object finalValue = null;
                if (value != null)
                {
                    try
                    {
                        finalValue = ParseArgument(parameter.ParameterType, value);
                    }
                    catch (Exception ex)
                    {
                        // A conversion failure, e.g. "abc" for an int parameter, becomes a 400
                        // error whose message includes the converter's message.
                        throw new HandlerException(400, "Parameter \"" + parameter.Name + "\" is invalid: " + ex.Message);
                    }
                }

                // A parameter that is absent from both the query string and the form gets its
                // declared default; without one, the request fails with 400.
                if (finalValue == null)
                {
                    if (parameter.HasDefaultValue)
                    {
                        finalValue = parameter.DefaultValue;
                    }
                    else
                    {
                        throw new HandlerException(400, "Required parameter \"" + parameter.Name + "\" is missing.");
                    }
                }

                args.Add(finalValue);
            }

            return new InnerDpEndpointHandler(method, args.ToArray());
        }

        private InnerDpEndpointHandler GetPublicHandler(HttpContext context, string url)
        {
            bool hasRootUrl = false;
            // The URL must begin with a root prefix including its trailing slash, so "/api/foo"
            // alone does not pass for the root "/api/foo/".
            foreach (var rootPublicEndpoint in this.rootPublicEndpoints)
            {
                if (url.StartsWith(rootPublicEndpoint))
                {
                    hasRootUrl = true;
                    break;
                }
            }

            if (!hasRootUrl)
                return null;

            // The first top-level endpoint whose segments prefix the path wins, and pathPieces
            // becomes the remainder after that prefix.
            var pathPieces = url.Trim('/').Split('/');
            PublicEndpointInfo endpoint = null;
            foreach (var t in this.publicEndpoints.Value)
            {
                var parsedUrl = t.IsMatch(pathPieces);
                if (parsedUrl != null)
                {
                    endpoint = t;
                    pathPieces = parsedUrl;
                    break;
                }
            }

            // Enum.Parse ignores case here, so "get" and "GET" both map to the same ApiHttpMethod
            // value.
            var httpMethod = (ApiHttpMethod)Enum.Parse(typeof(ApiHttpMethod), context.Request.HttpMethod, true);
            while (endpoint != null && pathPieces.Length > 0)
            {
                // API methods get matched before API endpoints. Suppose you have
                //   - POST /foo
                //   - GET,POST /foo/bar
                // this code would match /foo/bar,
                // but /foo with "bar" as a data property.
                var innerHandler = endpoint.GetMatchingMethod(pathPieces, httpMethod);
                if (innerHandler != null)
                    return innerHandler;

                bool hasMatchingEndpoint = false;
                // When no method of the current endpoint matches, the walk descends into the first
                // nested endpoint that prefixes the remaining pieces, and then tries its methods.
                foreach (var t in endpoint.NestedEndpoints)
                {
                    var parsedUrl = t.IsMatch(pathPieces);
                    if (parsedUrl != null)
                    {
                        endpoint = t;
                        pathPieces = parsedUrl;
                        hasMatchingEndpoint = true;
                        break;
                    }
                }

                if (!hasMatchingEndpoint)
                    break;
            }

            return null;
        }

        private static object ParseArgument(Type argumentType, string s)
        {
            // Nullable parameters convert to their underlying type, so "5" becomes a boxed 5 for
            // an int? parameter.
            var target = Nullable.GetUnderlyingType(argumentType) ?? argumentType;

            if (target == typeof(string))
                return s;

            // Convert.ChangeType throws for text the target type cannot parse. Callers turn that
            // into a 400 error.
            return Convert.ChangeType(s, target);
        }

        private Dictionary<string, Type> GetInternalEndpoints()
        {
            // Keys are full type names, which are unique within one assembly.
            return this.assembly.DefinedTypes
                .Where(t => t.IsSealed && t.IsAbstract && t.IsDefined(typeof(DpEndPointAttribute)))
                .ToDictionary(t => t.FullName, t => t.AsType());
        }

        private PublicEndpointInfo[] GetPublicEndpoints()
        {
            var types = from t in this.assembly.DefinedTypes
                        where t.IsSealed && t.IsAbstract && t.IsDefined(typeof(DpEndPointAttribute))
                        from a in t.GetCustomAttributes<ApiNamespaceAttribute>()
                        select new
                        {
                            Type = t,
                            Attribute = a
                        };

            // Only namespaces without RelativeTo are top level. Relative ones are found later
            // through each parent's NestedEndpoints.
            var nestedTypes = from t in types
                              where t.Attribute.RelativeTo == null
                              let endpointInfo = new PublicEndpointInfo(t.Type.AsType(), t.Attribute.Url)
                              select endpointInfo;

            return nestedTypes.ToArray();
        }

        /// <summary>
        /// One node of the public route tree: a namespace URL, the routed methods of one static
        /// class, and the namespaces declared relative to that class.
        /// </summary>
        private sealed class PublicEndpointInfo
        {
            private readonly Lazy<PublicEndpointInfo[]> nestedEndpoints;
            private readonly PublicEndpointMethodInfo[] methods;
            private readonly string[] parsedUrl;

            public PublicEndpointInfo(Type endpointType, string rootUrl)
            {
                this.EndpointType = endpointType;

                // Empty segments are rejected, so "api//foo" or a bare "/" throws when the node is
                // built.
                this.parsedUrl = rootUrl.Trim('/').Split('/');
                foreach (var piece in this.parsedUrl)
                {
                    if (string.IsNullOrWhiteSpace(piece))
                        throw new ArgumentException("Invalid API namespace for class " + endpointType.FullName);
                }

                this.nestedEndpoints = new Lazy<PublicEndpointInfo[]>(this.GetRelativeEndpoints);
                // Each ApiMethodAttribute on a method yields its own route, so one method can
                // answer several URLs. This array's order decides which route matches first.
                this.methods = (
                    from m in endpointType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    from a in m.GetCustomAttributes<ApiMethodAttribute>()
                    select new PublicEndpointMethodInfo(m, a.Url, a.Methods)
                ).ToArray();
            }

            public Type EndpointType { get; }
            public PublicEndpointInfo[] NestedEndpoints => this.nestedEndpoints.Value;

            /// <summary>
            /// Returns the pieces left after this prefix, or null. At least one piece must remain:
            /// ["api","foo"] against ["api","foo","bar"] gives ["bar"], while against ["api","foo"]
            /// it gives null.
            /// </summary>
            public string[] IsMatch(string[] url)
            {
                if (this.parsedUrl.Length >= url.Length)
                    return null;

                for (int i = 0; i < this.parsedUrl.Length; i++)
                {
                    if (this.parsedUrl[i] != url[i])
                        return null;
                }

                var result = new string[url.Length - this.parsedUrl.Length];
                Array.Copy(url, this.parsedUrl.Length, result, 0, result.Length);
                return result;
            }
            public InnerDpEndpointHandler GetMatchingMethod(string[] url, ApiHttpMethod requestMethod)
            {
                foreach (var m in this.methods)
                {
                    var args = m.GetArgumentsIfMatch(url, requestMethod);
                    if (args != null)
                        return new InnerDpEndpointHandler(m.Method, args);
                }

                return null;
            }

            private PublicEndpointInfo[] GetRelativeEndpoints()
            {
                // Scans the whole assembly again for namespaces whose RelativeTo is this class.
                // Their URLs are matched against what remains after this node's prefix.
                var types = from t in this.EndpointType.Assembly.DefinedTypes
                            where t.IsSealed && t.IsAbstract && t.IsDefined(typeof(DpEndPointAttribute))
                            from a in t.GetCustomAttributes<ApiNamespaceAttribute>()
                            select new
                            {
                                Type = t,
                                Attribute = a
                            };
                var nestedTypes = from t in types
                                  where t.Attribute?.RelativeTo == this.EndpointType
                                  let endpointInfo = new PublicEndpointInfo(t.Type.AsType(), t.Attribute.Url)
                                  select endpointInfo;

                var result = new List<PublicEndpointInfo>();
                foreach (var nested in nestedTypes)
                {
                    // A class relative to itself would be its own child forever, so it throws on
                    // the first access to NestedEndpoints.
                    if (nested.EndpointType == this.EndpointType)
                        throw new InvalidOperationException("An endpoint cannot be relative to itself.");

                    result.Add(nested);
                }

                return result.ToArray();
            }
        }
        private sealed class PublicEndpointMethodInfo
        {
            /// <summary>
            /// Holds literal segments as strings and {name} placeholders as the boxed position of
            /// the named parameter. "items/{id}" on Get(int id) becomes ["items", 0].
            /// </summary>
            private readonly object[] parsedUrl;

            public PublicEndpointMethodInfo(MethodInfo method, string url, ApiHttpMethod requestMethods)
            {
                this.Method = method;
                this.RequestMethods = requestMethods;

                var parameters = method.GetParameters();
                var tokens = url.Trim('/').Split('/');
                var newTokens = new List<object>(tokens.Length);
                foreach (var token in tokens)
                {
                    if (string.IsNullOrWhiteSpace(token))
                        throw new ArgumentException("Invalid method url for method " + method.DeclaringType.FullName + "." + method.Name);

                    if (token.StartsWith("{") && token.EndsWith("}"))
                    {
                        var parameterName = token.Substring(1, token.Length - 2);
                        var parameterInfo = parameters.FirstOrDefault(p => p.Name == parameterName);
                        // A placeholder that names no parameter of the method makes the route
                        // invalid when the node is built.
                        if (parameterInfo == null)
                            throw new ArgumentException("Invalid method url for method " + method.DeclaringType.FullName + "." + method.Name);
                        else
                            newTokens.Add(parameterInfo.Position);
                    }
                    else
                    {
                        newTokens.Add(token);
                    }
                }

                this.parsedUrl = newTokens.ToArray();
            }

            public MethodInfo Method { get; }
            public ApiHttpMethod RequestMethods { get; }

            public object[] GetArgumentsIfMatch(string[] url, ApiHttpMethod requestMethod)
            {
                // RequestMethods is a flag set, so a route declared for GET and POST matches
                // either verb.
                if ((this.RequestMethods & requestMethod) == 0)
                    return null;

                // The segment count must equal the template's exactly, with no extra trailing
                // pieces allowed.
                if (url.Length != this.parsedUrl.Length)
                    return null;

                var methodParameters = this.Method.GetParameters();
                var args = new object[methodParameters.Length];
                // Continuing the example, ["items","42"] fills args[0] with 42. Parameters that
                // appear in no placeholder stay null in args.
                for (int i = 0; i < this.parsedUrl.Length; i++)
                {
                    var s = this.parsedUrl[i] as string;
                    if (s != null)
                    {
                        if (url[i] != s)
                            return null;
                    }
                    else
                    {
                        var parameterInfo = methodParameters[(int)this.parsedUrl[i]];
                        try
                        {
                            args[parameterInfo.Position] = DpEndPointHandler.ParseArgument(parameterInfo.ParameterType, Uri.UnescapeDataString(url[i]));
                        }
                        catch (Exception ex)
                        {
                            throw new HandlerException(400, "Parameter \"" + parameterInfo.Name + "\" is invalid: " + ex.Message);
                        }
                    }
                }

                return args;
            }
        }

        /// <summary>
        /// Carries an HTTP status code, always 400 in this code, along with the message.
        /// </summary>
        private sealed class HandlerException : Exception
        {
            public HandlerException(int statusCode, string message) : base(message)
            {
                this.StatusCode = statusCode;
            }

            public int StatusCode { get; }
        }
        private sealed class InnerDpEndpointHandler : IHttpHandler, IDelegatingHttpHandler
        {
            private readonly object[] args;
            public InnerDpEndpointHandler(MethodInfo method, object[] args)
            {
                this.Method = method;
                this.args = args;
            }

            /// <summary>
            /// Not reusable, because each instance carries the arguments of a single request.
            /// </summary>
            bool IHttpHandler.IsReusable => false;
            public MethodInfo Method { get; }

            void IHttpHandler.ProcessRequest(HttpContext context)
            {
                // The target is null because all routed methods belong to static classes.
                var result = this.Method.Invoke(null, this.args);

                context.Response.ContentType = "application/json";
                JavaScript.WriteJson(context.Response.Output, result);
            }
        }
    }
}
