/*
 * A WPF user control that forwards its context-menu actions to the ReleaseProfile held as its
 * DataContext. The profile is cached in a field whenever DataContext changes, and each menu click
 * calls a method on that cached profile, so the handlers rely on DataContext already being a
 * ReleaseProfile. Just before the menu opens, its items are enabled or disabled from the profile's
 * GameState and IsBusy, and the header is set to the profile's title. The system shield icon is
 * turned into a WPF bitmap once, in the constructor, and reused for the repair item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for GameReleaseButton.xaml
    /// </summary>
    public partial class GameReleaseButton : UserControl
    {
        private ReleaseProfile m_releaseProfile_DC;
        public BitmapSource ShieldIcon { get; set; }

        public GameReleaseButton()
        {
            System.Drawing.Icon icon = System.Drawing.SystemIcons.Shield;
            // Int32Rect.Empty takes the whole icon. This runs before InitializeComponent, so
            // ShieldIcon already holds the bitmap when the XAML loads, because this plain property
            // sends no change notification.
            ShieldIcon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            InitializeComponent();
        }

        private void menuItem_SetPatchCache_Click(object sender, RoutedEventArgs e)
        {
            m_releaseProfile_DC.SetCacheDir();
        }

        private void menuItem_RunRepairTool_Click(object sender, RoutedEventArgs e)
        {
            m_releaseProfile_DC.RunRepairTool();
        }

        private void menuItem_OpenSaveGameDir_Click(object sender, RoutedEventArgs e)
        {
            m_releaseProfile_DC.OpenSaveDir();
        }

        //A little messy, but it's fine for now.
        private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A profile whose game is NotPresent gets every item disabled. Otherwise every item is
            // shown and is enabled only while the profile is not busy, so this check runs again on
            // each opening.
            if (m_releaseProfile_DC.GameState == WpfUtil.EGameState.EGameState_NotPresent)
            {
                //Disable all menu options if the game isn't installed.
                foreach (MenuItem item in contextMenu_ReleaseOptions.Items)
                    item.IsEnabled = false;
            }
            else
            {
                //Make everything visible
                foreach (MenuItem item in contextMenu_ReleaseOptions.Items)
                {
                    item.Visibility = Visibility.Visible;
                    item.IsEnabled = !m_releaseProfile_DC.IsBusy;
                }
                    
            }
            // A new Image element is built on every opening, while the shared bitmap is reused.
            menuItem_RunRepairTool.Icon = new System.Windows.Controls.Image { Source = ShieldIcon };
            // The header item is disabled so it acts as a label. For example, Title "Beta" shows
            // "Beta Options".
            menuItem_MainHeader.IsEnabled = false;
            menuItem_MainHeader.Header = m_releaseProfile_DC.Title + " Options";
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // `as` yields null when the new DataContext is not a ReleaseProfile.
            m_releaseProfile_DC = DataContext as ReleaseProfile;
        }

        private void menuItem_CommandLineArgs_Click(object sender, RoutedEventArgs e)
        {
            CommandLineSetter cmd = new CommandLineSetter();
            cmd.ChosenArgs = m_releaseProfile_DC.CommandLineArgs;

            // The dialog starts from the profile's current arguments. They are written back only
            // on a true result, so Cancel or closing the dialog (false or null) leaves them
            // unchanged.
            bool? res = cmd.ShowDialog();
            if (res == true)
            {
                m_releaseProfile_DC.CommandLineArgs = cmd.ChosenArgs;
            }
        }

        private void menuItem_OpenLatestPatcherLog_Click(object sender, RoutedEventArgs e)
        {
            m_releaseProfile_DC.OpenLatestPatcherLog();
        }
    }
}
