/*
 * Holds priority names and integer ids for projects and for work orders, with ids rising with
 * priority: Low 10, Medium 20, High 30.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class PriorityConstants
  {
    public const string ProjectLow = "Low";
    public const int ProjectLowId = 10;
    public const string ProjectMedium = "Medium";
    public const int ProjectMediumId = 20;
    public const string ProjectHigh = "High";
    public const int ProjectHighId = 30;

    /// <summary>
    /// Work order priorities repeat the project names and ids exactly, so an id of 10 means Low in
    /// either set.
    /// </summary>
    public const string WorkOrderLow = "Low";
    public const int WorkOrderLowId = 10;
    public const string WorkOrderMedium = "Medium";
    public const int WorkOrderMediumId = 20;
    public const string WorkOrderHigh = "High";
    public const int WorkOrderHighId = 30;
  }
}
