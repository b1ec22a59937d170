/*
 * Sets the MudBlazor theme's light and dark palettes and a 2px default corner radius in the
 * constructor, so every new instance carries them.
 */
using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI;

/// <summary>The application's MudBlazor theme: its colours and type.</summary>
public class RenlaViaTheme : MudTheme
{
    public RenlaViaTheme()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#009999",
            Secondary = "#005f87",
            Tertiary = "#641e8c",
            AppbarBackground = "#000028",
            AppbarText = "#ffffff",
            DrawerBackground = "#ffffff",
            Background = "#f3f3f0",
            Surface = "#ffffff"
        };
        // Only four dark colours are set; the other PaletteDark properties keep the defaults that
        // MudBlazor gives them.
        PaletteDark = new PaletteDark
        {
            Primary = "#00cccc",
            Secondary = "#3296b9",
            Tertiary = "#9a5cbe",
            AppbarBackground = "#000028"
        };
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = "2px"
        };
    }
}
