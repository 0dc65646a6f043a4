/*
 * Edits a recurring schedule as Daily, Weekly, Monthly or a custom Quartz cron expression, showing
 * only the fields that apply to the chosen mode. A server validator checks the inputs for the
 * chosen mode. CronExpressionValue reads the controls and builds the cron text through
 * SimpleCronExpression, or for Custom returns the typed expression. Setting it parses an
 * expression back into the dropdowns, time picker and text box.
 */
using Privobex.Otter.Rafts;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;
using Quartz;

namespace Privobex.Otter.WebApplication.Pages.Jobs;

internal sealed class RecurringScheduleEditor : SimplePageControl
{
    private readonly Select ddlSchedule;
    private readonly TagTextBox2 ddlWeekdays;
    private readonly Select ddlDayOfMonth;
    private readonly AhTextInput txtCron;
    private readonly AhTimePicker txtScheduleTime;

    public RecurringScheduleEditor()
    {
        this.ddlSchedule = new Select(
            new Option("Every day", "Daily"),
            new Option("Weekly", "Weekly"),
            new Option("Monthly", "Monthly"),
            new Option("Custom", "Custom")
        );

        // Tags are the DayOfWeek enum names, which lets the getter parse them back with
        // Enum.Parse.
        this.ddlWeekdays = new TagTextBox2(Enum.GetNames(typeof(DayOfWeek)));

        // Days 1 to 31, with the same text and value, so the selected value parses straight to an
        // int.
        this.ddlDayOfMonth = new Select(from i in Enumerable.Range(1, 31) select new Option(i.ToString(), i.ToString()));

        this.txtCron = new AhTextInput
        {
            Placeholder = "0 0 0 * * ?"
        };

        this.txtScheduleTime = new AhTimePicker
        {
            IsIdRequired = true,
            Placeholder = "e.g. 12:00 am"
        };

        this.Controls.Add
        (
            new SlimFormField(
                "Schedule:",
                this.ddlSchedule,
                new SimpleServerValidator(
                    delegate
                    {
                        // A hidden editor always passes, so an unused schedule does not block the
                        // form.
                        if (!this.Visible)
                            return true;

                        if (this.ddlSchedule.SelectedValue == "Custom")
                        {
                            try
                            {
                                // Quartz throws on a malformed expression; its message becomes the
                                // validation error.
                                CronExpression.ValidateExpression(this.txtCron.Value.Trim());
                                return true;
                            }
                            catch (Exception ex)
                            {
                                return new ValidationResults(false, ex.Message);
                            }
                        }
                        else
                        {
                            // The built-in modes all need a run time, and Weekly also needs at
                            // least one day. Monthly always has a day selected.
                            if (this.txtScheduleTime.TimeFromMidnight == null)
                            {
                                return new ValidationResults(false, "Run at time is required.");
                            }

                            if (this.ddlSchedule.SelectedValue == "Weekly" && this.ddlWeekdays.SelectedTags.Count == 0)
                            {
                                return new ValidationResults(false, "At least one weekday must be selected.");
                            }

                            return true;
                        }
                    }
                )
            ),
            new Hideable(
                new SlimFormField
                (
                    "Run on weekdays:",
                    this.ddlWeekdays
                )
            )
            {
                Hideable.ShowIf(this.ddlSchedule, "Weekly")
            },
            new Hideable(
                new SlimFormField
                (
                    (LiteralHtml)"Run on day of month:",
                    this.ddlDayOfMonth,
                    new Hideable(
                        new InfoBox(
                            InfoBoxType.Warning,
                            "This will ",
                            new I("not"),
                            " run every month because not all months have those many days; consider using 1-28 if you this to run each month."
                        )
                    )
                    {
                        // The warning appears for days 29, 30 and 31, which some months do not
                        // have.
                        Hideable.ShowIf(this.ddlDayOfMonth, "29"),
                        Hideable.ShowIf(this.ddlDayOfMonth, "30"),
                        Hideable.ShowIf(this.ddlDayOfMonth, "31")
                    }
                )
            )
            {
                Hideable.ShowIf(this.ddlSchedule, "Monthly")
            },
            new Hideable(
                new SlimFormField
                (
                    "Schedule (cron format):",
                    this.txtCron
                )
                {
                    HelpText = new LiteralHtml("This cron expression determines when the repository will be checked for changes. See the <a target=\"_blank\" href=\"https://www.quartz-scheduler.net/documentation/quartz-3.x/tutorial/crontrigger.html\">Quartz Documentation</a> for information about this format as well as examples.")
                }
            )
            {
                Hideable.ShowIf(this.ddlSchedule, "Custom")
            },
            new Hideable(
                new SlimFormField
                (
                    (LiteralHtml)"Run at time:",
                    new Hideable(this.txtScheduleTime)
                    {
                        Hideable.NotRequiredIf(this.ddlSchedule, "Custom")
                    }
                )
            )
            {
                Hideable.HideIf(this.ddlSchedule, "Custom")
            }
        );
    }

    public string? CronExpressionValue
    {
        get
        {
            if (ddlSchedule.SelectedValue == "Custom")
            {
                return this.txtCron.Value;
            }
            else
            {
                var timeFromMidnight = this.txtScheduleTime.TimeFromMidnight;

                if (timeFromMidnight is null)
                    return null;

                var time = timeFromMidnight.GetValueOrDefault();
                var timeOfDay = $"{time.Seconds} {time.Minutes} {time.Hours}";

                // Evaluated lazily, so tags are parsed only when the Weekly branch enumerates
                // them.
                var weekdays = ddlWeekdays.SelectedTags.Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d));

                // Falls back to day 1 if the selected value does not parse.
                var dayOfMonth = Privobex.AH.ParseInt(this.ddlDayOfMonth.SelectedValue) ?? 1;

                // An unexpected mode value yields null rather than an expression.
                return ddlSchedule.SelectedValue switch
                {
                    "Daily" => SimpleCronExpression.BuildDaily(time).CronExpressionValue,
                    "Weekly" => SimpleCronExpression.BuildWeekly(time, weekdays).CronExpressionValue,
                    "Monthly" => SimpleCronExpression.BuildMonthly(time, dayOfMonth).CronExpressionValue,
                    _ => null,
                };
            }
        }
        set
        {
            var schedule = new SimpleCronExpression(value);
            // The schedule type's enum name is used as the option value, so it has to match one of
            // Daily, Weekly, Monthly or Custom.
            this.ddlSchedule.SelectedValue = schedule.ScheduleType.ToString();
            // Parsed weekdays are appended to any tags already selected.
            this.ddlWeekdays.SelectedTags.AddRange(schedule.Weekdays);
            this.ddlDayOfMonth.SelectedValue = schedule.DayOfMonth.ToString();
            this.txtScheduleTime.TimeFromMidnight = schedule.TimeFromMidnight;
            // The cron box is filled for every mode, so switching to Custom shows the loaded
            // expression.
            this.txtCron.Value = schedule.CronExpressionValue;
        }
    }
}
