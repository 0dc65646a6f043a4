/*
 * Builds the reference listing of built-in variable functions from the types handed in by the
 * reference page base class. A type becomes a VariableItem only if it derives from
 * VariableFunction, carries a ScriptAlias attribute and is not Uninclused, and the items are
 * sorted by name. Each item reads its parameters from public instance properties marked with
 * VariableFunctionParameterAttribute and classifies itself as scalar, vector or either by its base
 * class. It then renders an index line and a detail block with usage, a parameter table, see-also
 * links and an example.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Diagnostics;

namespace Privobex.Otter.WebApplication.Pages.Reference.Functions
{
    [CanonicalUrl("/reference/functions")]
    [AlternateUrl("/reference/functions.zip")]
    [PageTitle("Built-in Functions & Variables")]
    [Tag("functions")]
    internal sealed class FunctionsListingPage : ExtensibleReferencePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<FunctionsListingPage>();
        }

        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            // Types that VariableItem.Create rejects come back as null and are dropped before
            // sorting, so the listing holds only qualifying functions, in Name order.
            return from i in types.Select(t => VariableItem.Create(t)).Where(i => i != null).OrderBy(i => i.Name)
                   select (ExtensibleItem)i;
        }

        protected override Element BuildItemReferenceElement()
        {
            // The star explained here is the marker AsTableRow puts before each required
            // parameter's name.
            return new Div("☆ - indicates that the parameter is required for the function");
        }

        private sealed class VariableItem : ExtensibleItem<VariableFunctionArg, VariableType>
        {
            private VariableItem(Type type)
                : base(type)
            {
                // Variadic only affects FormatUsage, which then ends a non-empty argument list
                // with ", ...".
                this.Variadic = type.GetCustomAttribute<VariadicVariableFunctionAttribute>() != null;
            }

            public static VariableItem Create(Type type)
            {
                // IsSubclassOf is false for VariableFunction itself, so only derived types pass,
                // and an item is constructed only after both attribute and type checks hold.
                if (!type.IsSubclassOf(typeof(VariableFunction)))
                    return null;

                if (type.GetCustomAttribute<ScriptAliasAttribute>() == null)
                    return null;

                var item = new VariableItem(type);
                if (item.Uninclused)
                    return null;

                return item;
            }

            protected override IEnumerable<VariableFunctionArg> EnumerateArguments(Type type)
            {
                // Properties for which VariableFunctionArg.Create returns null are skipped, and
                // the rest are ordered by the attribute's Index rather than by declaration order.
                return from p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                       let a = VariableFunctionArg.Create(p)
                       where a != null
                       orderby a.Index
                       select a;
            }
            protected override VariableType GetSubType(Type type)
            {
                // Scalar is tested before Vector; a type deriving from neither base falls through
                // to ScalarOrVector.
                if (type.IsSubclassOf(typeof(ScalarVariableFunction)))
                    return VariableType.Scalar;
                else if (type.IsSubclassOf(typeof(VectorVariableFunction)))
                    return VariableType.Vector;
                else
                    return VariableType.ScalarOrVector;
            }

            public override string TypeCategory => "functions";

            public IList<VariableFunctionArg> Parameters => this.Arguments;
            public VariableType VariableType => this.SubType;
            public bool Variadic { get; }
            public string NameWithIdentifer
            {
                get
                {
                    // Scalar functions get a "$" prefix, vector ones "@", and ScalarOrVector ones
                    // no prefix.
                    if (this.SubType == VariableType.Scalar)
                        return "$" + this.Name;
                    else if (this.SubType == VariableType.Vector)
                        return "@" + this.Name;
                    else
                        return this.Name;
                }
            }

            /// <summary>
            /// For a variadic scalar function Foo with a required text and an optional count:
            /// "$Foo(", then "text, ", then "[count], "; the trailing ", " is cut, giving
            /// "$Foo(text, [count]", and ", ..." plus ")" make "$Foo(text, [count], ...)". With no
            /// parameters, only the prefixed name is produced, without parentheses or the variadic
            /// marker.
            /// </summary>
            private string FormatUsage()
            {
                var builder = new StringBuilder();

                builder.Append(this.NameWithIdentifer);

                if (this.Parameters.Count > 0)
                {
                    builder.Append("(");

                    foreach (var p in this.Parameters)
                    {
                        if (p.Optional)
                            builder.Append("[");

                        builder.Append(p.ScriptAlias);

                        if (p.Optional)
                            builder.Append("]");

                        builder.Append(", ");
                    }

                    // The loop always leaves one trailing separator, and this line is reached only
                    // after at least one parameter was appended.
                    builder.Remove(builder.Length - ", ".Length, ", ".Length);
                    if (this.Variadic)
                        builder.Append(", ...");

                    builder.Append(")");
                }
                return builder.ToString();
            }

            public override ISimpleControl GetIndexHtmRenderer()
            {
                var parameters = new StringBuilder();
                if (this.Arguments.Any())
                {
                    parameters.Append("(");
                    // Unlike FormatUsage, the index line uses each argument's Name, which falls
                    // back from ScriptAlias to DisplayName to the property name, and it shows no
                    // variadic marker.
                    parameters.Append(string.Join(", ", this.Arguments.Select(a => a.Optional ? $"[{a.Name}]" : a.Name)));
                    parameters.Append(")");
                }

                // The link is relative to the listing, "functions/" plus the item's RelativeUrl; a
                // missing description shows "(no description)".
                return new SimpleVirtualCompositeControl(new A(this.TypeCategory + "/" + this.RelativeUrl, this.NameWithIdentifer) { Class = "doc-item-link" }, new Span(parameters.ToString()) { Class = "doc-item-arguments" }, " - ", new Span(this.Description ?? "(no description)"));
            }
            public override ISimpleControl GetHtmRenderer(IList<ExtensibleItem> allItems)
            {
                // The usage string is inserted as literal HTML inside a pre element.
                var div = new Div(
                    new H2(this.NameWithIdentifer),
                    new P(this.Description ?? "(none)"),
                    new H4("Script usage:"),
                    new LiteralHtml("<pre>" + this.FormatUsage() + "</pre>")
                )
                {
                    IsIdRequired = false
                };

                if (this.Parameters.Any())
                {
                    div.Controls.Add(
                        new H4("Parameters:"),
                        new Table(
                            new Tr(new Th("Name"), new Th("Description")),
                            this.Parameters.Select(p => p.AsTableRow(this))
                        )
                        {
                            Class = "styled-table"
                        }
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Related items are found by matching each SeeAlso entry's Type against
                    // allItems, so an entry with no matching item yields no link, and links follow
                    // allItems' order and point to "../" plus the target's RelativeUrl.
                    var seeAlso = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));
                    div.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(
                                seeAlso.Select(i => new Li(new A(i.Name) { Href = ".." + "/" + i.RelativeUrl }))
                            )
                        )
                        {
                            Class = "see-also"
                        }
                    );
                }

                // The example section is added only when ExampleText is non-empty.
                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    div.Controls.Add(new H4("Example:"));
                    div.Controls.Add(new Pre(this.ExampleText));
                }

                return div;
            }
        }

        private sealed class VariableFunctionArg : ExtensibleItemArgument
        {
            private VariableFunctionArg(PropertyInfo prop)
                : base(prop)
            {
                // Without the attribute, Index stays 0 and Optional stays false; Create discards
                // such an argument anyway.
                var attr = this.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault();
                if (attr == null)
                    return;

                this.Index = attr.Index;
                this.Optional = attr.Optional;
            }

            public static VariableFunctionArg Create(PropertyInfo prop)
            {
                var arg = new VariableFunctionArg(prop);
                // An argument is kept only when it is not Uninclused and has the parameter
                // attribute, so undecorated public properties never appear in the listing.
                if (arg.Uninclused || arg.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault() == null)
                    return null;

                return arg;
            }

            public int Index { get; private set; }
            public bool Optional { get; private set; }

            public string Name => AH.CoalesceString(this.ScriptAlias, this.DisplayName, this.Info?.Name);
            public override Tr AsTableRow(ExtensibleItem item)
            {
                return new Tr(
                    new Td(
                        new Span("☆ ") { Visible = !this.Optional },
                        new Span(this.Name)
                    ),
                    new Td(new Span(AH.CoalesceString(this.Description, this.DisplayName, Regex.Replace(this.Info?.Name ?? "", @"(\B[A-Z])", " $1")))) // show variable name with spaces
                );
            }
        }

        /// <summary>
        /// GetSubType picks one value per item, and NameWithIdentifer uses it to choose the name
        /// prefix.
        /// </summary>
        private enum VariableType
        {
            Scalar,
            Vector,
            ScalarOrVector
        }
    }
}
