/*
 * Names every panel a pattern can produce; with no explicit values, members take 0 to 15 in
 * declaration order.
 */
namespace NorroRia.Pattern;

public enum PanelId
{
    Front,
    Back,
    LeftSleeve,
    RightSleeve,
    CollarStand,
    CollarFall,
    Skirt,
    CollarFallRight,
    PantsFrontLeft,
    PantsFrontRight,
    PantsBackLeft,
    PantsBackRight,
    FrontLeft,
    FrontRight,
    LapelLeft,
    LapelRight
}
