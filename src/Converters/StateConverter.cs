/*
 * Tests a UIState against a parameter holding one state or a collection of states. It returns the
 * result as a bool, or as a Visibility that collapses the element when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Creative.MinecraftScan.Utils.States;

namespace Creative.MinecraftScan.Converters
{
  public class StateConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      bool active = false;

      if(value is UIState state)
      {
        active = (parameter is IEnumerable<UIState> paramEnum) ?
            paramEnum.Contains(state) :
            parameter is UIState paramState ? paramState == state :
            false;
      }

      // A bool? target does not match here and falls to the default-instance branch, which yields
      // null.
      if(targetType == typeof(bool))
      {
        return active;
      }
      else if(targetType == typeof(Visibility))
      {
        return active ? Visibility.Visible : Visibility.Collapsed;
      }
      return Activator.CreateInstance(targetType);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value;
    }
  }
}
