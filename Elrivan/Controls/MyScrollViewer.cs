/*
 * Declares an empty class with no members in the controls namespace.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
  public class MyScrollViewer
  {
  }
}
