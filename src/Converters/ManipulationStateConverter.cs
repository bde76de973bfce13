/*
 * Binding converter that tests a ManipulationState against a parameter holding either one state or
 * a collection of states. It returns the match as a bool, a Visibility or a Cursor. ConvertBack
 * turns true into the parameter state and false into null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Creative.MinecraftScan.Utils.States;

namespace Creative.MinecraftScan.Converters
{

  public class ManipulationStateConverter : IValueConverter
  {
    /// <summary>
    /// Gives the cursor used when each state is active, and every ManipulationState member has an
    /// entry.
    /// </summary>
    private Dictionary<ManipulationState, Cursor> CursorMap;

    public ManipulationStateConverter()
    {
      CursorMap = new Dictionary<ManipulationState, Cursor>();
      CursorMap.Add(ManipulationState.Rotate, Cursors.SizeAll);
      CursorMap.Add(ManipulationState.Translate, Cursors.SizeAll);
      CursorMap.Add(ManipulationState.Scale, Cursors.SizeAll);
      CursorMap.Add(ManipulationState.Zoom, Cursors.Arrow);
      CursorMap.Add(ManipulationState.Select, Cursors.Hand);
      CursorMap.Add(ManipulationState.None, Cursors.Arrow);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      bool active = false;

      if(value is ManipulationState manipulationState)
      {
        // A collection parameter matches if it contains the value, and a single-state parameter
        // must be equal. Any other parameter, or a value that is not a state, leaves active false.
        active = (parameter is IEnumerable<ManipulationState> paramEnum) ?
            paramEnum.Contains(manipulationState) :
            parameter is ManipulationState paramManipulationState ? paramManipulationState == manipulationState :
            false;
      }

      if(targetType == typeof(bool) || targetType == typeof(bool?))
      {
        return active;
      }
      else if(targetType == typeof(Visibility))
      {
        return active ? Visibility.Visible : Visibility.Collapsed;
      }
      else if(targetType == typeof(Cursor))
      {
        // When active is true, value is always a ManipulationState, so the cast and the lookup
        // succeed. An inactive state gets the No cursor.
        return active ? CursorMap[(ManipulationState)value] : Cursors.No;
      }
      // Any other target type gets a new default instance, for example 0 for int or null for
      // bool?.
      return Activator.CreateInstance(targetType);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if(value is bool active && parameter is ManipulationState state)
      {
        return active ? state : (object)null;
      }

      return value;
    }
  }
}
