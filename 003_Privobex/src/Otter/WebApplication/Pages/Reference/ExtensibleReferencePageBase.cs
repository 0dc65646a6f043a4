/*
 * Renders a reference page for extension components, which are variable functions and operations
 * found through ExtensionsManager. If the request path ends in ".zip", it streams a zip archive of
 * per-item HTML files instead. Subclasses turn component types into ExtensibleItem objects through
 * EnumerateExtensibleItems. Items are grouped by a category taken from their first tag and sorted
 * by category, then by name. The live page and the zip index share BuildAllItemsIndexElement. The
 * live page embeds each item's full content in a hidden div that opens as a jQuery UI dialog. The
 * zip writes each item to its own file, and only for components whose assembly name is in a fixed
 * built-in set.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages.Reference;

internal abstract class ExtensibleReferencePageBase : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Matches any single whitespace character or slash; EscapeUrl replaces each match with a
    /// hyphen.
    /// </summary>
    private static readonly LazyRegex UrlReplaceRegex = new("[\\s/]", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Fixed en-US TextInfo with user overrides disabled, so title casing does not depend on the
    /// server's culture settings, e.g. "functions" becomes "Functions".
    /// </summary>
    private readonly TextInfo enUsTi = new CultureInfo("en-US", false).TextInfo;

    protected ExtensibleReferencePageBase()
    {
    }

    protected abstract string TypeCategory { get; }

    public override async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (context.Request.Path.EndsWith(".zip"))
        {
            // The archive is built fully in a temporary stream and then rewound, so transmission
            // starts at the first byte; the download file name is taken from the last segment of
            // the request path.
            using var tempStream = new TemporaryStream();
            WriteZip(tempStream);
            tempStream.Position = 0;

            await context.Response.TransmitStreamAsync(tempStream, PathEx.GetFileName(context.Request.Path), "application/zip");
        }
        else
        {
            await base.ProcessRequestAsync(context);
        }
    }

    protected override void CreateChildControls()
    {
        IncludeClientResource(PrivobexLibWebCR.jqui);

        // The script binds each .doc-item-link to open its sibling .doc-item-content as a modal
        // dialog sized to the window minus 100 pixels, titled from the link's title attribute. The
        // resize handler keeps open dialogs at that size. The style block hides the content divs
        // and their h1 until a dialog shows them.
        this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w => w.WriteLine(@"
$('.doc-item-link').each(function(idx, el){ 
  var $li = $(el).parent();
  var $content = $('.doc-item-content', $li);
  var $dialog = $content.dialog({autoOpen: false,minWidth: $(window).width() - 100, height:$(window).height() - 100, modal: true, resizable:true, title: this.title });
  $(el).click(function(){ $dialog.dialog('open'); return false; })
});
$(window).resize(function () {
   $('.ui-dialog').css({
        'width': $(window).width() - 100,
        'height': $(window).height() - 100,
        'left': '0px',
        'top':'0px'
   });
}).resize();
                    ")), new StyleBlock(
			".doc-item-content { display: none; } .doc-item-content h1 { display:none; }"));

        // The tab is Operations only when path and query exactly equal the operations listing URL;
        // any other URL, including one with extra query text, selects Functions.
        var activeTab = this.Context.Request.Url.PathAndQuery == OperationsListingPage.BuildUrl()
            ? ReferenceTabs.SelectedTab.Operations
            : ReferenceTabs.SelectedTab.Functions;

        this.MainContent.Add(
            new ReferenceBanner(activeTab == ReferenceTabs.SelectedTab.Operations ? "Operations" : "Functions"),
            new ContentContainer(
                new ReferenceTabs(activeTab),
                BuildAllItemsIndexElement(GetAllExtensibleItems(), false)
            )
        );
    }

    private void WriteZip(Stream outputStream)
    {
        // Assembly names are compared case-insensitively; only components from these assemblies go
        // into the zip.
        var builtIn = new HashSet<string>(
            [
                "OtterCoreEx",
                "Windows",
                "Linux",
                "PrivobexCore",
                "Scripting"
            ],
            StringComparer.OrdinalIgnoreCase);
        var allItemsList = GetAllExtensibleItems();
        // Category ordering uses ExtensibleItemCategory.CompareTo, which is case-insensitive
        // ordinal.
        var builtInItems = allItemsList
            .Where(c => builtIn.Contains(c.Type.Assembly.GetName().Name!))
            .OrderBy(c => c.Category)
            .ThenBy(c => c.Name)
            .ToList();

        // Root folder of the archive, e.g. TypeCategory "functions" gives "Functions/".
        string root = this.enUsTi.ToTitleCase(this.TypeCategory) + "/";

        // leaveOpen is true so the caller can still rewind and send the stream; disposing the
        // archive at the end of this method writes the zip's central directory before that
        // happens.
        using var zipArchive = new ZipArchive(outputStream, ZipArchiveMode.Create, true);
        zipArchive.CreateEntry(root);

        // Index file sits in the root folder; its front-matter order is 1001 for functions and
        // 1002 for anything else.
        var entry = zipArchive.CreateEntry(root + this.TypeCategory + ".html");
        using (var stream = entry.Open())
        using (var sw = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
            this.WriteIndexHtml(sw, builtInItems, this.Title, this.TypeCategory == "functions" ? 1001 : 1002);

        var sections = builtInItems.GroupBy(i => i.Category).OrderBy(g => g.Key);
        foreach (var section in sections)
        {
            // Concatenating the struct calls its ToString, so the folder uses the category text as
            // is, e.g. "File System/".
            var prefix = root + section.Key + "/";
            zipArchive.CreateEntry(prefix);

            foreach (var item in section)
            {
                // Each file is named by UrlName, e.g. "Ensure File" becomes "ensure-file.html".
                var zipEntry = zipArchive.CreateEntry(prefix + item.UrlName + ".html");

                // The writer is disposed at the end of each iteration, closing the entry stream
                // before the next entry is created; a ZipArchive in Create mode allows only one
                // open entry at a time.
                using var sw = new SlimHtmlTextWriter(new StreamWriter(zipEntry.Open(), PrivobexLib.UTF8Encoding), 0, true)
                {
                    DisableFormatting = true
                };

                WriteHtmlItemFileHeader(sw, item);

                item.WriteHtml(sw, builtInItems, true);
            }
        }
    }

    /// <summary>
    /// Writes a front-matter block with title and order, the generated-content notice, then the
    /// category index without embedded item content.
    /// </summary>
    private string WriteIndexHtml(StreamWriter writer, IList<ExtensibleItem> allDocItems, string title, int order)
    {
        using (var sw = new SlimHtmlTextWriter(writer, 0, false) { DisableFormatting = true })
        {
            sw.WriteLine("---");
            sw.WriteLine("title: " + title);
            sw.WriteLine($"order: {order}");
            sw.WriteLine("---");

            this.WriteGeneratedMessage(sw);

            // zip is true, so list items carry only their index links and no hidden content divs.
            var controlElement = BuildAllItemsIndexElement(allDocItems, true);
            controlElement.WriteHtml(sw);
        }
        return writer.ToString();
    }

    private IList<ExtensibleItem> GetAllExtensibleItems()
    {
        // Collects every VariableFunction and Operation component type without filtering; the
        // subclass's EnumerateExtensibleItems decides which become items. The result is
        // materialized because it is enumerated several times.
        var componentTypes = ExtensionsManager.GetComponentsByBaseClass<VariableFunction>(ExtensionComponentFilterOptions.None).Select(c => c.ComponentType)
            .Concat(
            ExtensionsManager.GetComponentsByBaseClass<Operation>(ExtensionComponentFilterOptions.None).Select(c => c.ComponentType)
        );
        return EnumerateExtensibleItems(componentTypes).ToList();
    }

    private static ISimpleControl BuildAllItemsIndexElement(IList<ExtensibleItem> allDocItems, bool zip)
    {
        // Categories are sorted case-insensitively; items inside each category are sorted by Name
        // with the default string comparer.
        var s = allDocItems.GroupBy(d => d.Category).OrderBy(g => g.Key).Select(g => (g.Key.Category, Items: g.OrderBy(i => i.Name)));
        var div = new Div { Class = "extensible-items-container" };

        foreach (var category in s)
        {
            var ul = new Ul();
            foreach (var item in category.Items)
            {
                var li = new Li(item.ToIndexControl());

                // Only the live page embeds the full item content, which the dialog script
                // reveals.
                if (!zip)
                    li.Controls.Add(new Div(item.ToControl(allDocItems, zip)) { Class = "doc-item-content" });

                ul.Controls.Add(li);
            }

            div.Controls.Add(
                new Div(
                    new H2(category.Category) { ID = category.Category },
                    new Div(ul)
                ) { Class = "titled-container" }
            );
        }

        return div;
    }

    private void WriteHtmlItemFileHeader(SlimHtmlTextWriter writer, ExtensibleItem item)
    {
        // Front matter quoting the item's Title, followed by the same generated-content notice as
        // the index.
        writer.WriteLine("---");
        writer.WriteLine("title: \"" + item.Title + "\"");
        writer.WriteLine("---");

        this.WriteGeneratedMessage(writer);
    }

    private void WriteGeneratedMessage(SlimHtmlTextWriter writer)
    {
        // Version of the assembly containing this page; the notice shows "20" plus Major, then
        // Revision, e.g. Major 23 and Revision 5 give "2023.5".
        var assemblyVersion = typeof(ExtensibleReferencePageBase).Assembly.GetName().Version!;

        writer.WriteStartTag("section");
        writer.WriteAttribute("class", "content-info-box info");

        writer.WriteStartTag("div");
        writer.WriteAttribute("class", "content");
        // WriteEncodedText HTML-encodes the message, so the bracket and arrow characters print
        // literally.
        writer.WriteEncodedText($"This is generated from the built in components of Otter 20{assemblyVersion.Major}.{assemblyVersion.Revision}, and may be different than what you have installed (especially if you have extensions); go to [Gear Icon] -> Administration -> {this.enUsTi.ToTitleCase(this.TypeCategory)} within your Otter instance to see exactly what operations are available.");
        writer.WriteEndTag();

        writer.WriteEndTag();
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {

    }

    /// <summary>
    /// Subclasses map the combined function and operation types to items and may skip types.
    /// </summary>
    protected abstract IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types);

    protected abstract Element BuildItemReferenceElement();

    /// <summary>
    /// Product name from AssemblyProductAttribute, or an empty string when the attribute is absent.
    /// </summary>
    private static string ProductName { get; } = typeof(ExtensibleReferencePageBase).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

    /// <summary>
    /// Reads a component type's documentation metadata from its attributes once, in the
    /// constructor, and renders it as index links and full content.
    /// </summary>
    protected abstract class ExtensibleItem
    {
        public abstract string TypeCategory { get; }

        /// <summary>
        /// Matches a hyphen followed by a lower-case letter, capturing the letter.
        /// </summary>
        private static readonly LazyRegex TagTransformRegex = new("-(?<1>[a-z])", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Preferred spellings for transformed tags; lookups ignore case, so "http", "Http" and
        /// "HTTP" all map to "HTTP".
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalTags = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Http"] = "HTTP",
            ["Iis"] = "IIS",
            [".net"] = "DotNet",
            ["dotnet"] = "DotNet",
            ["Proget"] = "ProGet",
            ["Buildmaster"] = "BuildMaster",
            ["Otter"] = "Otter",
            ["Powershell"] = "PowerShell",
            ["Upack"] = "UPack",
            ["Xml"] = "XML",
            ["Json"] = "JSON"
        };

        protected ExtensibleItem(Type type)
        {
            // Name is the DisplayName if present, otherwise the first ScriptAlias; it is null when
            // neither attribute exists.
            this.Name = type.GetCustomAttributes<DisplayNameAttribute>()?.FirstOrDefault()?.DisplayName ?? type.GetCustomAttributes<ScriptAliasAttribute>()?.FirstOrDefault()?.Alias;
            // Unnamed or Undisclosed types set only Uninclused and an empty tag list. Type,
            // Description and the other properties stay null, and Category holds a null string, so
            // callers have to filter these items out.
            if (string.IsNullOrEmpty(this.Name) || type.GetCustomAttribute<UndisclosedAttribute>() != null)
            {
                this.Uninclused = true;
                this.Tags = new List<string>();
                return;
            }
            this.Description = type?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            this.Namespace = ScriptNamespaceAttribute.GetScriptNamespace(type, true);
            this.Aliases = type.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias).ToList();
            // Multiple examples are joined with a blank line (two CRLFs) between them.
            this.ExampleText = string.Join("\r\n\r\n", type.GetCustomAttributes<ExampleAttribute>()?.Select(e => e.Text) ?? Array.Empty<string>());
            this.Notes = type.GetCustomAttributes<NoteAttribute>().ToList();
            this.SeeAlso = type.GetCustomAttributes<SeeAlsoAttribute>().ToList();
            this.Tags = type.GetCustomAttributes<TagAttribute>()?.Select(t => t.Tag).ToList() ?? new List<string>();

            // Category comes from the first tag after TagTransform, or "General" if there are no
            // tags. For example, "file-system" becomes "File System" and "http" becomes "HTTP".
            this.Category = new ExtensibleItemCategory(Tags.Select(TagTransform).FirstOrDefault() ?? "General");

            this.DefaultProperty = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;

            // True when the component type implements ICustomArgumentMapper.
            this.CustomArgumentMapper = type.IsAssignableTo(typeof(ICustomArgumentMapper));

            this.Type = type;
        }

        public string Name { get; }
        public string Description { get; }
        public string Namespace { get; }
        public IList<string> Aliases { get; }
        public string DefaultProperty { get; }
        public Version Deprecated { get; }
        public string ExampleText { get; }
        public IList<NoteAttribute> Notes { get; }
        public IList<SeeAlsoAttribute> SeeAlso { get; }
        public IList<string> Tags { get; }
        public virtual string Title => this.Name;
        public bool CustomArgumentMapper { get; }
        public Type Type { get; }
        /// <summary>
        /// Escaped form of Name, used both as a file name and as the last URL segment.
        /// </summary>
        public string UrlName => EscapeUrl(this.Name);

        public ExtensibleItemCategory Category { get; }

        /// <summary>
        /// Example: category "File System" and name "Ensure File" give "file-system/ensure-file".
        /// </summary>
        public string RelativeUrl => this.Category.UrlCategory + "/" + this.UrlName;

        protected bool Uninclused { get; }
        /// <summary>
        /// The link's href is relative and prefixed by the item's TypeCategory. Its title attribute
        /// becomes the dialog title, and a missing description shows "(no description)".
        /// </summary>
        public virtual ISimpleControl ToIndexControl() => new SimplePageControl(
            new A(TypeCategory + "/" + RelativeUrl, this.Name) { Class = "doc-item-link", Attributes = { ["title"] = this.Name } },
            " - ",
            new Span(this.Description ?? "(no description)")
        );
        public abstract ISimpleControl ToControl(IList<ExtensibleItem> allItems, bool zip);
        public void WriteHtml(SlimHtmlTextWriter writer, IList<ExtensibleItem> allItems, bool zip)
        {
            this.ToControl(allItems, zip).WriteHtml(writer);
        }

        private static string TagTransform(string arg)
        {
            // Null, empty and one-character tags are returned unchanged, so a single lower-case
            // letter is not capitalized.
            if (string.IsNullOrEmpty(arg) || arg.Length < 2)
                return arg;

            // Each hyphen plus lower-case letter becomes a space plus that letter upper-cased,
            // e.g. "file-system" becomes "file System".
            string formatted = TagTransformRegex.Replace(arg, m => " " + m.Groups[1].Value.ToUpperInvariant());

            if (CanonicalTags.TryGetValue(formatted, out string? canonical))
                return canonical;

            // Upper-cases only the first character when no canonical spelling matched; the rest is
            // kept, e.g. "file System" becomes "File System".
            return char.ToUpperInvariant(formatted[0]) + formatted.Substring(1);
        }
    }

    /// <summary>
    /// Wraps a category string so equality, hashing and ordering ignore case; GroupBy and OrderBy
    /// merge and sort categories this way. The default value holds null and hashes to 0.
    /// </summary>
    protected readonly struct ExtensibleItemCategory : IEquatable<ExtensibleItemCategory>, IComparable<ExtensibleItemCategory>
    {
        public ExtensibleItemCategory(string category)
        {
            this.Category = category;
        }

        public string Category { get; }

        /// <summary>
        /// Example: "File System" becomes "file-system".
        /// </summary>
        public string UrlCategory => EscapeUrl(this.Category);

        public int CompareTo(ExtensibleItemCategory other)
        {
            return string.Compare(this.Category, other.Category, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(ExtensibleItemCategory other)
        {
            return string.Equals(this.Category, other.Category, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj)
        {
            return obj is ExtensibleItemCategory category && Equals(category);
        }

        public override int GetHashCode()
        {
            return this.Category is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.Category);
        }

        public override string ToString()
        {
            return this.Category;
        }
    }

    /// <summary>
    /// Adds an argument list and a sub-type to the base item. Both come from abstract hooks called
    /// inside this constructor, which run before any derived constructor body, so the hooks must
    /// not depend on fields the derived constructor sets.
    /// </summary>
    protected abstract class ExtensibleItem<TArgs, TSubType> : ExtensibleItem
        where TArgs : ExtensibleItemArgument
    {
        protected ExtensibleItem(Type type)
            : base(type)
        {
            this.Arguments = EnumerateArguments(type).ToList();
            this.SubType = this.GetSubType(type);
        }

        public IList<TArgs> Arguments { get; }
        public TSubType SubType { get; }

        protected abstract IEnumerable<TArgs> EnumerateArguments(Type type);
        protected abstract TSubType GetSubType(Type type);
    }

    protected abstract class ExtensibleItemArgument
    {
        protected ExtensibleItemArgument()
        {
        }

        /// <summary>
        /// Built from a property's attributes; a property with no attributes at all is marked
        /// Uninclused, and every other member stays at its default.
        /// </summary>
        protected ExtensibleItemArgument(PropertyInfo prop)
        {
            var attributes = prop.GetCustomAttributes().ToList();
            if (!attributes.Any())
            {
                this.Uninclused = true;
                return;
            }
            this.Attributes = attributes;
            // Each flag is true when at least one attribute of that type is present on the
            // property.
            this.Persistent = attributes.OfType<PersistentAttribute>().FirstOrDefault() != null;
            this.Required = attributes.OfType<RequiredAttribute>().FirstOrDefault() != null;
            this.OutputVariable = attributes.OfType<OutputAttribute>().FirstOrDefault() != null;
            // Falls back to the property's own name when there is no ScriptAlias attribute.
            this.ScriptAlias = attributes.OfType<ScriptAliasAttribute>().FirstOrDefault()?.Alias ?? prop.Name;
            this.DisplayName = attributes.OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName;
            this.Description = attributes.OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
            this.SeeAlso = attributes.OfType<SeeAlsoAttribute>().ToList();
            this.Info = prop;
        }

        public string DisplayName { get; }
        public string Description { get; }
        public PropertyInfo Info { get; }
        public bool Persistent { get; }
        public bool Required { get; }
        public string ScriptAlias { get; }
        public bool OutputVariable { get; }
        public IList<SeeAlsoAttribute> SeeAlso { get; }
        protected bool Uninclused { get; }
        protected IList<Attribute> Attributes { get; }

        /// <summary>
        /// Subclasses render this argument as a table row and receive the owning item for context.
        /// </summary>
        public abstract Tr AsTableRow(ExtensibleItem item);
    }

    private static string EscapeUrl(string s)
    {
        // Null passes through as null. Otherwise the text is lower-cased, whitespace and slashes
        // become hyphens, and remaining characters not allowed in a URI are percent-encoded, e.g.
        // "Ensure File" becomes "ensure-file".
        if (s == null) return null;
        return Uri.EscapeUriString(UrlReplaceRegex.Replace(s.ToLowerInvariant(), "-"));
    }
}
