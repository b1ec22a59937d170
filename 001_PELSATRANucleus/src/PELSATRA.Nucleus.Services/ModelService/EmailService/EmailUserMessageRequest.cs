/*
 * Email request carrying an object, the user who owns it, and the message content.
 */
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Services
{
    public class EmailUserMessageRequest<TObj> : EmailServiceRequest where TObj : class
    {
        public TObj Item { get; set; }
        public User Owner { get; set; }  // owner of the object
        public string Content { get; set; }
    }
}
