using System.Globalization;
using Microsoft.AspNetCore.Http;
using Privobex.Otter.Web.Controls.Plans.ArgumentEditors;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ToPrivobexLib;
using Privobex.Web.DP;
using Xunit;

namespace Otter.Tests.Web;

public class ControlTreeTests
{
    [Fact]
    public void TreeIsWrittenWithTextAndAttributesEncoded()
    {
        var tree = new Div(
            "a <b> & c",
            new A("page?x=1&y=\"2\"", "link"),
            new StyledTable(new StyledTableHeaderRow("Name"), new StyledTableRow("<v>"))
        ) { Class = "box" };

        using var output = new StringWriter();
        using (var writer = new SlimHtmlTextWriter(output))
            tree.WriteHtml(writer);

        Assert.Equal(
            "<div class=\"box\">a &lt;b&gt; &amp; c<a href=\"page?x=1&amp;y=&quot;2&quot;\">link</a>"
            + "<table><tr><th>Name</th></tr><tr><td>&lt;v&gt;</td></tr></table></div>",
            output.ToString()
        );
    }

    [Fact]
    public void PostBackButtonRunsItsActionOnlyWhenItWasClicked()
    {
        int clicks = 0;
        ISimplePostControl clicked = new PostBackButtonLink("Save", () => clicks++);
        ISimplePostControl other = new PostBackButtonLink("Test", () => clicks += 10);

        clicked.SetValue("1");
        other.SetValue(null);
        clicked.ProcessValidPost();
        other.ProcessValidPost();

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void TimePickersReadBackTheirTimeInACultureWithItsOwnAmPmDesignators()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("ko-KR");
        try
        {
            var time = new TimeSpan(13, 30, 0);

            Assert.Equal(time, new TimePicker { TimeFromMidnight = time }.TimeFromMidnight);
            Assert.Equal(time, new AhTimePicker { TimeFromMidnight = time }.TimeFromMidnight);
            Assert.Equal(time, DpTimePicker.GetTimeFromMidnight(DpTimePicker.FormatTime(time)));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task SelectableTableSendsEachRowOfItsRowSourceWithItsCheckboxOnce()
    {
        var built = 0;
        var table = new AhTable
        {
            AllowSelecting = true,
            Key = "ids",
            GetRows = _ => Task.FromResult(new[] { "a", "b" }.Select(id => { built++; return new AhTableRow(id) { DataId = id }; }))
        };
        var native = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        var context = new System.Web.HttpContext(native);

        await ((ISimpleCallbackHandler)table).ProcessRequestAsync(context, "ahTable", "{\"skip\":0,\"take\":null,\"orderBy\":null,\"descending\":false}");
        context.Response.Flush();

        var rows = System.Text.Json.JsonSerializer.Deserialize<string[]>(((MemoryStream)native.Response.Body).ToArray())!;
        Assert.Equal(2, rows.Length);
        Assert.All(rows, row => Assert.Contains("type=\"checkbox\"", row));
        Assert.Equal(2, built);
    }

    [Fact]
    public void ArgumentMarkedForPasswordEditingIsEditedInAPasswordInput()
    {
        var field = new StringArgumentEditor(typeof(Credentials).GetProperty(nameof(Credentials.Password))).GetFormField();

        Assert.Contains("type=\"password\"", field.ToString());
    }

    private sealed class Credentials
    {
        [FieldEditMode(FieldEditMode.Password)]
        public string Password { get; set; }
    }
}
