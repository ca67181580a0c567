using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelreVo;

public static class DependencyObjectAncestor
{
    /// <summary>
    /// The nearest ancestor of type T above the element, or null. Visuals walk the visual tree;
    /// text elements inside a document, which have no visual parent, walk the logical tree.
    /// </summary>
    public static T? Find<T>(DependencyObject element) where T : DependencyObject
    {
        var current = Parent(element);
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = Parent(current);
        }

        return null;
    }

    private static DependencyObject? Parent(DependencyObject element) =>
        element is Visual or Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
