/*
 * Turns effect keys into titles shown to the player. Describe looks the key up in a fixed table
 * and, for keys not listed there, builds a title with Prettify by turning separators into spaces
 * and capitalizing each word.
 */
using System.Collections.Generic;
using System.Text;

namespace PriroTia;

// Readable titles for effect keys. An unknown key is prettified rather than shown raw.
public static class EffectNames
{
    /// <summary>
    /// Lookups are case-sensitive, so "Zero_G" misses the "zero_g" entry and gets prettified.
    /// </summary>
    private static readonly Dictionary<string, string> NAMES = new()
    {
        { "fill_shelf",         "Shelf Fairy" },
        { "fill_category",      "Aisle Restock" },
        { "place_one",          "Helping Hand" },
        { "empty_nearby",       "Shelf Quake" },
        { "empty_category",     "Clean Sweep" },
        { "empty_all",          "Store Reset" },
        { "throw_shelf_duck",   "Escapee" },
        { "lock_shelves",       "Stocktake" },
        { "duck_rain",          "Duck Rain" },
        { "duck_pile",          "Duck Avalanche" },
        { "duck_scatter",       "Restock the Floor" },
        { "duck_magnet",        "Duck Magnet" },
        { "zero_g",             "Zero-G Aisle" },
        { "quack_attack",       "Quack Attack" },
        { "giant_ducks",        "Giant Ducks" },
        { "tiny_ducks",         "Tiny Ducks" },
        { "rainbow_ducks",      "Rainbow Ducks" },
        { "duck_radar",         "Duck Radar" },
        { "sugar_rush",         "Sugar Rush" },
        { "molasses",           "Molasses" },
        { "moon_boots",         "Moon Boots" },
        { "lead_boots",         "Lead Boots" },
        { "butterfingers",      "Butterfingers" },
        { "deep_pockets",       "Deep Pockets" },
        { "shrunk_pockets",     "Shrunk Pockets" },
        { "cannon_arm",         "Cannon Arm" },
        { "noodle_arm",         "Noodle Arm" },
        { "statue",             "Statue" },
        { "reverse_controls",   "Reverse Controls" },
        { "fisheye",            "Fisheye" },
        { "tunnel_vision",      "Tunnel Vision" },
        { "invert_look",        "Inverted Look" },
        { "twitchy",            "Twitchy Mouse" },
        { "sluggish_mouse",     "Sluggish Mouse" },
        { "drunk",              "Duck Beer" },
        { "tip_jar",            "Tip Jar" },
        { "big_tip",            "Big Spender" },
        { "pickpocket",         "Pickpocket" },
        { "robbery",            "Register Robbery" },
        { "lucky_roll",         "Lucky Roll" },
        { "overclock",          "Overclocked" },
        { "rusty",              "Rusty Abilities" },
        { "auto_shelf_party",   "Auto-Shelf Party" },
        { "auto_shelf_off",     "Manual Labour" },
        { "bomb_delivery",      "Bomb Delivery" },
        { "bomb_ring",          "Ring of Fire" },
        { "hot_potato",         "Hot Potato" },
        { "mega_bombs",         "Mega Bombs" },
        { "slow_mo",            "Slow Motion" },
        { "fast_forward",       "Fast Forward" },
        { "freeze",             "Duck Freeze" },
        { "lights_out",         "Lights Out" },
        { "disco",              "Disco Aisle" },
    };

    public static string Describe(string code)
    {
        // Null and empty keys both get a generic phrase and never reach Prettify.
        if (string.IsNullOrEmpty(code)) return "an effect";
        return NAMES.TryGetValue(code, out var name) ? name : Prettify(code);
    }

    private static string Prettify(string code)
    {
        var sb = new StringBuilder(code.Length);
        // Starts true so the first character is capitalized.
        var capitalize = true;
        foreach (var c in code)
        {
            // Each hyphen or underscore becomes its own space, so "super__fast" turns into "Super
            // Fast" with two spaces.
            if (c == '-' || c == '_')
            {
                sb.Append(' ');
                capitalize = true;
            }
            else
            {
                // Only the first letter of each word is changed; the rest keep their case, so
                // "ABC_def" becomes "ABC Def".
                sb.Append(capitalize ? char.ToUpperInvariant(c) : c);
                capitalize = false;
            }
        }
        // For example "double-jump_x" comes back as "Double Jump X".
        return sb.ToString();
    }
}
