#nullable enable
using System.Web.UI;

namespace Privobex.Web.ClientResources;

/// <summary>
/// A stylesheet that the application answers at a path of its own rather than a file under the resource base path.
/// </summary>
public sealed class DynamicCssResource : ScriptFileResource
{
    public DynamicCssResource(string resourcePath) => this.ResourcePath = resourcePath;

    protected override void Render(HtmlTextWriter writer, IClientResourceManager resourceManager)
    {
        writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
        writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
        writer.AddAttribute(HtmlTextWriterAttribute.Href, this.ResourcePath);
        writer.RenderBeginTag(HtmlTextWriterTag.Link);
        writer.RenderEndTag();
    }
}
