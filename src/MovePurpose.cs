/*
 * Classifies a move as a standalone transfer, a swap step, or depot fill.
 */
namespace StoreOrganizer
{
    internal enum MovePurpose { Standard, SwapBuffer, SwapTarget, SwapReturn, Depot }
}
