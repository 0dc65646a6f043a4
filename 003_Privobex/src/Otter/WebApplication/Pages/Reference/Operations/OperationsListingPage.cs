/*
 * Builds the built-in operations reference page by reflecting over types. Each Operation subclass
 * becomes a DocItem. Its documented arguments are the public instance properties that carry a
 * ScriptAlias attribute or are named Template. EnumerateExtensibleItems drops configuration types
 * and anything DocItem.Create rejects, then sorts the rest by operation kind and name. Each item
 * renders as one section with its description, its kind, a generated script usage sample, an
 * argument table, notes, see-also links and an example.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Reference.Operations
{
    [CanonicalUrl("/reference/operations")]
    [AlternateUrl("/reference/operations.zip")]
    [PageTitle("Built-in Operations")]
    [Tag("operations")]
    internal sealed class OperationsListingPage : ExtensibleReferencePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OperationsListingPage>();

        /// <summary>
        /// Declaration order matters because items are sorted by this enum. Collecting operations
        /// come before Ensuring, and Ensuring before Executing. Configuration and Unknown only act
        /// as filters and never appear on the page.
        /// </summary>
        private enum DocItemType
        {
            Configuration,
            CollectingOperation,
            EnsuringOperation,
            ExecutingOperation,
            Unknown
        }

        private sealed class DocItemProperty : ExtensibleItemArgument
        {
            /// <summary>
            /// Maps CLR types to the names shown in the Format column. Both char and string display
            /// as "text".
            /// </summary>
            private static readonly Dictionary<Type, string> Aliases = new Dictionary<Type, string>
            {
                {typeof(int), "integer"},
                {typeof(bool), "true/false"},
                {typeof(char), "text"},
                {typeof(string), "text"},
                {typeof(decimal), "decimal"},
                {typeof(double), "double"}
            };
            /// <summary>
            /// When the base constructor marks the property as Uninclused, the early return leaves
            /// UniqueKey, PropertyName, DisableVariableExpansion and TypeName at their defaults.
            /// Create then discards the object anyway.
            /// </summary>
            private DocItemProperty(PropertyInfo prop)
                : base(prop)
            {
                if (this.Uninclused)
                    return;

                var attrs = this.Attributes;
                // Having a ConfigurationKeyAttribute marks the argument as the unique key. That
                // sorts it first in EnumerateProperties and shows the key marker and note in its
                // row.
                this.UniqueKey = attrs.OfType<ConfigurationKeyAttribute>().FirstOrDefault() != null;
                this.PropertyName = this.Info.Name;
                this.DisableVariableExpansion = attrs.OfType<DisableVariableExpansionAttribute>().FirstOrDefault() != null;
                this.TypeName = GetTypeName(this.Info.PropertyType);
            }

            /// <summary>
            /// Returns null for an excluded property. It also returns null for a property that has
            /// no ScriptAlias attribute and is not named "Template", ignoring case.
            /// EnumerateProperties filters these nulls out.
            /// </summary>
            public static DocItemProperty Create(PropertyInfo info)
            {
                var prop = new DocItemProperty(info);
                if (prop.Uninclused)
                    return null;

                if (!prop.Attributes.OfType<ScriptAliasAttribute>().Any() && !string.Equals(info.Name, "Template", StringComparison.OrdinalIgnoreCase))
                    return null;

                return prop;
            }

            public bool UniqueKey { get; }
            public bool DisableVariableExpansion { get; }
            public string PropertyName { get; }
            public string TypeName { get; }
            /// <summary>
            /// Produces one row whose four cells line up with the Name, Format, Script Usage and
            /// Usage Notes header in GetHtmRenderer. " (default)" is added when the owning item's
            /// DefaultProperty matches this property's name, ignoring case. The description is
            /// inserted as raw HTML, so any markup in it renders.
            /// </summary>
            public override Tr AsTableRow(ExtensibleItem item)
            {
                return new Tr(
                    new Td(
                        new Span("🔑 ") { Visible = this.UniqueKey },
                        new Span("☆ ") { Visible = this.Required },
                        new Span("⇒ ") { Visible = this.OutputVariable },
                        new Span(this.DisplayName ?? this.ScriptAlias),
                        new I(" (default)") { Visible = string.Equals(item.DefaultProperty, this.PropertyName, StringComparison.OrdinalIgnoreCase) }
                    ),
                    new Td(new Pre(this.TypeName)),
                    new Td(new Pre(this.ScriptAlias)),
                    new Td(
                        new Span(new LiteralHtml(this.Description ?? "")),
                        new Span(" Variables are not expanded within the contents of this property.") { Visible = this.DisableVariableExpansion },
                        new Span(" This argument is the unique key for this operation, which means it must uniquely identify the target of the operation.") { Visible = this.UniqueKey },
                        new Span(" This argument is required.") { Visible = this.Required }
                    )
                );
            }

            /// <summary>
            /// The order of checks decides the result. Nullable is unwrapped first, so int? gives
            /// "integer". Enums also give "integer". Arrays recurse on the element type, so
            /// string[] gives "@(text)". A generic IEnumerable such as IEnumerable&lt;int&gt; gives
            /// "@(integer)". Any type not matched above falls back to its bare CLR name.
            /// </summary>
            private static string GetTypeName(Type type)
            {
                var underlying = Nullable.GetUnderlyingType(type);
                if (underlying != null)
                    return GetTypeName(underlying);

                if (type.IsEnum)
                    return Aliases[typeof(int)];

                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    // This only matches a property declared exactly as IDictionary<,> or
                    // IReadOnlyDictionary<,>. Such a property is shown in script map syntax.
                    if (definition == typeof(IReadOnlyDictionary<,>) || definition == typeof(IDictionary<,>))
                        return "%(key1: value1, ...)";
                }

                if (type.IsArray)
                    return "@(" + GetTypeName(type.GetElementType()) + ")";

                var alias = Aliases.GetValueOrDefault(type);
                if (alias != null)
                    return alias;

                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
                    return "@(" + GetTypeName(type.GetGenericArguments().First()) + ")";

                return type.Name;
            }
        }

        /// <summary>
        /// Wraps one operation type. Its arguments and subtype are filled in by the base class,
        /// which calls EnumerateArguments and GetSubType.
        /// </summary>
        private sealed class DocItem : ExtensibleItem<DocItemProperty, DocItemType>
        {
            private DocItem(Type type)
                : base(type)
            {
            }

            public IList<DocItemProperty> Properties => this.Arguments;
            public DocItemType ItemType => this.SubType;

            public override string TypeCategory => "operations";

            /// <summary>
            /// Returns null when the type is not an Operation subclass, is excluded, has an Unknown
            /// subtype or has no script aliases. This keeps unusable types off the page.
            /// </summary>
            public static DocItem Create(Type type)
            {
                if (!type.IsSubclassOf(typeof(Operation)))
                    return null;

                var item = new DocItem(type);
                if (item.Uninclused || item.SubType == DocItemType.Unknown || !item.Aliases.Any())
                    return null;

                return item;
            }

            /// <summary>
            /// allItems is only used to turn SeeAlso types into links. The parts after the script
            /// usage section are each added only when they have content.
            /// </summary>
            public override ISimpleControl GetHtmRenderer(IList<ExtensibleItem> allItems)
            {
                var div = new Div(
                    new H2(this.Name),
                    new P(this.Description ?? "(none)"),
                    new H4("Operation type:"),
                    new P(this.GetOperationTypeDescription(this.ItemType)),
                    new H4("Script usage:"),
                    new Pre(new LiteralHtml(this.FormatAliases()))
                ) { IsIdRequired = false };

                // A null Namespace means the usage sample shows unprefixed aliases. For that case
                // this note gives the optional prefix, read from the type's
                // ScriptNamespaceAttribute.
                if (this.Namespace == null)
                {
                    var ns = ScriptNamespaceAttribute.GetScriptNamespace(this.Type);
                    div.Controls.Add(new P("This operation may be prefixed with ", new Element("code", ns + "::"), ", although this is a built-in namespace and isn't really necessary."));
                }

                if (this.Properties.Any())
                {
                    div.Controls.Add(
                        new H4("Arguments:"),
                        new Table(
                            new Tr(
                                new Th("Name"),
                                new Th("Format"),
                                new Th("Script Usage"),
                                new Th("Usage Notes")
                            ),
                            this.Properties.Select(p => p.AsTableRow(this))
                        ) { Class = "styled-table" }
                    );
                }

                if (this.Notes.Any())
                {
                    div.Controls.AddRange(
                        this.Notes.Select(n => new P(new B(n.Heading ?? "Note", ": "), n.Text) { Class = "info" })
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Links follow the order of allItems. A SeeAlso type that is not in allItems
                    // gets no link. The "../" prefix makes each href relative to the parent of the
                    // current item's page.
                    var links = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));
                    div.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(links.Select(i => new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })))
                        ) { Class = "see-also" }
                    );
                }

                if (!String.IsNullOrEmpty(this.ExampleText))
                {
                    div.Controls.Add(
                        new H4("Example:"),
                        new Pre(this.ExampleText)
                    );
                }

                return div;
            }

            /// <summary>
            /// Builds the usage sample that goes into a Pre as literal HTML. For that reason the
            /// lines that contain angle-bracket placeholders are HTML-encoded. Only the first alias
            /// is printed, even when the item has several.
            /// </summary>
            private string FormatAliases()
            {
                var sb = new StringBuilder();
                // Each alias is prefixed with "Namespace::" when a namespace exists. Duplicates
                // are then removed with ordinal comparison.
                var aliases = this.Aliases.Select(a => this.Namespace == null ? a : this.Namespace + "::" + a).Distinct(StringComparer.Ordinal).ToList();
                // With no arguments the sample is "Alias [DefaultArgument] (" followed by ");".
                // Placeholder lines are added between them only when the item uses a custom
                // argument mapper.
                if (this.Properties.Count == 0)
                {
                    sb.Append((string)aliases.First());
                    sb.Append(" [DefaultArgument] (");
                    if (this.CustomArgumentMapper)
                    {
                        sb.AppendLine();
                        sb.AppendLine("\t[Arg1: Arg1Value],");
                        sb.AppendLine("\t[Arg2: Arg2Value],");
                        sb.AppendLine("\t[OutputArgument => $CustomVariable]");
                    }
                    sb.AppendLine(");");
                }
                else if (this.Properties.Count == 1 && this.Properties.First().Required)
                {
                    // A lone required argument uses the short form. For a string argument this
                    // gives "Alias <text>;", with the brackets encoded as entities.
                    sb.Append((string)aliases.First());
                    sb.AppendLine(HttpUtility.HtmlEncode(" <" + this.Properties.First().TypeName + ">;"));
                    sb.AppendLine();
                }
                else
                {
                    // Every other case lists each argument on its own line, with optional ones
                    // wrapped in square brackets. For example, a required Name of type string and
                    // an optional Count of type int produce "Alias(", then "\tName: <text>,", then
                    // "\t[Count: <integer>]", then ");".
                    sb.Append((string)aliases.First());
                    sb.AppendLine("(");
                    foreach (var prop in this.Properties)
                    {
                        var argStart = prop.Required ? "" : "[";
                        var argEnd = prop.Required ? "" : "]";
                        sb.AppendLine(HttpUtility.HtmlEncode("\t" + argStart + prop.ScriptAlias + ": <" + prop.TypeName + ">" + argEnd + ","));
                    }
                    // ",\r\n".Length is 3. This removes one character, three from the end, which
                    // is meant to be the trailing comma after the last argument line.
                    sb.Remove(sb.Length - ",\r\n".Length, 1);
                    sb.AppendLine(");");
                    sb.AppendLine();
                }

                return sb.ToString();
            }
            /// <summary>
            /// Configuration and Unknown both map to "(unknown)". Neither kind reaches rendering,
            /// because items of those kinds are filtered out before the page is built.
            /// </summary>
            private string GetOperationTypeDescription(DocItemType type)
            {
                switch (type)
                {
                    case DocItemType.CollectingOperation:
                        return "Collecting - this operation is a collection operation, which means it will gather data from a remote server.";
                    case DocItemType.EnsuringOperation:
                        return "Ensuring - this operation will ensure a specified configuration exists on a remote server after comparing its current state to the desired state.";
                    case DocItemType.ExecutingOperation:
                        return "Executing - this operation will perform a specified action or actions on a remote server.";
                    default:
                        return "(unknown)";
                }
            }
            /// <summary>
            /// OrderByDescending on a bool puts unique-key arguments first. Because LINQ ordering
            /// is stable, the other arguments keep the order that GetProperties returned.
            /// </summary>
            private static IEnumerable<DocItemProperty> EnumerateProperties(Type type)
            {
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => DocItemProperty.Create(p))
                    .Where(p => p != null)
                    .OrderByDescending(p => p.UniqueKey);
            }
            /// <summary>
            /// When the only documented property is named Template, the arguments documented are
            /// those of that property's own type. For example, an operation whose sole aliased
            /// property is Template of type T gets T's aliased properties listed as its arguments.
            /// </summary>
            protected override IEnumerable<DocItemProperty> EnumerateArguments(Type type)
            {
                var props = EnumerateProperties(type).ToList();
                if (props.Count == 1 && string.Equals(props[0].PropertyName, "Template", StringComparison.OrdinalIgnoreCase))
                    return EnumerateProperties(props[0].Info.PropertyType);

                return props;
            }
            /// <summary>
            /// The first matching base class wins. A type that derives from PersistedConfiguration
            /// is therefore classified as Configuration before any operation base class is checked.
            /// </summary>
            protected override DocItemType GetSubType(Type type)
            {
                if (type.IsSubclassOf(typeof(PersistedConfiguration)))
                    return DocItemType.Configuration;

                if (type.IsSubclassOf(typeof(EnsureOperation)))
                    return DocItemType.EnsuringOperation;

                if (type.IsSubclassOf(typeof(ExecuteOperation)))
                    return DocItemType.ExecutingOperation;

                if (type.IsSubclassOf(typeof(CollectOperation)))
                    return DocItemType.CollectingOperation;

                return DocItemType.Unknown;
            }
        }

        /// <summary>
        /// Items are sorted first by the enum value of their kind and then by name. Configuration
        /// items are excluded here, even though DocItem.Create would otherwise accept them.
        /// </summary>
        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            return types
                .Select(t => DocItem.Create(t))
                .Where(i => i != null)
                .Where(i => i.ItemType != DocItemType.Configuration)
                .OrderBy(i => i.ItemType)
                .ThenBy(i => i.Name);
        }

        /// <summary>
        /// Shows a legend under the reference that explains the star and key markers used in the
        /// argument name cells.
        /// </summary>
        protected override Element BuildItemReferenceElement()
        {
            return new Div(
                "☆ - indicates that an argument is required for the operation",
                new LiteralHtml("<br />"),
                "🔑 - indicates that an argument is a unique key for the operation"
            );
        }
    }
}
