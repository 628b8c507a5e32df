/*
 * Holds a caller number and an optional name; DisplayText gives "name (number)", or the number
 * alone when the name is blank.
 */
namespace SoltaDor.Sip;

public class IncomingCallInfo
{
    public string CallerId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public string DisplayText => string.IsNullOrWhiteSpace(DisplayName)
        ? CallerId
        : $"{DisplayName} ({CallerId})";
}
