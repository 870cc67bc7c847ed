using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WpfUtil
{
    // This makes it easy to bind commands (like pressing a button :) )
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// Without a canExecute predicate the command is always enabled.
        /// </summary>
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute)
          : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null execute is rejected here so Execute never has to check for it.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public Boolean CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on input and
        /// focus changes; CommandManager.InvalidateRequerySuggested forces a re-query when state
        /// changes some other way.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

    }

    /// <summary>
    /// This class converts an the progress bar int value
    /// to text showing what percentage we're at.  If it's < 0, it returns ""
    /// </summary>
    public class ProgressIntToProgressText : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // The unboxing cast needs a boxed int exactly; a long or double source throws
            // InvalidCastException.
            int intValue = (int)value;

            // Zero is blanked as well as negatives, so a bar that hasn't started shows no text; 42
            // shows as "42%".
            if (intValue <= 0)
                return "";

            return intValue.ToString() + "%";
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            // One-way converters throw from ConvertBack, so bindings that use them must not be
            // TwoWay.
            throw new Exception("ProgressIntToProgressText is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to OnlineText.  If true, returns "Online", else returns "Offline"
    /// </summary>
    public class BoolToOnlineText : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // Non-null values must be bool; any other type throws on the cast.
            bool isOnline = (bool)value;
            return ((isOnline) ? "Online" : "Offline");
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToOnlineText is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to an online color.  If true, returns green, else returns red
    /// </summary>
    public class BoolToOnlineColor : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            bool isOnline = (bool)value;
            return (isOnline) ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Red);
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToOnlineColor is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to Visibility
    /// </summary>
    public class BoolToVisibility : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // Collapsed removes the element from layout, unlike Hidden, which keeps its space.
            return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to Visibility (inverted - true = Collapsed, false = Visible)
    /// </summary>
    public class InvertedBoolToVisibility : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // The inverse of BoolToVisibility: true collapses the element.
            return ((bool)value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to a background color (which is used in our menus)
    /// </summary>
    public class BoolToBackgroundColor : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // The hex string is parsed and a new brush built on each call; false gives a
            // transparent brush so whatever is behind the menu item shows through.
            return ((bool)value) ? new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF00AEEF"))) : new SolidColorBrush(Colors.Transparent);
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to a box color (which is used in our menus)
    /// </summary>
    public class BoolToTransparency : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            return ((bool)value) ? new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF232323"))) : new SolidColorBrush(Colors.Transparent);
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("BoolToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts a bool to not of itself (true to false, false to true.
    /// </summary>
    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            // Null counts as false, so it converts to true.
            if (null == value)
                return true;

            return ((bool)value) ? false : true;
        }

        /// <summary>
        /// Unlike the other converters this one also converts back, so it can sit on a TwoWay
        /// binding; inversion is its own inverse.
        /// </summary>
        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return true;

            return ((bool)value) ? false : true;
        }
    }

    /// <summary>
    /// This class converts an the game state into the appropriate text for the button
    /// </summary>
    public class GameStateToText : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // Unboxing requires the value to be an EGameState; Unavailable and any unnamed value
            // fall through to "UNAVAILABLE".
            switch ((EGameState)value)
            {
                case EGameState.EGameState_NotPresent:
                    return "INSTALL";
                case EGameState.EGameState_OutOfDate:
                    return "PATCH";
                case EGameState.EGameState_UpToDate:
                    return "PLAY";
                default:
                    return "UNAVAILABLE";
            }
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("GameStateToText is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// This class converts an the game state into the appropriate text for the patch version button (which determines whether we see it at all)
    /// </summary>
    public class PatchStateToVisibility : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            // Hidden rather than Collapsed keeps the button's layout space, so nearby elements
            // don't move when it appears.
            if (null == value)
                return Visibility.Hidden;

            // Only OutOfDate shows the button.
            switch ((EGameState)value)
            {
                case EGameState.EGameState_OutOfDate:
                    return Visibility.Visible;
                case EGameState.EGameState_Unavailable:
                case EGameState.EGameState_UpToDate:
                case EGameState.EGameState_NotPresent:
                default:
                    return Visibility.Hidden;
            }
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("GameStateToText is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// This class converts an the game state into the appropriate visibility of the game button (which is "hidden" if we can't connect for some reason
    /// </summary>
    public class GameStateToVisibility : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return Visibility.Hidden;

            // Every state except Unavailable is visible, including unnamed values.
            return ((EGameState)value == EGameState.EGameState_Unavailable) ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("GameStateToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts any lowercase text to uppercase
    /// </summary>
    public class AllCapsConverter : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "";

            // The value must be a string; ToUpper uses the current culture, not the culture
            // argument.
            return (value as string).ToUpper();
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("GameStateToVisibility is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// This class converts server state to color
    /// </summary>
    public class ServerStateToColor : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {

            if (null == value)
                return "";

            // Brushes members are shared frozen instances, so no brush is built per call; Unknown
            // and unnamed values give yellow.
            switch ((EServerStatus)value)
            {
                case EServerStatus.eServerStatus_Online:
                    return Brushes.Green;
                case EServerStatus.eServerStatus_Unavailable:
                    return Brushes.Red;
                case EServerStatus.eServerStatus_Unknown:
                default:
                    return Brushes.Yellow;
            }
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("ServerStateToColor is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// This class converts the server state to the text that appears on the button
    /// </summary>
    public class ServerStateToText : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            switch ((EServerStatus)value)
            {
                case EServerStatus.eServerStatus_Online:
                    return "ONLINE";
                case EServerStatus.eServerStatus_Unavailable:
                    return "OFFLINE";
                case EServerStatus.eServerStatus_Unknown:
                default:
                    return "UNKNOWN";
            }
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("ServerStateToColor is one-way, not meant to convert back from an int to text");
        }
    }

    /// <summary>
    /// Converts server state into hand cursor or arrow cursor
    /// </summary>
    public class ServerStateToCursor : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if (null == value)
                return "";

            // Online and Unavailable both get the hand cursor; only Unknown or unnamed states show
            // the arrow.
            switch ((EServerStatus)value)
            {
                case EServerStatus.eServerStatus_Online:
                case EServerStatus.eServerStatus_Unavailable:
                    return Cursors.Hand;
                case EServerStatus.eServerStatus_Unknown:
                default:
                    return Cursors.Arrow;
            }
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("ServerStateToColor is one-way, not meant to convert back from an int to text");
        }
    }

    public class ContextMenuItemCheckedColor : IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            // There is no null check here; the value must be a bool.
            if ((bool)value)
                return new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF434343")));
            else
                return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            throw new Exception("ContextMenuItemCheckedColor is one-way, not meant to convert back from a brush to a bool");
        }
    }

    /// This basically makes it so that we don't have to write a bunch of PropertyChanged.RaiseAsync() every time we need to implement the notification for something
    public class Notifier : INotifyPropertyChanged
    {
        /// Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// Raises PropertyChanged event
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call can't leave a null to invoke. Called with no argument from a
            // property setter, the compiler supplies that property's name.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
