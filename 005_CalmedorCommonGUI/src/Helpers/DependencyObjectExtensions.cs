using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Calmedor.Common.GUI.Helpers
{
	/// <summary>
	/// FindVisualParent, FindLogicalParent and FindVisualChildren extented methods to be used with the WPF visual elements.
	/// </summary>
	public static class DependencyObjectExtensions
	{
		/// <summary>
		/// Finds first visual parrent of the referenced element (its parent which is in the visual tree).
		/// <para/>Related element must be rendered on GUI (contained in visual tree).
		/// <para/>Use FindLogicalParent method to find element which is not rendered (not in visual tree).
		/// </summary>
		/// <typeparam name="T">Type of the parent element.</typeparam>
		/// <param name="element">Reference element.</param>
		/// <returns>If found, provides visual parrent of the same type as passed element parent.<para/>Otherwise, returns null.</returns>
		public static T FindVisualParent<T>(this DependencyObject element)
			where T : DependencyObject
		{
			T parentT;

			// Loops until the tree root, where GetParent returns null; the starting element itself
			// is never tested against T.
			while (true)
			{
				var parent = VisualTreeHelper.GetParent(element);
				if (parent == null)
				{
					return null;
				}
				if ((parentT = parent as T) != null)
				{
					return parentT;
				}
				else
				{
					element = parent;
				}
			}
		}

		/// <summary>
		/// Finds first logical parrent of the referenced element (its parent which is in the logical tree).
		/// <para/>Use FindVisualParent method to find element only from visual tree elements (elements which are currently rendered).
		/// </summary>
		/// <typeparam name="T">Type of the parent element.</typeparam>
		/// <param name="element">Reference element.</param>
		/// <returns>If found, provides logical parrent of the same type as passed element parent.<para/>Otherwise, returns null.</returns>
		public static T FindLogicalParent<T>(this DependencyObject element)
			where T : DependencyObject
		{
			T parentT;

			while (true)
			{
				// Elements outside the logical tree, such as template parts, have no logical
				// parent, so the walk ends there with null.
				var parent = LogicalTreeHelper.GetParent(element);
				if (parent == null)
				{
					return null;
				}
				if ((parentT = parent as T) != null)
				{
					return parentT;
				}
				else
				{
					element = parent;
				}
			}
		}

		public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj)
			where T : DependencyObject
		{
			// A null start yields an empty sequence instead of throwing.
			if (depObj != null)
			{
				// The count is re-read on every pass, and the search goes depth-first, so each
				// match is yielded before any of its own descendants.
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					var child = VisualTreeHelper.GetChild(depObj, i);
					var childT = child as T;
					if (childT != null)
					{
						yield return childT;
					}

					// Recursion continues through a match, so nested elements of type T are
					// returned as well as their ancestors; deep trees nest one iterator per level.
					foreach (T childOfChild in child.FindVisualChildren<T>())
					{
						yield return childOfChild;
					}
				}
			}
		}
	}
}
