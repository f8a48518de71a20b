using System.Windows;
using System.Windows.Media;

namespace GitHammer;

public static class VisualTreeExtensions
{
    /// <summary>
    /// The first descendant of parent, depth first, that is a T; null when there is none.
    /// </summary>
    public static T? FindChild<T>(this DependencyObject _, DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            var found = child as T ?? _.FindChild<T>(child);
            if (found != null)
                return found;
        }

        return null;
    }
}
