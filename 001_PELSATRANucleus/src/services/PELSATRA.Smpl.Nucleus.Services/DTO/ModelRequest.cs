/*
 * Base request with an optional RelatedEntities list, null by default; the generic subclass adds a
 * typed Value.
 */
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Services
{
    public class ModelRequest : IModelRequest
    {
        public ModelRequest()
        {
        }

        public List<string> RelatedEntities { get; set; }
    }

    public class ModelRequest<T> : ModelRequest, IModelRequest<T>
    {
        public T Value { get; set; }
    }
}
