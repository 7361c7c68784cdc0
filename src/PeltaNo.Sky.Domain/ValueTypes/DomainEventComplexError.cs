/*
 * Holds a settable error message key paired with a long return code.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
    public class DomainEventComplexError
    {
        public string ErrorMessageKey { get; set; }
        public long ReturnCode { get; set; }
    }
}
