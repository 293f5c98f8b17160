/*
 * Keeps menu items in insertion order, keyed by upper-cased IDs so lookups ignore case; subclasses
 * apply text and enabled changes.
 */
using System.Collections.Generic;
using log4net;

namespace PriviTro
{
	public delegate void NativeMenuItemClick();
	public abstract class BaseNativeMenu
	{
		public List<NativeMenuItem> Items;
		

		public BaseNativeMenu()
		{
			Items = new List<NativeMenuItem>();
		}
		
		public NativeMenuItem Add(string id, string text, NativeMenuItemClick click){
			NativeMenuItem item = new NativeMenuItem();
			// Duplicate IDs are not rejected, so FindItem returns the earliest one added.
			item.ID = id.ToUpper();
			item.Text = text;
			item.Enabled = true;
			item.Click = click;
			Items.Add(item);
						
			return item;
		}
		
		public abstract void SetItemText(string id, string text);
		
		public abstract void EnableItem(string id, bool enabled);
		
		public NativeMenuItem FindItem(string id){
			id = id.ToUpper();
			foreach(NativeMenuItem item in Items)
				if (item.ID==id)
					return item;
			// Callers get null when no item matches.
			return null;
		}
		
	}
}
