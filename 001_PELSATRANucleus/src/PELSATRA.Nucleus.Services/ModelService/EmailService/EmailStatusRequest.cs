/*
 * Email request describing a status change on an object of type TObj.
 */
namespace PELSATRA.Nucleus.Services
{
    public class EmailStatusRequest<TObj> : EmailServiceRequest where TObj : class
    {
        public TObj Value { get; set; }
        public string NextStatus { get; set; } = "";
        public string PreviousStatus { get; set; } = "";
        /// <summary>
        /// When TObj is Invoice, the default subject reads "Invoice has been updated".
        /// </summary>
        public string Subject { get; set; } = typeof(TObj).Name + " has been updated";
    }
}
