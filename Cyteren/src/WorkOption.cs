/*
 * Pairs a kind of work action with the item name it concerns.
 */
namespace Cyteren
{
    public enum OptionKind { Gather, Refine, Craft, DropRaw, DropRefined, Open, Search }
    public struct WorkOption { public OptionKind Kind; public string Item; }
}
