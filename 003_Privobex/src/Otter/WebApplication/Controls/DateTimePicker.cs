/*
 * Combines a date input and a time picker in one div, shown as the date, the text " at ", then the
 * time, and exposes the pair as a single nullable DateTime.
 */
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class DateTimePicker : Div
{
    private readonly AhDateInput txtDate;
    private readonly TimePicker txtTime;

    public DateTimePicker()
    {
        this.txtDate = new AhDateInput();
        this.txtTime = new TimePicker
        {
            IsIdRequired = true
        };

        this.Class = "date-time-picker";

        this.Controls.Add(
            this.txtDate,
            " at ",
            this.txtTime
        );
    }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        return [PrivobexLibWebCR.jquery_timepicker];
    }

    public DateTime? Value
    {
        get
        {
            // The result is null whenever no date is entered, even if a time is set; a date with
            // no time gives that date at midnight (TimeOnly.MinValue).
            return this.txtDate?.Value?.ToDateTime(this.txtTime.Time ?? TimeOnly.MinValue);
        }
        set
        {
            // Splits the value into its date part and its time-of-day part; null clears both
            // inputs.
            this.txtDate.Value = value is DateTime d ? DateOnly.FromDateTime(d) : null;
            this.txtTime.Time = value is DateTime t ? TimeOnly.FromDateTime(t) : null;
        }
    }
}
