/*
 * Holds the short codes stored for first, second and third timesheet shifts.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class TimesheetShiftConstants
  {
    public const string FirstShift = "FS";
    public const string SecondShift = "SS";
    public const string ThirdShift = "TS";
  }
}
