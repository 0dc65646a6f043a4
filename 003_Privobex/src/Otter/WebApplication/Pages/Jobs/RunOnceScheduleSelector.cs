/*
 * Form control that chooses between running a job now and running it at a picked date and time,
 * with the picker shown only for "later" and the choice exposed as a nullable StartDate.
 */
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

internal sealed class RunOnceScheduleSelector : SimplePageControl
{
    private readonly Select ddlRunOnceSchedule;
    private readonly DateTimePicker ddlStartTime;

    public RunOnceScheduleSelector()
    {
        this.ddlRunOnceSchedule = new Select(
            new Option("Run now", "now"),
            new Option("Specify day/time to run", "later")
        );
        this.ddlStartTime = new DateTimePicker();

        this.Controls.Add(
            new SlimFormField
            (
                (LiteralHtml)"Start time:",
                new Div(this.ddlRunOnceSchedule),
                new Hideable(this.ddlStartTime)
                {
                    Hideable.ShowIf(this.ddlRunOnceSchedule, "later")
                }
            )
        );
    }
    public DateTime? StartDate
    {
        // Null (run now) while "Run now" is selected, whatever the picker holds.
        get => this.ddlRunOnceSchedule.SelectedValue == "later" ? this.ddlStartTime.Value : null;
        // Null selects "now"; any value selects "later" and fills the picker, so reading back
        // gives the same value.
        set
        {
            this.ddlRunOnceSchedule.SelectedValue = value == null ? "now" : "later";
            this.ddlStartTime.Value = value;
        }
    }
}
