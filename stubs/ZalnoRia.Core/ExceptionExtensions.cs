// Stands in for ZalnoRia.Core's ExceptionExtensions.
namespace ZalnoRia.Core;

public static class ExceptionExtensions
{
    /// <summary>The exception and its inner exceptions, outermost first, each as "Type: message".</summary>
    public static IEnumerable<string> ExceptionsToStrings(this Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
            yield return $"{current.GetType().FullName}: {current.Message}";
    }
}
