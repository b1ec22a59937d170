/*
 * Declares one empty input record per message model, each inheriting all of MessageInput's members
 * and marked for two-way AutoMapper maps to MessageInput and to its own model. Because the records
 * add nothing, name matching in these maps rests only on MessageInput's members.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.DTOs
{
    /// <summary>
    /// Each AutoMap attribute maps this record to the named type, and ReverseMap adds the map back;
    /// AutoMapper builds these maps only when it scans this assembly for attributes.
    /// </summary>
    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(WorkOrderMessage), ReverseMap = true)]
    public record WorkOrderMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(WorkOrderTaskMessage), ReverseMap = true)]
    public record WorkOrderTaskMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(OrderMessage), ReverseMap = true)]
    public record OrderMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(ProjectMessage), ReverseMap = true)]
    public record ProjectMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(TimesheetMessage), ReverseMap = true)]
    public record TimesheetMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(ShipmentMessage), ReverseMap = true)]
    public record ShipmentMessageInput: MessageInput;

    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(TimesheetRecordMessage), ReverseMap = true)]
    public record TimesheetRecordMessageInput: MessageInput;

    /// <summary>
    /// A new message model would need its own record with both attributes, following this pattern.
    /// </summary>
    [AutoMap(typeof(MessageInput), ReverseMap = true)]
    [AutoMap(typeof(ScheduledEventMessage), ReverseMap = true)]
    public record ScheduledEventMessageInput: MessageInput;
}
