// Stand-in for the core plug-in (garneno.unitcreator): MC_Element, the elements the core's hit feel,
// sounds and looks are keyed by.
namespace GarneNo
{
    public enum MC_Element
    {
        None, Plain, Neutral, Physical, Fighting, Impact, Force, Blast, Crush, Quake, Earth, Fire, Ice,
        Water, Wind, Air, Lightning, Electric, Plasma, Energy, Chakra, Arcane, ArcaneCast, Psychic,
        Gravity, Sonic, Light, Holy, Healing, Dark, Darkness, Shadow, Black, Void, Death, Necro, Soul,
        Poison, Meat, Rage, Stand
    }
}
