/*
 * Builds a tree of query filter nodes: each node is either a group that joins its children by a
 * FilterLinkType, or a leaf condition on one field with an operation and values. A new node starts
 * as an empty All group. Each Add method asserts that the receiver is a group, attaches a new
 * child and returns it, so callers can build nested groups step by step. Recursive walks count
 * every descendant and search the leaves for a field name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeNet.Database
{
	public class Filter
    {
        public string Name;
        public bool DisableIfValueIsBlank;
        public bool IsGroup; // If not a group then the condition values below are populated
        public FilterLinkType LinkType;
        public FilterCollection Children; // Contains child conditions if this is a group
        public string TableAlias; // This condition's fields
        public string FieldName;
        public FilterOperation Operation;
        public object Value;
        public object Value2;
        /// <summary>
        /// Filled only through AddValue, which creates the list on first use, so it stays null
        /// until then.
        /// </summary>
        public List<string> StringValues;

        public Filter()
        {
            // Every new node starts as an empty All group; the AddCondition methods then turn
            // their new child into a leaf by setting IsGroup to false.
            Clear();
        }

        public int GetNumberOfChildren() // Recursively get number of children in the filter
        {
            if (!IsGroup) return 0;

            int count = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                // Counts each child plus all of its descendants. For example, a group holding one
                // leaf and a subgroup of two leaves gives 1 + (1 + 2) = 4.
                count += 1 + Children[i].GetNumberOfChildren();
            }
            return count;
        }

        public Filter AddGroup()
        {
            return AddGroup(FilterLinkType.All);
        }
        public Filter AddAllGroup()
        {
            return AddGroup(FilterLinkType.All);
        }
        public Filter AddAnyGroup()
        {
            return AddGroup(FilterLinkType.Any);
        }
        public Filter AddNoneGroup()
        {
            return AddGroup(FilterLinkType.None);
        }
        public Filter AddNotAllGroup()
        {
            return AddGroup(FilterLinkType.NotAll);
        }

        public Filter AddGroup(FilterLinkType linkType)
        {
            // Only groups may receive children, so calling this on a leaf condition fails the
            // assertion.
            Assert.AreEqual(true, IsGroup);

            Filter filter = new Filter();
            filter.IsGroup = true;
            filter.LinkType = linkType;
            Children.Add(filter);
            return filter;
        }

        public Filter AddCondition(string tableAlias, string fieldName, FilterOperation op, object value)
        {
            Assert.AreEqual(true, IsGroup);

            Filter filter = new Filter();
            filter.IsGroup = false;
            filter.TableAlias = tableAlias;
            filter.FieldName = fieldName;
            filter.Operation = op;
            filter.Value = value;
            Children.Add(filter);
            return filter;
        }


		/// <summary>
		/// Leaves TableAlias null, unlike the overload that takes an alias.
		/// </summary>
		public Filter AddCondition(string fieldName, FilterOperation op, object value)
        {
            Assert.AreEqual(true, IsGroup);

            Filter filter = new Filter();
            filter.IsGroup = false;
            filter.FieldName = fieldName;
            filter.Operation = op;
            filter.Value = value;
            Children.Add(filter);
            return filter;
        }
		public Filter AddCondition(string fieldName, FilterOperation op)
        {
            return AddCondition(fieldName, op, null);
        }
		/// <summary>
		/// Adds a leaf with no field name, the IsEqualTo operation and no value, which the caller
		/// fills in on the returned filter.
		/// </summary>
		public Filter AddCondition()
        {
            return AddCondition(null, FilterOperation.IsEqualTo, null);
        }

        public void AddValue(string value)
        {
            if (StringValues == null) StringValues = new List<string>();
            StringValues.Add(value);
        }

        /// <summary>
        /// Resets only the group state: Name, TableAlias, FieldName, Operation, the values and
        /// StringValues keep whatever they held.
        /// </summary>
        public void Clear()
        {
            IsGroup = true;
            LinkType = FilterLinkType.All;
            Children = new FilterCollection();
        }

        // Determines if this filter (and child filters) include the specified field
        public bool IsFieldFiltered(string fieldName)
        {
            // Upper-cases the target once so that each leaf comparison is case-insensitive; for
            // example, "price" matches a leaf named "Price".
            return IsFieldFiltered(this, fieldName.ToUpper());
        }
        private bool IsFieldFiltered(Filter filter, string fieldName)
        {
            if (!filter.IsGroup)
            {
                if (filter.FieldName.ToUpper() == fieldName) return true;
                return false;
            }
            else
            {
                Assert.AreEqual(true, filter.IsGroup);

                for (int i = 0; i < filter.Children.Count; i++)
                {
                    // Stops at the first child that matches, so later siblings are not visited.
                    if (IsFieldFiltered(filter.Children[i], fieldName))
                        return true;
                }
                return false;
            }
        }
    }

}
