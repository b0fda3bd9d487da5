/*
 * Defines the five named states a PilotState value can take.
 */
namespace StoreOrganizer
{
    internal enum PilotState { Original, InBox, Delivered, WaitingForLabel, Unexpected }
}
