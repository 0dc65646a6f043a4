/*
 * Builds a reference page of script functions by turning each supplied type that derives from
 * VariableFunction and has a preferred script alias into a VariableItem, then sorting the items by
 * name. Each item reads public instance properties marked with VariableFunctionParameterAttribute
 * into parameters ordered by that attribute's Index. An item renders either as an index line
 * (link, argument list, description) or as a detail block with usage signature, parameter table,
 * see-also links and example. The zip flag hides the heading and wraps usage and example text in
 * code elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
namespace Privobex.Otter.WebApplication.Pages.Reference;

[CanonicalUrl("/reference/functions")]
[AlternateUrl("/reference/functions.zip")]
[PageTitle("Built-in Functions & Variables")]
internal sealed class FunctionsListingPage : ExtensibleReferencePageBase
{
    protected override string TypeCategory => "functions";

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<FunctionsListingPage>();

    protected override IEnumerable<ExtensibleReferencePageBase.ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
    {
        // Create returns null for types that don't qualify, so the null filter must run before
        // ordering by Name.
        return types.Select(t => VariableItem.Create(t)).Where(i => i != null).OrderBy(i => i.Name).Cast<ExtensibleReferencePageBase.ExtensibleItem>();
    }
    protected override Element BuildItemReferenceElement() => new Div("☆ - indicates that the parameter is required for the function");

    private sealed class VariableItem : ExtensibleReferencePageBase.ExtensibleItem<VariableFunctionArg, FunctionsListingPage.VariableType>
    {
        public override string TypeCategory => "functions";

        private VariableItem(Type type)
            : base(type)
        {
            // Only the presence of the attribute matters; it adds the trailing ", ..." in the
            // usage signature.
            this.Variadic = type.GetCustomAttribute<VariadicVariableFunctionAttribute>() != null;
            var category = type.GetCustomAttribute<System.ComponentModel.CategoryAttribute>()?.Category;
            // Inserted at position 0 so the category comes before any tags the base class already
            // collected.
            if (category != null)
                this.Tags.Insert(0, category);
        }

        public static VariableItem Create(Type type)
        {
            // IsSubclassOf is false for VariableFunction itself, so only derived types are listed.
            if (!type.IsSubclassOf(typeof(VariableFunction)))
                return null;

            var scriptAlias = ScriptAliasAttribute.GetPreferredScriptAlias(type);
            if (scriptAlias == null)
                return null;

            var item = new VariableItem(type);
            // The item is built before this check because Uninclused comes from the base class's
            // reading of the type.
            if (item.Uninclused)
                return null;

            return item;
        }

        /// <summary>
        /// Properties without the parameter attribute are dropped by VariableFunctionArg.Create;
        /// ordering uses the attribute's Index, not declaration order.
        /// </summary>
        protected override IEnumerable<FunctionsListingPage.VariableFunctionArg> EnumerateArguments(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => VariableFunctionArg.Create(p)).Where(a => a != null).OrderBy(a => a.Index);
        protected override FunctionsListingPage.VariableType GetSubType(Type type)
        {
            // Only Scalar, Vector or Any come out of here; a type deriving from neither base gets
            // Any.
            if (type.IsSubclassOf(typeof(ScalarVariableFunction)))
                return VariableType.Scalar;
            else if (type.IsSubclassOf(typeof(VectorVariableFunction)))
                return FunctionsListingPage.VariableType.Vector;
            else
                return FunctionsListingPage.VariableType.Any;
        }

        public IList<VariableFunctionArg> Parameters => this.Arguments;
        public VariableType VariableType => this.SubType;

        public bool Variadic { get; }

        public string NameWithIdentifier
        {
            get
            {
                // A scalar function named Foo becomes "$Foo"; a type classed as Any gets no
                // prefix.
                string identifier = this.SubType switch
                {
                    VariableType.Scalar => "$",
                    VariableType.Vector => "@",
                    VariableType.Map => "%",
                    _ => string.Empty
                };

                return identifier + this.Name;
            }
        }

        public override string Title => this.NameWithIdentifier;

        /// <summary>
        /// With a required parameter a, an optional b and the variadic attribute, a scalar Foo
        /// yields "$Foo(a, [b], ...)"; with no parameters it yields just "$Foo".
        /// </summary>
        private string FormatUsage()
        {
            var builder = new StringBuilder();
            builder.Append(this.NameWithIdentifier);
            if (this.Parameters.Count > 0)
            {
                builder.Append('(');
                foreach (var p in this.Parameters)
                {
                    if (p.Optional)
                        builder.Append('[');
                    builder.Append(p.ScriptAlias);
                    if (p.Optional)
                        builder.Append(']');
                    builder.Append(", ");
                }
                // Strips the separator added after the last parameter; the loop ran at least once
                // because Count is above zero.
                builder.Remove(builder.Length - ", ".Length, ", ".Length);
                // The variadic marker sits inside the parameter branch, so a variadic function
                // with no parameters shows no parentheses.
                if (this.Variadic)
                    builder.Append(", ...");
                builder.Append(')');
            }
            return builder.ToString();
        }
        public override ISimpleControl ToIndexControl()
        {
            var args = new StringBuilder();

            if (this.Arguments.Any())
            {
                args.Append('(');
                // The index line uses Name rather than ScriptAlias, and unlike FormatUsage it
                // never adds the variadic marker.
                args.Append(string.Join(", ", this.Arguments.Select(a => a.Optional ? "[" + a.Name + "]" : a.Name)));
                args.Append(')');
            }

            // The link path is the category followed by the item's relative URL.
            return new SimplePageControl(
                new A($"{this.TypeCategory}/{this.RelativeUrl}", this.NameWithIdentifier) { Class = "doc-item-link" },
                new Span(args.ToString()) { Class = "doc-item-arguments" },
                " - ",
                new Span(this.Description ?? "(no description)")
            );
        }
        public override ISimpleControl ToControl(IList<ExtensibleReferencePageBase.ExtensibleItem> allItems, bool zip)
        {
            var content = new Div(
                new H2(this.NameWithIdentifier) { Visible = !zip },
                new P(this.Description ?? "(none)"),
                new H4("Script usage:")
            )
            { IsIdRequired = false };

            // In zip output the usage text is wrapped in a code element inside the pre block.
            if (zip)
                content.Controls.Add(new Pre(new Element("code", this.FormatUsage())));
            else
                content.Controls.Add(new Pre(this.FormatUsage()));

            if (this.Parameters.Any())
            {
                content.Controls.Add(
                    new H4("Parameters:"),
                    new Table(new Tr(new Th("Name"), new Th("Description")), this.Parameters.Select(p => p.AsTableRow(this))) { Class = "styled-table" }
                );
            }

            if (this.SeeAlso.Any())
            {
                // Keeps items whose Type appears among the SeeAlso types, in the order of allItems
                // rather than the order of SeeAlso.
                var references = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));
                content.Controls.Add(
                    new Div(
                        new H4("See also:"),
                        new Ul(references.Select(i => new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })))
                    )
                    {
                        Class = "see-also"
                    }
                );
            }

            if (!string.IsNullOrEmpty(this.ExampleText))
            {
                content.Controls.Add(new H4("Example:"));

                if (zip)
                    content.Controls.Add(new Pre(new Element("code", this.ExampleText)));
                else
                    content.Controls.Add(new Pre(this.ExampleText));
            }

            return content;
        }
    }

    private sealed class VariableFunctionArg : ExtensibleReferencePageBase.ExtensibleItemArgument
    {
        private VariableFunctionArg(PropertyInfo prop) : base(prop)
        {
            // Without the attribute, Index stays 0 and Optional stays false; Create then rejects
            // the argument anyway.
            var attr = this.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault();
            if (attr == null)
                return;

            this.Index = attr.Index;
            this.Optional = attr.Optional;
        }

        public static VariableFunctionArg Create(PropertyInfo prop)
        {
            var arg = new VariableFunctionArg(prop);
            if (arg.Uninclused)
                return null;

            // Repeats the attribute lookup so that properties without it never reach the parameter
            // list.
            if (arg.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault() == null)
                return null;

            return arg;
        }

        public int Index { get; private set; }
        public bool Optional { get; private set; }
        public string Name => AH.CoalesceString(this.ScriptAlias, this.DisplayName, this.Info?.Name);

        /// <summary>
        /// The star marks required parameters only. The last fallback splits the property name at
        /// inner capitals, so "MaxLength" becomes "Max Length".
        /// </summary>
        public override Tr AsTableRow(ExtensibleReferencePageBase.ExtensibleItem item) => new Tr(
            new Td(
                new Span("☆ ") { Visible = !this.Optional },
                new Span(this.Name)
            ),
            new Td(
                new Span(AH.CoalesceString(this.Description, this.DisplayName, Regex.Replace(this.Info?.Name ?? "", "(\\B[A-Z])", " $1")))
            )
        );
    }

    /// <summary>
    /// Map has a "%" prefix in NameWithIdentifier, but GetSubType here never returns it.
    /// </summary>
    private enum VariableType
    {
        Scalar,
        Vector,
        Map,
        Any
    }
}
