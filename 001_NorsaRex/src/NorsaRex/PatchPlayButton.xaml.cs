/*
 * A user control that shows the system shield icon and binds its own state to its DataContext. It
 * is hidden according to GameState through GameStateToVisibility, and it is disabled while IsBusy
 * is true through BoolInverter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for PatchPlayButton.xaml
    /// </summary>
    public partial class PatchPlayButton : UserControl
    {
        /// <summary>
        /// As a dependency property, ShieldIcon notifies bindings even though it is set after
        /// InitializeComponent.
        /// </summary>
        public static readonly DependencyProperty ShieldIconProperty = DependencyProperty.Register("ShieldIcon", typeof(BitmapSource), typeof(PatchPlayButton), new UIPropertyMetadata(null));
        public BitmapSource ShieldIcon
        {
            get { return (BitmapSource)GetValue(ShieldIconProperty); }
            set { SetValue(ShieldIconProperty, value); }
        }

        public PatchPlayButton()
        {
            InitializeComponent();
            System.Drawing.Icon icon = System.Drawing.SystemIcons.Shield;
            ShieldIcon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());


            // Both bindings are set in code and use relative paths, so they follow whatever
            // DataContext the control inherits.
            this.SetBinding(System.Windows.UIElement.VisibilityProperty, new System.Windows.Data.Binding("GameState") { Converter = new WpfUtil.GameStateToVisibility() });
            this.SetBinding(System.Windows.Controls.Control.IsEnabledProperty, new System.Windows.Data.Binding("IsBusy") { Converter = new WpfUtil.BoolInverter() });
        }
    }
}
