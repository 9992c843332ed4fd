// Stand-in for the game (Landfall.TABS): AssetType, the kinds of item the content database
// keeps. Spellings that name the same kind share its value.
public enum AssetType
{
    Unit,
    Units = Unit,
    Blueprint,
    Character,
    Faction,
    Weapon,
    WEAPON = Weapon,
    WeaponItem,
    Item,
    Melee,
    Mele = Melee,
    MeleeWeaponPreset,
    Throwable,
    Projectile,
    PROJECTILE = Projectile,
    Prop,
    FoliageProp,
    BodyPieces,
    Prefab,
    Effects,
    Fx,
    Status,
}
