using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelviLor
{
    public static class VisualTreeWalker
    {
        /// <summary>
        /// Yields every descendant of type T in the visual tree of parent, depth first.
        /// </summary>
        public static IEnumerable<T> GetVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (T descendant in GetVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
