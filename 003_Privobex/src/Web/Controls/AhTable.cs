/*
 * Renders a div-wrapped HTML table whose head and body hold row controls. When selecting, ordering
 * or paging is on, it also writes a script that calls AhTable.Init with the element ID and any
 * selected values. Later row fetches arrive as callbacks: ProcessRequestAsync reads skip, take,
 * orderBy and descending from a JSON argument and pulls rows from GetRowsAsync, or else GetRows.
 * It then prepends selection checkboxes and writes the rows as JSON. Posted checkbox values come
 * back through SetValues or ProcessPost into SelectedValues, which then decides each checkbox's
 * checked state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ToPrivobexLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Controls
{
    public class AhTable : Element, IMandatoryClientIdPolicyContainer, ISimplePostControl, ISimpleCallbackHandler, ISimplePostProcessor
    {
        public bool AllowPaging
        {
            // Each switch is stored as a data attribute holding "allow"; setting false writes
            // null, and the getter reads anything other than "allow" as off.
            get => this.Attributes["data-paging"] == "allow";
            set => this.Attributes["data-paging"] = value ? "allow" : null;
        }
        public int? PageLength
        {
            get => AH.ParseInt(this.Attributes["data-pagelength"]);
            set => this.Attributes["data-pagelength"] = value?.ToString();
        }
        /// <summary>
        /// Sizes offered in the page-size dropdown; rendering appends the current page length to
        /// this list, and duplicates are dropped only when the dropdown is built.
        /// </summary>
        public List<int> PageLengthOptions { get; } = new List<int> { 50, 100, 250, 500, 1000 };
        public AhTableHead Head { get; } = new AhTableHead();
        public AhTableBody Body { get; } = new AhTableBody();
        public bool AllowOrdering
        {
            get => this.Attributes["data-ordering"] == "allow";
            set => this.Attributes["data-ordering"] = value ? "allow" : null;
        }

        public bool AllowSelecting
        {
            get => this.Attributes["data-selecting"] == "allow";
            set => this.Attributes["data-selecting"] = value ? "allow" : null;
        }
        public string EmptyRowMessage
        {
            get => this.Attributes["data-emptyRowsMessage"];
            set => this.Attributes["data-emptyRowsMessage"] = value;
        }
        /// <summary>
        /// Row source that takes paging and ordering as one tuple; it is used only when
        /// GetRowsAsync is null, and it must apply skip and take itself.
        /// </summary>
        public Func<(int? skip, int? take, string orderBy, bool descending), Task<IEnumerable<AhTableRow>>> GetRows { get; set; }
        /// <summary>
        /// Preferred row source: it gets only the ordering filter and the request's cancellation
        /// token, and skip and take are applied afterwards to the stream it returns.
        /// </summary>
        public Func<AhTableFilter, CancellationToken, IAsyncEnumerable<AhTableRow>> GetRowsAsync { get; set; }
        public string[] SelectedValues { get; set; }
        /// <summary>
        /// Forced to true so the table always has a client ID, which the init script and the paging
        /// link anchors are built from.
        /// </summary>
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        /// <summary>
        /// Maps to the name attribute; ProcessPost reads posted values under this key, and callback
        /// checkboxes are given it as their name.
        /// </summary>
        public string Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        /// <summary>
        /// Counts cells in the first header row, falling back to the first body row, then 0; e.g.
        /// with no header and a first body row of three cells the result is 3.
        /// </summary>
        public int ColumnCount => this.Head.Rows.FirstOrDefault()?.Cells?.Count ?? this.Body.Rows.FirstOrDefault()?.Cells?.Count ?? 0;
        public AhTable() : base("div")
        {
            this.Classes.Add("ah-table");
            
            // Head and body become children here, so their Parent is this table, which the
            // ParentTable lookups on rows and cells depend on.
            this.Controls.Add(this.Head, this.Body);
        }
        public AhTable(AhTableHeaderRow headerRow, params AhTableRow[] bodyRows) : this()
        {
            this.Head.Rows.Add(headerRow);
            this.Body.Rows.Add((object)bodyRows);
        }
        public AhTable(params AhTableRow[] bodyRows) : this()
        {
            this.Body.Rows.Add((object)bodyRows);
        }

        public void AddRow(AhTableRow row)
        {
            this.Body.Rows.Add(row);
        }
        public void AddRow(string label, AhTableCell cell)
        {
            this.AddRow(new AhTableRow(label, cell));
        }

        public void AddRow(params object[] cells) => this.AddRow(new AhTableRow(cells));

        public void AddHeaderRow(AhTableRow row)
        {
            this.Head.Rows.Add((object)row);
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);
            
            // The init script is written after the element's own markup and only when at least one
            // client feature is on; an empty SelectedValues is sent as null.
            if (this.AllowSelecting | this.AllowOrdering | this.AllowPaging)
            {
                writer.WriteStartTag("script");
                writer.WriteAttribute("type", "text/javascript");
                writer.Write("$(document).ready(function() { ");
                writer.Write($"AhTable.Init('{this.ID}', ");
                Privobex.PrivobexLib.Util.JavaScript.WriteJson(writer, this.SelectedValues?.Length > 0 ? this.SelectedValues : null);
                writer.Write(");");
                writer.Write("});");
                writer.WriteEndTag();
            }
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("table");
            // The selectable class is put on the inner table element, not on the wrapper div.
            if (this.AllowSelecting)
                writer.WriteAttribute("class", "selectable");

            ((ISimpleControl)this.Head).WriteHtml(writer);
            ((ISimpleControl)this.Body).WriteHtml(writer);

            writer.WriteEndTag();
            if (this.AllowPaging)
            {
                var pageSize = new Select {Class="page-size"};
                // The configured length (50 when unset) and any numeric take from the query string
                // are both added, so the dropdown always contains them; e.g. PageLength 75 and
                // ?take=20 add 75 and 20, PageLength becomes 20, and the options become
                // 20,50,75,100,250,500,1000 with 20 selected.
                this.PageLengthOptions.Add(this.PageLength ?? 50);
                // A missing or non-numeric take leaves PageLength unchanged.
                this.PageLength = int.TryParse(PrivobexHttpContext.Current?.Request?.QueryString["take"], out var pl) ? pl : this.PageLength;
                this.PageLengthOptions.Add(this.PageLength ?? 50);
                pageSize.Items.AddRange(this.PageLengthOptions
                    .OrderBy(l => l)
                    .Distinct()
                    .Select(l => new Option(l.ToString(), l.ToString(), l == (this.PageLength ?? 50))));
                
                ((ISimpleControl)new ActionButtonContainer(
                    new Element("a", "« Previous")
                    {
                        Class = "paging previous",
                        Attributes = {
                            {"href", "#" + this.ID}
                        }
                    },
                    pageSize,
                    new Element("a", "Next »")
                    {
                        Class = "paging next",
                        Attributes =
                        {
                            {"href", "#" + this.ID}
                        }
                    }
                )).WriteHtml(writer);
            }
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new JavascriptResource("/controls/_ToPrivobexLib/ahtable.cs.js");
            yield return new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.css");
            // The dark-mode stylesheet comes after the base stylesheet and only when the page has
            // dark mode enabled.
            if (this.Page.IsDarkModeEnabled)
            {
                yield return new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.darkmode.css");
            }
        }

        async Task ISimpleCallbackHandler.ProcessRequestAsync(HttpContext context, string eventName, string eventArgument)
        {
            // Any other event name throws before the try block, so it is neither logged nor turned
            // into an error row.
            if (eventName != "ahTable")
                throw new InvalidOperationException("Expected event code ahTable.");

            try
            {
                // Having neither row source throws inside the try, so the client receives the
                // error row instead of a failed request.
                if (this.GetRows == null && this.GetRowsAsync == null) throw new InvalidOperationException("GetRows is not set");

                var data = JsonConvert.DeserializeObject<JObject>(eventArgument);
                // skip and take may be null, meaning start at the first row and apply no limit.
                var (skip, take, orderBy, descending) = (data["skip"].Value<int?>(), data["take"].Value<int?>(), data["orderBy"].Value<string>(), data["descending"].Value<bool>());
                IEnumerable<AhTableRow> rows;
                if (this.GetRowsAsync != null)
                {
                    // Example: skip 100 and take 50 pass over the first 100 streamed rows and
                    // collect the next 50; with a null take, every row after the skip is read.
                    var all = this.GetRowsAsync(new AhTableFilter(orderBy, descending), context.CancellationToken).Skip(skip ?? 0);
                    rows = await (take != null ? all.Take(take.Value) : all).ToListAsync(context.CancellationToken);
                }
                else
                {
                    // The result is materialized once, so the checkbox insertion below and the
                    // serialization enumerate the same row objects.
                    rows = (await this.GetRows((skip, take, orderBy, descending))).ToList();
                }
                // The checkbox cell goes in at position 0 of each row, matching the extra leading
                // cell that AhTableHeaderRow writes when selecting is on.
                if (this.AllowSelecting)
                {
                    foreach (var row in rows)
                    {
                        var input = new Element("input")
                        {
                            IsIdRequired = true,

                            Attributes =
                            {
                                {"type", "checkbox"},
                                {"name", this.Attributes["name"]},
                                {"value", row.DataId}
                            }
                        };
                        // A non-null SelectedValues alone decides the checked state; row.Selected
                        // counts only when SelectedValues is null.
                        if (this.SelectedValues?.Contains(row.DataId) ?? row.Selected)
                            input.Attributes.Add("checked", "checked");

                        var cb = new AhTableCell(input);

                        row.Controls.Insert(0, cb);
                    }
                }

                context.Response.ContentType = "application/json";
                context.Response.Write(SerializeData(rows));
            }
            catch (Exception ex)
            {
                // Errors are logged and answered with one row whose cell spans the first header
                // row's cell count, or 1 without a header, so the response keeps the same row JSON
                // shape.
                Logger.Log(MessageLevel.Error, ex.Message, null, ex.ToString(), ex);

                context.Response.ContentType = "application/json";
                context.Response.Write(SerializeData(new[]
                {
                    new AhTableRow(
                        new AhTableCell(InfoBlock.Error("An error occurred while retrieving rows."))
                        {
                            ColumnSpan = this.Head?.Rows?.FirstOrDefault()?.Cells?.Count ?? 1
                        }
                    )
                }));
            }
        }
        /// <summary>
        /// Stores the posted values and marks matching body rows as selected; rows that don't match
        /// keep their existing Selected flag, and a null array throws once any non-null body row is
        /// checked.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values)
        {
            this.SelectedValues = values;
            foreach (var row in this.Body.Rows.Where(r => r != null && values.Contains(r.DataId)))
            {
                row.Selected = true;
            }
        }

        void ISimplePostProcessor.ProcessPost(NameValueCollection form)
        {
            // With no form or no entry under Key, the selection becomes an empty array rather than
            // null, so every checkbox is rendered unchecked regardless of row.Selected.
            this.SelectedValues = (form?.GetValues(this.Key)) ?? new string[0];
        }

        /// <summary>
        /// Any ISimpleControl found anywhere in data is written as the string from its ToString,
        /// through the converter below.
        /// </summary>
        public static string SerializeData(object data)
        {
            return JsonConvert.SerializeObject(data, new AhTableDataConverter());
        }
        /// <summary>
        /// Serialize-only converter: CanConvert accepts every ISimpleControl type, and ReadJson
        /// always throws.
        /// </summary>
        private sealed class AhTableDataConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(ISimpleControl).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotImplementedException("This converter can only serialize ISimpleControls, it cannot deserialize them.");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is ISimpleControl control)
                {
                    writer.WriteValue(control.ToString());
                }
                else
                {
                    serializer.Serialize(writer, value);
                }
            }
        }
    }
}
