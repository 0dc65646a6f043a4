/*
 * Header cell rendered as th that can carry a width and an ordering key. Before rendering, an
 * orderable cell compares its key with the orderBy query value. On a case-insensitive match it
 * adds an asc or desc class and a data-desc attribute, so the current sort shows in the markup.
 */
using System.Threading.Tasks;

namespace Privobex.Web.Controls
{
    public class AhTableHeaderCell : AhTableCell
    {
        public AhTableHeaderCell() : base("th")
        {
            
        }
        public AhTableHeaderCell(object content) : base("th", content)
        {
            
        }
        public AhTableHeaderCell(params object[] content) : base("th", content)
        {
            
        }

        public int? Width
        {
            get => AH.ParseInt(this.Attributes["width"]);
            set => this.Attributes["width"] = value?.ToString();
        }

        public string OrderByKey
        {
            get => this.Attributes["data-orderby"];
            // A non-empty key also adds the orderable class and clearing it removes the class, so
            // the class and the attribute stay in step.
            set
            {
                this.Attributes["data-orderby"] = value;
                if (!string.IsNullOrEmpty(value))
                {
                    this.Classes.Add("orderable");
                }
                else
                {
                    this.Classes.Remove("orderable");
                }
            }
        }

        protected override Task BeforeWriteHtmlAsync()
        {
            if (!string.IsNullOrEmpty(this.OrderByKey))
            {
                var currentOrderBy = this.Page?.Context?.Request?.QueryString["orderBy"];
                // Only "True" in any letter case counts as descending, and a missing or different
                // value means ascending; e.g. ?orderBy=Name&descending=true on a cell keyed "name"
                // adds class desc and data-desc "true".
                var currentDescending = string.Equals(this.Page?.Context?.Request?.QueryString["descending"], bool.TrueString, System.StringComparison.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(currentOrderBy) && currentOrderBy.Equals(this.OrderByKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    this.Classes.Add(currentDescending ? "desc" : "asc");
                    this.Attributes.Add("data-desc", currentDescending.ToString().ToLowerInvariant());
                }
            }

            return base.BeforeWriteHtmlAsync();
        }
    }
}
