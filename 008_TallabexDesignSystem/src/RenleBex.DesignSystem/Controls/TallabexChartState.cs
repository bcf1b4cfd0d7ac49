/*
 * Enumerates the display states that the performance chart chooses its drawing from.
 */
namespace RenleBex.DesignSystem.Controls;

public enum TallabexChartState
{
    Empty,
    Loading,
    Ready,
    Error
}
