/*
 * Names every panel a pattern can produce, and the front ribs that LayeredBody's torso filter
 * leaves out; with no explicit values, members take 0 to 19 in declaration order.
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
    LapelRight,
    FrontRibT0,
    FrontRibT1,
    FrontRibSoraT,
    FrontRibSoraPeel
}
