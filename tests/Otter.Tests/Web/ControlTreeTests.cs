using System.Globalization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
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

        // Text and attribute values are both encoded, and the quotes inside an attribute become
        // &quot;.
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

        // "1" marks the button that was clicked and null the one that was not. Only the first
        // action runs, so the total is 1 and not 11.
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
        // ko-KR has its own AM/PM designators, so formatting and parsing run with non-English
        // ones. The finally block puts the thread's culture back for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("ko-KR");
        try
        {
            // 13:30 is past noon, so the PM designator is written.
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
}
