/*
 * Defines the elixir chain that raises a creature from one star tier to the next. Recipes are
 * looked up by exact id with Find, or by current tier with Next. Allowed checks that a recipe
 * starts at the creature's current tier. Each later elixir lists the previous elixir as its first
 * ingredient, so the tiers must be crafted in order.
 */
using System;

namespace TameMate.SoldaVia;

/// <summary>
/// Immutable recipe record. Items and Amounts are parallel arrays, so Amounts[i] is the count of
/// Items[i]. From and To are the star tiers before and after use.
/// </summary>
public sealed class AscensionRecipe0736
{
    public readonly string Id; public readonly string Tier; public readonly string Clone;
    public readonly int From, To, StationLevel;
    public readonly string[] Items; public readonly int[] Amounts;
    public AscensionRecipe0736(string id, string tier, int from, int to, int level, string clone, string[] items, int[] amounts)
    { Id=id; Tier=tier; From=from; To=to; StationLevel=level; Clone=clone; Items=items; Amounts=amounts; }
}

public static class AscensionCatalogue0736
{
    /// <summary>
    /// The entries form a chain: each From equals the previous To. Supreme jumps from 8 to 10, so
    /// no recipe starts at 9.
    /// </summary>
    public static readonly AscensionRecipe0736[] Recipes = new[]
    {
        new AscensionRecipe0736("TM_Elixir_Alpha", "Alpha",1,2,1,"MeadHealthMinor",new[]{"TM_AlphaBlood","Raspberry","TrophyNeck"},new[]{2,4,1}),
        new AscensionRecipe0736("TM_Elixir_Apex","Apex",2,3,1,"MeadStaminaMinor",new[]{"TM_ApexEssence","TM_AlphaBlood","Blueberries","TrophyGreydwarf"},new[]{2,2,4,1}),
        new AscensionRecipe0736("TM_Elixir_Frostborn","Frostborn",3,4,2,"MeadFrostResist",new[]{"TM_Elixir_Apex","FreezeGland","Honey","TrophyWolf"},new[]{1,4,8,1}),
        new AscensionRecipe0736("TM_Elixir_Primal","Primal",4,5,3,"MeadStaminaMinor",new[]{"TM_Elixir_Frostborn","Cloudberry","BarleyFlour","LoxMeat"},new[]{1,10,5,4}),
        new AscensionRecipe0736("TM_Elixir_Astral","Astral",5,6,4,"MeadTasty",new[]{"TM_Elixir_Primal","Sap","Eitr","BlackCore"},new[]{1,10,5,1}),
        new AscensionRecipe0736("TM_Elixir_Infernal","Infernal",6,7,5,"MeadHealthMinor",new[]{"TM_Elixir_Astral","SurtlingCore","Eitr","Coal"},new[]{1,10,10,20}),
        new AscensionRecipe0736("TM_Elixir_Ancestral","Ancestral",7,8,5,"MeadTasty",new[]{"TM_Elixir_Infernal","YggdrasilWood","Eitr","RoyalJelly"},new[]{1,20,15,10}),
        new AscensionRecipe0736("TM_Elixir_Supreme","Supreme",8,10,6,"MeadStaminaMinor",new[]{"TM_Elixir_Ancestral","TM_ApexEssence","TM_AlphaBlood","FlametalNew"},new[]{1,5,10,10})
    };
    /// <summary>
    /// Matches ids case-sensitively and returns null for a null or unknown id.
    /// </summary>
    public static AscensionRecipe0736 Find(string id){ if(id==null)return null; foreach(AscensionRecipe0736 r in Recipes) if(string.Equals(id,r.Id,StringComparison.Ordinal)) return r; return null; }
    /// <summary>
    /// Returns the first recipe whose From equals current. For example, Next(3) gives Frostborn,
    /// while Next(9) or Next(10) gives null.
    /// </summary>
    public static AscensionRecipe0736 Next(int current){ foreach(AscensionRecipe0736 r in Recipes) if(r.From==current) return r; return null; }
    public static bool Retired(string id){ return id=="TM_Elixir_Elemental"||id=="TM_Elixir_Undead"; }
    /// <summary>
    /// A recipe applies only at its exact starting tier, so Frostborn (From 3) is rejected at tier
    /// 2 or 4.
    /// </summary>
    public static bool Allowed(int current,AscensionRecipe0736 recipe){ return recipe!=null&&current==recipe.From; }
}
