/*
 * Attribute that carries a view color and a title flag; it applies once each to classes, methods,
 * properties, fields or parameters.
 */
namespace PELSATRA.Nucleus;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class CardViewAttribute : Attribute
    {
        public ViewColor Color { get; set; }
        public bool IsTitle { get; set; }

        public CardViewAttribute() { }
    }
