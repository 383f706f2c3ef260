/*
 * Lists the event algorithm options: Both, EventPointer or EventEstimation.
 */
namespace TACLibrary.Config
{
    public enum EventAlgorithmOption
    {
        Both,
        EventPointer,
        EventEstimation,
    }
}
