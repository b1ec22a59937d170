/*
 * Shows a MudBlazor dialog for entering one timesheet record: a date, standard hours, optional
 * overtime hours and a shift. Field edits go into a TimesheetRecordInput, and every field change
 * revalidates the whole form. The form's validity flag turns the Add button on or off. The date
 * validator also picks the timesheet whose pay period contains the date and stores its id on the
 * input. Add copies the date and TaskId into the input and closes the dialog with it as an Ok
 * result. Cancel closes the dialog without a value.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs
{
    [Authorize]
    public class AddTimesheetRecord : ComponentBase
    {
        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog service; Add and Cancel close the dialog
        /// through it.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; }

        [Parameter] public int TaskId { get; set; }
        /// <summary>
        /// Timesheets the date may fall into; ValidateDate searches them in order and uses the
        /// first match.
        /// </summary>
        [Parameter]
        public IEnumerable<TimesheetViewModel> AvailableTimesheets { get; set; } = Enumerable.Empty<TimesheetViewModel>();

        [Inject] private SessionState SessionState { get; set; }

        private TimesheetRecordInput _input = new TimesheetRecordInput();
        private DateTime? _date = DateTime.Today;

        /// <summary>
        /// Accepts unsigned decimal text with no leading zero before another digit and a fraction
        /// of .25, .5, .75 or .0 plus any trailing zeros. For example, "1.50" and "2.25" match,
        /// while "0.3", "07" and "-1" do not.
        /// </summary>
        private Regex _positiveQuarterHourRegex = new Regex(@"^(?!0\d)\d+(?:[\.](?:25|5|75|0)0*)?$", RegexOptions.IgnoreCase);

        private MudForm form;
        private bool _isValid;

        /// <summary>
        /// Assigned in OnInitialized, because a field initializer cannot reference the instance
        /// regex or AvailableTimesheets.
        /// </summary>
        private Func<decimal, bool> ValidateStandard;
        private Func<decimal?, bool> ValidateOvertime;
        private Func<DateTime?, bool> ValidateDate;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers must stay fixed per call site so Blazor can diff renders; the
            // gaps between field groups keep each component's attributes from colliding.
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
            builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderDialogActions);
            builder.CloseComponent();
        }

        private void RenderDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudForm>(0);
            builder.AddAttribute(1, "Model", (object)_input);
            // Runs whole-form validation on each field change, so the IsValidChanged callback
            // keeps _isValid current. The form reference is captured during rendering, so it
            // already exists by the time a field can change.
            builder.AddAttribute(2, "FieldChanged", EventCallback.Factory.Create<FormFieldChangedEventArgs>(this, () => form.Validate()));
            builder.AddAttribute(3, "IsValid", _isValid);
            builder.AddAttribute(4, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isValid = value));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderFormFields);
            builder.AddComponentReferenceCapture(6, reference => form = (MudForm)reference);
            builder.CloseComponent();
        }

        private void RenderFormFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDatePicker>(0);
            builder.AddAttribute(1, "Label", "Date");
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Margin", Margin.Dense);
            builder.AddAttribute(4, "Validation", (object)ValidateDate);
            builder.AddAttribute(5, "Required", true);
            // ValidateDate returns false for a date outside every timesheet's pay period, and also
            // for a null date.
            builder.AddAttribute(6, "ErrorText", "Date isn't within any timsheet's paycycle");
            builder.AddAttribute(7, "Date", (object)_date);
            builder.AddAttribute(8, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _date = value));
            builder.CloseComponent();

            builder.OpenComponent<MudNumericField<decimal>>(10);
            builder.AddAttribute(11, "Format", "N2");
            builder.AddAttribute(12, "Step", 0.25m);
            builder.AddAttribute(13, "Min", 0m);
            builder.AddAttribute(14, "Label", "Standard");
            builder.AddAttribute(15, "Variant", Variant.Outlined);
            builder.AddAttribute(16, "Margin", Margin.Dense);
            builder.AddAttribute(17, "Validation", (object)ValidateStandard);
            builder.AddAttribute(18, "Required", true);
            builder.AddAttribute(19, "ErrorText", "Hours need to be in 15 minute increments and have to be greater than 0.");
            builder.AddAttribute(20, "Value", _input.RegularHours);
            builder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => _input.RegularHours = value));
            builder.CloseComponent();

            // Uses a nullable decimal so overtime can be left empty; ValidateOvertime accepts
            // null.
            builder.OpenComponent<MudNumericField<decimal?>>(30);
            builder.AddAttribute(31, "Format", "N2");
            builder.AddAttribute(32, "Step", (decimal?)0.25m);
            builder.AddAttribute(33, "Label", "Overtime");
            builder.AddAttribute(34, "Variant", Variant.Outlined);
            builder.AddAttribute(35, "Margin", Margin.Dense);
            builder.AddAttribute(36, "Validation", (object)ValidateOvertime);
            builder.AddAttribute(37, "Required", true);
            builder.AddAttribute(38, "ErrorText", "Hours need to be in 15 minute increments");
            builder.AddAttribute(39, "Value", (object)_input.OvertimeHours);
            builder.AddAttribute(40, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => _input.OvertimeHours = value));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<string>>(50);
            // Turns the stored shift code into display text with Humanizer; the item labels use
            // the same transform.
            builder.AddAttribute(51, "ToStringFunc", new Func<string, string>(s => s.Humanize().Titleize()));
            builder.AddAttribute(52, "Variant", Variant.Outlined);
            builder.AddAttribute(53, "Margin", Margin.Dense);
            builder.AddAttribute(54, "Dense", true);
            builder.AddAttribute(55, "Value", _input.Shift);
            builder.AddAttribute(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _input.Shift = value));
            builder.AddAttribute(57, "ChildContent", (RenderFragment)RenderShiftItems);
            builder.CloseComponent();
        }

        private void RenderShiftItems(RenderTreeBuilder builder)
        {
            RenderShiftItem(builder, 0, "FS");
            RenderShiftItem(builder, 10, "SS");
        }

        /// <summary>
        /// Places Value at sequence + 1 and ChildContent at sequence + 2, so callers space their
        /// items at least three apart. The calls above use 0 and 10.
        /// </summary>
        private static void RenderShiftItem(RenderTreeBuilder builder, int sequence, string shift)
        {
            builder.OpenComponent<MudSelectItem<string>>(sequence);
            builder.AddAttribute(sequence + 1, "Value", shift);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, shift.Humanize().Titleize())));
            builder.CloseComponent();
        }

        private void RenderDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "Variant", Variant.Filled);
            builder.AddAttribute(2, "Color", Color.Dark);
            builder.AddAttribute(3, "FullWidth", true);
            builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(10);
            builder.AddAttribute(11, "Variant", Variant.Filled);
            builder.AddAttribute(12, "Color", Color.Primary);
            builder.AddAttribute(13, "FullWidth", true);
            // Disabled until the form reports valid, so Add only runs after every validator,
            // including the date check, has passed.
            builder.AddAttribute(14, "Disabled", !_isValid);
            builder.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Add")));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Formats with the invariant culture so the regex always sees '.' as the decimal
            // separator. For example, 7.75m becomes "7.75", which matches.
            ValidateStandard = (v) => _positiveQuarterHourRegex.Match(v.ToString(CultureInfo.InvariantCulture)).Success;
            // A null value passes. The >= 0 check adds nothing beyond the regex, which already
            // rejects a minus sign.
            ValidateOvertime = (v) => v == null ? true : _positiveQuarterHourRegex.Match(v.Value.ToString(CultureInfo.InvariantCulture)).Success && v >= 0;
            
            ValidateDate = (v) =>
            {
                // The bounds are inclusive. If v is null, both lifted comparisons are false, so no
                // timesheet matches.
                var timesheet = AvailableTimesheets.
                    FirstOrDefault(t => t.PayPeriodStartDate <= v && v <= t.PayPeriodEndDate);

                // TimesheetId is written only on a match. After a failed date the input keeps the
                // id from the last matching date, but the form is then invalid.
                if (timesheet != null) _input.TimesheetId = timesheet.Id;
                
                return timesheet != null;
            };

            // Writes each available pay period to the console for diagnostics.
            foreach (var t in AvailableTimesheets) Console.WriteLine($"Timesheet Start ({t.PayPeriodStartDate.ToShortDateString()}) - End({t.PayPeriodEndDate.ToShortDateString()})");
         }

        void Add()
        {
            // Reads _date.Value, which throws if the date is null. A valid form implies a date
            // that passed ValidateDate, and ValidateDate rejects null.
            _input.Date = _date.Value;
            _input.TaskId = TaskId;

            // Returns the same _input instance the form edited, with TimesheetId already set by
            // ValidateDate.
            MudDialog.Close(DialogResult.Ok<TimesheetRecordInput>(_input));
        }

        void Cancel() => MudDialog.Cancel();

    }
}
