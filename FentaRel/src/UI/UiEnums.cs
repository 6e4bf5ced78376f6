/*
 * UI enums for HUD actions, startup behaviour, panel navigation kinds and sleeve kinds.
 */
namespace FentaRel.UI
{
    internal enum HudAction
    {
        /// <summary>
        /// None is 0, so an unset HudAction defaults to no action.
        /// </summary>
        None = 0,
        SetHangers = 1,
        SetRacks = 2,
        WallSleeve = 3,
        Annotate = 4,
        Dimension = 5,
        ItemNumbering = 6,
        ConfigureDimension = 7,
        QuickTool = 8,
    }

    internal enum HudBarStartupAction { PreserveRevit, Show, Hide }

    internal enum PanelNavigationKind { NotNavigation, Popup, ApiRequired, Invalid }

    internal enum SleeveKind { Walls, Floors, Both, Footings }
}
