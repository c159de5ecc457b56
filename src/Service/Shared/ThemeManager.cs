/*
 * Applies a seasonal look to the window elements passed in. Only when the local clock is in month
 * 12 does it show the decoration grid and restyle the drop shadow; otherwise it leaves them alone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PDV_Launcher.Service.Shared
{
    public static class ThemeManager
    {
        public static void AplicarTemaSazonal(Grid decorationGrid, Border rootBorder, DropShadowEffect shadow)
        {
            try
            {
                // Outside December nothing is reset, so elements restyled earlier keep that look.
                if (DateTime.Now.Month == 12)
                {
                    if (decorationGrid != null)
                        decorationGrid.Visibility = Visibility.Visible;

                    if (shadow != null)
                    {
                        shadow.Color = (Color)ColorConverter.ConvertFromString("#D32F2F");
                        shadow.Opacity = 0.5;
                        shadow.BlurRadius = 35d;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
