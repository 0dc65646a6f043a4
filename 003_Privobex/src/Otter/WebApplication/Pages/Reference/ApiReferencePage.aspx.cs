/*
 * Renders a reference table of the stored procedures that the database reports as not internal,
 * with each one's inputs and outputs. The nested context runs "__GetStoredProcInfo" and maps its
 * rows to StoredProcInfo records. For each record, CreateChildControls looks up the public static
 * method of the same name on DB to get parameter names and types, and splits the CSV columns into
 * table and property names. It then adds two rows per procedure. The table is placed in the main
 * content under a banner, the reference tabs and an info box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.HttpArgs;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.SimpleHandlers.Api;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Reference
{
    [CanonicalUrl("/reference/api")]
    internal sealed class ApiReferencePage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The URL is built from the page type alone, because the page takes no arguments.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ApiReferencePage>();

        protected override void CreateChildControls()
        {
            // The first header cell is blank. Each procedure adds a full-width title row, then a
            // row whose second and third cells hold inputs and outputs.
            var table = new StyledTable(
                new StyledTableHeaderRow("", "Input", "Output")
            );
            var query = new GetStoredProcInfo();
            // Rows with Internal_Indicator set are dropped before any rendering.
            var storedProcInfos = query.GetSProcInfo().Where(dr => !dr.Internal_Indicator);
            foreach (var info in storedProcInfos)
            {
                var name = info.StoredProc_Name;
                var returnType = info.ReturnType_Name;
                // If DB has no public static method with this name, GetMethod returns null, the ?.
                // chain yields null, and the empty fallback makes the input cell show "none".
                // GetUnderlyingType unwraps nullable types, so an int? parameter shows as Int32
                // rather than Nullable`1.
                var parameters = typeof(DB).GetMethod(info.StoredProc_Name, BindingFlags.Static | BindingFlags.Public)?.GetParameters()
                    ?.Select(arg => (name: arg.Name, type: Nullable.GetUnderlyingType(arg.ParameterType) ?? arg.ParameterType))
                    ?? Enumerable.Empty<(string name, Type type)>();

                // A null CSV gives an empty array, and empty pieces are removed. For example,
                // "Orders,,Lines," becomes ["Orders", "Lines"]. Whitespace around names is kept.
                var dataTables = info.DataTableNames_Csv?.Split(',').Where(s => !string.IsNullOrEmpty(s)).ToArray() ?? Array.Empty<string>();
                var props = info.OutputPropertyNames_Csv?.Split(',').Where(s => !string.IsNullOrEmpty(s)).ToArray() ?? Array.Empty<string>();

                var row = (
                    StoredProc_Name: name,
                    ReturnType_Name: returnType,
                    InputParameters: parameters,
                    DataTableNames: dataTables,
                    OutputPropertyNames: props,
                    Description_Text: info.Description_Text,
                    Full_Description: info.Description_Text
                );

                // The named anchor lets a link jump to this procedure by its name. ColumnSpan 3
                // stretches the title across all three header columns.
                table.Rows.Add(new StyledTableRow(
                    new StyledTableCell(
                        new LiteralHtml($"<a name=\"{row.StoredProc_Name}\"></a>"),
                        new B(row.StoredProc_Name),
                        new LiteralHtml($"<br />{row.Description_Text}")
                    )
                    {
                        ColumnSpan = 3
                    }
                ));
                // Inputs are joined with line breaks as "name (Type)", or shown as "none" when the
                // sequence is empty. Outputs use the property names when there are any. Otherwise
                // the return type decides: a DataRow or DataTable shows the first table name, with
                // empty parentheses if there is none. A DataSet lists all tables, so "A,B" gives
                // "DataSet (A, B)". Any other type shows "none".
                table.Rows.Add(new StyledTableRow(
                    " ",
                    new StyledTableCell(
                        new LiteralHtml(
                            string.Join(
                                "<br />",
                                row.InputParameters.Select(p => $"{p.name} ({p.type.Name})").DefaultIfEmpty("<em>none</em>")
                            )
                        )
                    ),
                    new StyledTableCell(
                        new LiteralHtml(
                            (row.OutputPropertyNames.Length > 0)
                                ? string.Join("<br />", row.OutputPropertyNames)
                                : (row.ReturnType_Name == "DataRow")
                                    ? "DataRow (" + row.DataTableNames.FirstOrDefault() + ")"
                                    : (row.ReturnType_Name == "DataTable")
                                        ? "DataTable (" + row.DataTableNames.FirstOrDefault() + ")"
                                        : (row.ReturnType_Name == "DataSet")
                                            ? "DataSet (" + string.Join(", ", row.DataTableNames) + ")"
                                            : "<em>none</em>"
                        )
                    )
                ));
            }

            this.MainContent.Add(
                new Banner("Otter Native API Reference"),
                new ContentContainer(
                    new ReferenceTabs(ReferenceTabs.SelectedTab.Api),
                    InfoBox.Info(
                        "The Otter Native API is a low-level API that effectively wraps the Otter data layer, and this page contains auto-generated ",
                        "API methods. You should use other API endpoints when possible, as they are much easier to use and will likely not change from version-to-version. ",
                        "See our ",
                        PrivobexDocsLink.OtterApiEndpoints("Otter API Endpoints & Methods Documentation"),
                        " to learn more."
                    ),
                    new BorderBox(table)
                )
            );
        }

        /// <summary>
        /// The explicit implementation has an empty body, so this page adds no privilege condition
        /// of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        private sealed class GetStoredProcInfo : OtterDatabaseContext
        {
            public GetStoredProcInfo() : base(false)
            {
            }

            public IEnumerable<StoredProcInfo> GetSProcInfo()
            {
                // Execute runs the named procedure, and StrongDataReader maps each result row onto
                // a StoredProcInfo.
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__GetStoredProcInfo"));
            }
        }
    }
}
