/*
 * Holds the string keys that name event effects, plus two enums that classify items and jobs;
 * nothing here has behaviour.
 */
namespace Cyteren.Core;

public static class EventEffects
{
    public const string None = "none";
    public const string BuffAll = "buff_all";
    public const string GatherBonus = "gather_bonus";
    public const string WarehouseAdd = "warehouse_add";
    public const string Peddler = "peddler";
    public const string MealBuffMult = "meal_buff_mult";
    public const string LostCat = "lost_cat";
    public const string FirstFillBonus = "first_fill_bonus";
}

/// <summary>
/// Raw is value zero, so an unset ItemKind field defaults to Raw.
/// </summary>
public enum ItemKind { Raw, Refined, Part, Tool }

public enum JobKind { Gather, Refine, Craft, SearchCat }
