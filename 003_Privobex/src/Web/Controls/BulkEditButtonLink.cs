/*
 * Button link that opens a modal whose URL carries the values currently held in a client-side
 * table. At render time it adds an empty Values parameter to Href. It then adds an onclick handler
 * that appends AhTable.GetValues for the table's ID and calls AhModal.Create with close and size
 * options.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web.Controls.ButtonLinks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Privobex.Web.Controls
{
    public class BulkEditButtonLink : ButtonLink
    {
        public BulkEditButtonLink() { }
        public BulkEditButtonLink(string href, string text, AhTable valuesTable) : base(href, text)
        {
            this.ValuesTable = valuesTable;
        }
        public int? ModalWidth { get; set; }
        public int? ModalHeight { get; set; }
        public bool? RefreshOnClose { get; set; }
        public string? RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        public AhTable? ValuesTable { get; set; }
        public string ValuesPropertyName { get; set; } = "Values";

        protected override Task BeforeWriteHtmlAsync()
        {
            // A separator is chosen based on whether Href already has a query. For example,
            // "/edit?x=1" becomes "/edit?x=1&Values=", and the table values are appended in the
            // browser when the link is clicked.
            this.Href += (this.Href.Contains("?") ? "&" : "?") + this.ValuesPropertyName + "=";
            var valueExpr = "this.href + AhTable.GetValues('" + this.ValuesTable?.ID + "')";

            JObject onClose = new JObject();

            // Only one close action is sent, in this order: refresh first, then redirect, then
            // partial update of the target IDs.
            if (this.RefreshOnClose == true)
                onClose.Add("refreshOnClose", this.RefreshOnClose);
            else if (!string.IsNullOrEmpty(this.RedirectToOnClose))
                onClose.Add("redirectToOnClose", this.RedirectToOnClose);
            else if (this.UpdateOnClose.HasTargets)
                onClose.Add("updateOnClose", new JArray(this.UpdateOnClose.GetTargetIds()));

            JObject modalArgs = new JObject();
            // Height and width are added only when set, so unset sizes are left to the modal's own
            // defaults.
            if (this.ModalHeight != null)
                modalArgs.Add("height", this.ModalHeight);
            if (this.ModalWidth != null)
                modalArgs.Add("width", this.ModalWidth);

            // The handler is appended to any existing onclick text, and its return value decides
            // whether the browser also follows the link.
            this.Attributes["onclick"] += $"return AhModal.Create({valueExpr}, {onClose.ToString(Formatting.None)}, {modalArgs.ToString(Formatting.None)});";
            return base.BeforeWriteHtmlAsync();
        }
    }
}
