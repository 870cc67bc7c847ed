/*
 * Maps a ReleaseProfile to a Visibility from its PatchTarget, for one-way bindings.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Linq;

namespace NorsaRex
{
    public class PatchTargetToVisibility : IValueConverter
    {

        public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With no profile, Hidden keeps the element's layout space.
            if (value == null)
                return System.Windows.Visibility.Hidden;

            ReleaseProfile gameProfile = (ReleaseProfile)value;
            switch (gameProfile.PatchTarget)
            {
                case EPatchTarget.eStable:
                case EPatchTarget.eStage:
                case EPatchTarget.eTournament:

                    // Stable, Stage and Tournament targets show only when a release is available.
                    // Otherwise Collapsed removes them from layout.
                    if (gameProfile.IsReleaseAvailable)
                        return Visibility.Visible;
                    else
                        return Visibility.Collapsed;

                case EPatchTarget.eProduction:
                case EPatchTarget.eTestStage:
                // Production, TestStage and any unlisted target are always visible.
                default:

                    return System.Windows.Visibility.Visible;
            }

            
        }

        public object ConvertBack(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter is one-way, and any call here throws.
            throw new Exception("GameStateToText is one-way, not meant to convert back from an int to text");
        }
    }
}
