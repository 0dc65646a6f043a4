/*
 * Shows a script as a link to its editor popup, or as an error block when the script cannot be
 * loaded. The constructors chain from a type and scoped name to a parsed id, then to loaded item
 * results. When the script exists, a link and a hidden plain-text span with the same display name
 * are both added. Enabled swaps which of the two is visible.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using static Privobex.Otter.WebApplication.Extensions;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class ScriptHyperlink : SimplePageControl
    {
        private readonly PopupHyperlink scriptLink;
        private readonly Span scriptName;

        private readonly RaftItemLoadResults scriptInfo;

        /// <summary>
        /// Parsing and loading happen in the constructor chain, so this control performs the item
        /// lookup as soon as it is created.
        /// </summary>
        public ScriptHyperlink(RaftItemType type, string scopedName) : this(RaftItemId.TryParse(type, scopedName))
        {
        }
        public ScriptHyperlink(RaftItemId scriptId) : this(RaftItems.GetItem(scriptId))
        {
        }
        public ScriptHyperlink(RaftItemLoadResults info)
        {
            this.scriptInfo = info;

            if (info.Exists)
            {
                this.scriptLink = new PopupHyperlink
                {
                    Href = ScriptEditorHandler.BuildUrl(this.scriptInfo.RaftItemId),
                    InnerText = this.scriptInfo.ScriptDisplayName,
                    Visible = true
                };

                // Shown in place of the link when Enabled is set to false, so the name stays
                // visible without being clickable.
                this.scriptName = new Span(this.scriptInfo.ScriptDisplayName)
                {
                    Visible = false
                };

                AhControls.Add(this.Controls, this.scriptLink, this.scriptName);
            }
            else
            {
                // A missing or failed script shows its scoped name as an error block, with the
                // load error as the hover title.
                var errorBlock = new InfoBlock(info.ScopedName)
                {
                    BlockType = InfoBlockType.Error,
                };
                errorBlock.Attributes.Add("title", info.Error);
                this.Controls.Add(errorBlock);
            }
        }

        public bool Enabled
        {
            // With no link (the error case) it reports true, and the setter below does nothing.
            get => this.scriptLink?.Visible ?? true;
            set
            {
                if (this.scriptLink == null)
                    return;

                this.scriptLink.Visible = value;
                this.scriptName.Visible = !value;
            }
        }
    }

}
