using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	/// <summary>
	/// Represents the control "CcsListItemSource<TKey, TValue>"
	/// </summary>
	public class CcsListItemSource<TKey, TValue> : ObservableCollection<ICcsListItem<TKey, TValue>>
	{
		// Protected data members
		protected Dictionary<TKey, ICcsListItem<TKey, TValue>> MappedItems { get; set; }

		// constructor
		public CcsListItemSource()
		{
			// create
			MappedItems = new Dictionary<TKey, ICcsListItem<TKey, TValue>>();
		}

		// Add
		public void Add(TKey key, TValue value)
		{
			// create new item
			ICcsListItem<TKey, TValue> newItem = (ICcsListItem<TKey, TValue>)(object)new CcsListItem(key, value);
			// Goes through InsertItem, so the new item is also entered in the key map.
			Add(newItem);
		}

		// InsertItem
		protected override void InsertItem(int index, ICcsListItem<TKey, TValue> item)
		{
			// The base insert runs first, so if it throws the key map is left untouched; a
			// duplicate key then throws after the item is already in the list.
			base.InsertItem(index, item);

			if (item != null)
			{
				MappedItems.Add(item.Key, item);
			}
		}

		// ClearItems
		protected override void ClearItems()
		{
			base.ClearItems();
			// Keeps the key map empty whenever the list is empty.
			MappedItems.Clear();
		}

		// RemoveItem
		protected override void RemoveItem(int index)
		{
			// The key is read before the base removal, while the item is still at this index; a
			// null item here throws.
			ICcsListItem<TKey, TValue> item = this[index];
			MappedItems.Remove(item.Key);
			base.RemoveItem(index);
		}

		// end of CcsListItemSource<TKey, TValue>
	}

	/// <summary>
	/// Represents the control "CcsListItemSource"
	/// </summary>
	public class CcsListItemSource : CcsListItemSource<object, object>
	{
		// constructor
		public CcsListItemSource()
		{
		}

		// Item - used for lookup
		public ICcsListItem<object, object> this[object key]
		{
			get
			{
				// Throws KeyNotFoundException when no item has this key, rather than returning
				// null.
				return MappedItems[key];
			}
		}
	}

	// end of file
}
