namespace BriroRa.Desktop;

internal static class ObjectExtensions
{
    /// <summary>Runs the action on the value and hands the value on, for setting up a control inline.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
