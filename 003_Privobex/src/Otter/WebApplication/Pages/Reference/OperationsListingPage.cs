/*
 * Builds the reference page that lists the built-in operations. The base class supplies candidate
 * types, and DocItem keeps only Operation subclasses that have script aliases. Each DocItem gets
 * its arguments from DocItemProperty, which keeps public instance properties that carry a script
 * alias or are named Template, and turns their .NET types into script-style names. ToControl then
 * renders one section per operation: a description, a usage signature from FormatAliases, an
 * argument table whose rows come from AsTableRow, notes, see-also links and an example. A zip flag
 * switches to a variant that wraps code blocks and hides the title.
 */
using Privobex.Web.HttpArgs;
using System.Runtime.CompilerServices;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Reference
{
    [CanonicalUrl("/reference/operations")]
    [AlternateUrl("/reference/operations.zip")]
    [PageTitle("Built-in Operations")]
    internal sealed class OperationsListingPage : ExtensibleReferencePageBase
    {
        protected override string TypeCategory => "operations";

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OperationsListingPage>();

        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            // Create returns null for any type that is not an Operation subclass, is Uninclused or
            // has no aliases, so those types are dropped before sorting. GetSubType always yields
            // Default, so in practice the list is ordered by Name alone.
            return types
                .Select(t => DocItem.Create(t))
                .Where(i => i != null)
                .OrderBy(i => i.ItemType)
                .ThenBy(i => i.Name);
        }

        /// <summary>
        /// Legend for the key and star markers that AsTableRow puts in the Name column of each
        /// argument row.
        /// </summary>
        protected override Element BuildItemReferenceElement()
        {
            return new SimpleHtml.Div(
                    "☆ - indicates that an argument is required for the operation",
                    new LiteralHtml("<br />"),
                    "🔑 - indicates that an argument is a unique key for the operation"
                );
        }

        private sealed class DocItemProperty : ExtensibleItemArgument
        {
            /// <summary>
            /// Maps common .NET types to the names shown in the Format column. GetTypeName checks
            /// this table only after it has handled nullables, enums, dictionaries and arrays. Both
            /// char and string are shown as text.
            /// </summary>
            private static readonly Dictionary<Type, string> Aliases = new()
            {
                { typeof(int), "integer" },
                {typeof(bool), "true/false" },
                {typeof(char), "text" },
                {typeof(string), "text" },
                {typeof(decimal), "decimal" },
                {typeof(double), "double"},
            };

            private DocItemProperty(System.Reflection.PropertyInfo prop) : base(prop)
            {
                // When the base marks the property Uninclused, the derived properties keep their
                // defaults, and Create throws such instances away anyway.
                if (this.Uninclused)
                    return;

                var attrs = this.Attributes;

                // A property counts as a unique key when it carries ConfigurationKeyAttribute, and
                // EnumerateProperties sorts these to the front.
                this.UniqueKey = attrs.OfType<Privobex.Extensibility.Configurations.ConfigurationKeyAttribute>().FirstOrDefault() != null;
                this.PropertyName = this.Info.Name;
                this.DisableVariableExpansion = attrs.OfType<DisableVariableExpansionAttribute>().FirstOrDefault() != null;
                this.TypeName = GetTypeName(this.Info.PropertyType);
            }

            public static DocItemProperty Create(System.Reflection.PropertyInfo info)
            {
                var prop = new DocItemProperty(info);
                if (prop.Uninclused)
                    return null;

                // Only properties exposed to scripts through ScriptAliasAttribute are listed. A
                // property named Template, in any letter case, is also kept so that
                // EnumerateArguments can expand it.
                if (!prop.Attributes.OfType<ScriptAliasAttribute>().Any() && !string.Equals(info.Name, "Template", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return prop;
            }

            public bool UniqueKey { get; }
            public bool DisableVariableExpansion { get; }
            public string PropertyName { get; }
            public string TypeName { get; }

            /// <summary>
            /// Builds one argument row with four cells: the name with key, required and output
            /// markers, the format, the script alias, and the usage notes. The row is tagged as
            /// default when the owning item's DefaultProperty equals PropertyName, ignoring case.
            /// Description is inserted as raw HTML, while the other text is passed as plain
            /// strings.
            /// </summary>
            public override SimpleHtml.Tr AsTableRow(ExtensibleItem item)
            {
                return new SimpleHtml.Tr(
                    new SimpleHtml.Td
                    {
                        new SimpleHtml.Span("🔑 "){Visible = this.UniqueKey},
                        new SimpleHtml.Span("☆ "){Visible = this.Required},
                        new SimpleHtml.Span("⇒ "){Visible = this.OutputVariable},
                        new SimpleHtml.Span(this.DisplayName ?? this.ScriptAlias),
                        new SimpleHtml.I(" (default)"){Visible=string.Equals(item.DefaultProperty, this.PropertyName, StringComparison.OrdinalIgnoreCase)},
                    },
                    new SimpleHtml.Td(new SimpleHtml.Pre(this.TypeName)),
                    new SimpleHtml.Td(new SimpleHtml.Pre(this.ScriptAlias)),
                    new SimpleHtml.Td(
                        new SimpleHtml.Span(new LiteralHtml(this.Description ?? "")),
                        new SimpleHtml.Span(" Variables are not expanded within the contents of this property."){Visible=this.DisableVariableExpansion},
                        new SimpleHtml.Span(" This argument is the unique key for this operation, which means it must uniquely identify the target of the operation."){Visible=this.UniqueKey},
                        new SimpleHtml.Span(" This argument is required."){Visible=this.Required}
                    )
                );
            }

            /// <summary>
            /// Works out the display name recursively. For example, int?[] is an array whose
            /// element int? unwraps to int, which gives "@(integer)". List&lt;string&gt; is not in
            /// the table but is a generic enumerable, so it gives "@(text)".
            /// </summary>
            private static string GetTypeName(Type type)
            {
                var underlying = Nullable.GetUnderlyingType(type);
                if (underlying != null)
                    return GetTypeName(underlying);

                // Every enum is shown under the integer alias, whatever its members are.
                if (type.IsEnum)
                    return Aliases[typeof(int)];

                // Dictionaries are checked before the generic-enumerable rule below, which would
                // otherwise report them as a list of their key type. Only the
                // IReadOnlyDictionary<,> and IDictionary<,> definitions themselves match here.
                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    if (definition == typeof(IReadOnlyDictionary<,>) || definition == typeof(IDictionary<,>))
                        return "%(key1: value1, ...)";
                }

                if (type.IsArray)
                    return "@(" + GetTypeName(type.GetElementType()) + ")";

                if (Aliases.TryGetValue(type, out var alias))
                    return alias;

                // string is also IEnumerable, but the table above resolves it first, and it is not
                // generic.
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
                    return "@(" + GetTypeName(type.GetGenericArguments().First()) + ")";

                // Any other type falls back to its plain CLR name, without namespace or generic
                // arguments.
                return type.Name;
            }
        }

        private sealed class DocItem : ExtensibleItem<DocItemProperty, DocItemType>
        {
            private DocItem(Type type) : base(type)
            {
            }

            public IList<DocItemProperty> Properties => this.Arguments;

            public DocItemType ItemType => this.SubType;

            public override string TypeCategory => "operations";

            /// <summary>
            /// Returns null for types that do not derive from Operation, that the base marks
            /// Uninclused, or that have no script aliases. FormatAliases relies on there being at
            /// least one alias.
            /// </summary>
            public static DocItem Create(Type type)
            {
                if (!type.IsSubclassOf(typeof(Operation))) 
                    return null;
                var docType = new DocItem(type);
                if (docType.Uninclused || !docType.Aliases.Any()) 
                    return null;
                return docType;
            }

            /// <summary>
            /// When zip is set, the H2 title is hidden and each preformatted block is wrapped in a
            /// code element. Otherwise the blocks are emitted as a bare Pre.
            /// </summary>
            public override Privobex.Web.Controls.ISimpleControl ToControl(IList<ExtensibleItem> allItems, bool zip)
            {
                var div = new SimpleHtml.Div(
                    new SimpleHtml.H2(this.Name) { Visible = !zip },
                    new SimpleHtml.P(this.Description ?? "(none)"),
                    new SimpleHtml.H4("Script usage:")
                ) 
                { IsIdRequired = false };

                if (zip)
                    div.Controls.Add(new SimpleHtml.Pre(new Element("code", new LiteralHtml(this.FormatAliases()))));
                else
                    div.Controls.Add(new SimpleHtml.Pre(new LiteralHtml(this.FormatAliases())));

                // With no namespace the aliases are printed bare, so this note shows the namespace
                // from ScriptNamespaceAttribute that may optionally prefix them.
                if (this.Namespace == null)
                {
                    var ns = ScriptNamespaceAttribute.GetScriptNamespace(this.Type);
                    div.Controls.Add(
                        new SimpleHtml.P("This operation may be prefixed with ", new Element("code", ns + "::"), ", although this is a built-in namespace and isn't really necessary.")
                    );
                }

                if (this.Properties.Any())
                {
                    div.Controls.Add(
                        new SimpleHtml.H4("Arguments:"),
                        new SimpleHtml.Table(
                            new SimpleHtml.Tr(new SimpleHtml.Th("Name"), new SimpleHtml.Th("Format"), new SimpleHtml.Th("Script Usage"), new SimpleHtml.Th("Usage Notes")),
                            this.Properties.Select(p => p.AsTableRow(this))
                        ) 
                        { Class = "styled-table" }
                    );
                }
                    
                if (this.Notes.Any())
                    div.Controls.AddRange(this.Notes.Select(n => new SimpleHtml.P(new SimpleHtml.B(n.Heading ?? "Note", ": "), n.Text) { Class = "info" }));

                if (this.SeeAlso.Any())
                {
                    // Only see-also targets that are themselves in allItems get links, and any
                    // others are left out. Each href is "../" followed by the target's
                    // RelativeUrl.
                    var others = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));
                    div.Controls.Add(
                        new SimpleHtml.Div(
                            new SimpleHtml.H4("See also:"),
                            new SimpleHtml.Ul(others.Select(i => new SimpleHtml.Li(new SimpleHtml.A(i.Name) { Href = "../" + i.RelativeUrl })))
                        ) 
                        { Class = "see-also" }
                    );
                }

                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    div.Controls.Add(new SimpleHtml.H4("Example:"));
                    if (zip)
                        div.Controls.Add(new SimpleHtml.Pre(new Element("code", this.ExampleText)));
                    else
                        div.Controls.Add(new SimpleHtml.Pre(this.ExampleText));
                }

                return div;
            }

            /// <summary>
            /// Builds the usage signature from the first alias, which is namespace-prefixed when
            /// Namespace is set, with duplicates removed. There are three shapes. With no arguments
            /// it writes "Alias [DefaultArgument] ();", with placeholder lines inside the
            /// parentheses when CustomArgumentMapper is set. With a single required argument it
            /// writes "Alias &lt;type&gt;;". Otherwise it writes one line per argument, with
            /// optional arguments in square brackets.
            /// </summary>
            private string FormatAliases()
            {
                var bldr = new StringBuilder();

                var aliases = this.Aliases.Select(a => this.Namespace == null ? a : this.Namespace + "::" + a).Distinct(StringComparer.Ordinal).ToList();

                if (this.Properties.Count == 0)
                {
                    bldr.Append(aliases.First());

                    bldr.Append(" [DefaultArgument] (");
                    if (this.CustomArgumentMapper)
                    {
                        bldr.AppendLine();
                        bldr.AppendLine("\t[Arg1: Arg1Value],");
                        bldr.AppendLine("\t[Arg2: Arg2Value],");
                        bldr.AppendLine("\t[OutputArgument => $CustomVariable]");
                    }
                    bldr.AppendLine(");");
                }
                else if (this.Properties.Count == 1 && this.Properties.First().Required)
                {
                    bldr.Append(aliases.First());
                    // The text is encoded because the result is emitted as literal HTML, where the
                    // angle brackets would otherwise be read as tags.
                    bldr.AppendLine(HttpUtility.HtmlEncode(" <" + this.Properties.First().TypeName + ">;"));
                    bldr.AppendLine();
                }
                else
                {
                    bldr.Append(aliases.First());
                    bldr.AppendLine("(");
                    foreach (var prop in this.Properties)
                    {
                        var firstBr = prop.Required ? "" : "[";
                        var lastBr = prop.Required ? "" : "]";
                        bldr.AppendLine(HttpUtility.HtmlEncode($"\t{firstBr}{prop.ScriptAlias}: <{prop.TypeName}>{lastBr},"));
                    }
                    // Every argument line ends with a comma and a newline, so this removes only
                    // the final comma. For example, the last line "[B: <integer>]," becomes "[B:
                    // <integer>]" before ");" is appended.
                    bldr.Remove(bldr.Length - ("," + Environment.NewLine).Length, 1);
                    bldr.AppendLine(");");
                    bldr.AppendLine();
                }

                return bldr.ToString();
            }

            /// <summary>
            /// Takes the public instance properties that pass DocItemProperty.Create.
            /// OrderByDescending is a stable sort, so unique keys move to the front while the other
            /// properties keep their relative order.
            /// </summary>
            private static IEnumerable<DocItemProperty> EnumerateProperties(Type type)
            {
                return type
                    .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    .Select(p => DocItemProperty.Create(p))
                    .Where(p => p != null)
                    .OrderByDescending(p => p.UniqueKey);
            }

            protected override IEnumerable<DocItemProperty> EnumerateArguments(Type type)
            {
                var args = EnumerateProperties(type).ToList();
                // A lone Template property is replaced by the properties of its own type, and the
                // Template property itself does not appear in the table.
                if (args.Count == 1 && string.Equals(args[0].PropertyName, "Template", StringComparison.OrdinalIgnoreCase))
                {
                    return EnumerateProperties(args[0].Info.PropertyType);
                }

                return args;
            }

            /// <summary>
            /// Every operation gets the single DocItemType value, so the sub-type sort has no
            /// effect.
            /// </summary>
            protected override DocItemType GetSubType(Type type) => DocItemType.Default;
        }

        private enum DocItemType
        {
            Default,
        }
    }
}
