/*
 * Enumerates the kinds of interaction target the game tells apart.
 */
namespace Cyteren
{
    public enum InteractKind
    {
        Node, Bench, Warehouse, RequestBoard, OrderBoard, DockSite,
        Peddler, Cat
    }
}
