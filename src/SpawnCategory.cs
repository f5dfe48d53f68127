/*
 * Eight spawn categories, numbered 0 (Guns) through 7 (Misc) in declaration order.
 */
namespace SpawnLab;

internal enum SpawnCategory
{
    Guns = 0,
    Melee,
    NPCs,
    Vehicles,
    Gadgets,
    Money,
    Props,
    Misc
}
