/*
 * Generic wrappers for a timesheet GraphQL response's single or list root field.
 */
namespace PELSATRA.Nucleus.Client.UI.GraphQL.ResponseTypes;

public class TimesheetResponseType<Type>
{
    public Type Timesheet { get; set; }
}

public class TimesheetsResponseType<Type>
{
    public IEnumerable<Type> Timesheets { get; set; }
}
