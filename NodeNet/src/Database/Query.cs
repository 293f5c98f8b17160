using System.Collections.Generic;

 
namespace NodeNet.Database { 
	/// <summary>
	/// Strings are mapped to these values by WhereQuery.OpToFilterOperation.
	/// </summary>
	public enum FilterOperation {
		IsEqualTo=0,		// Equals
		IsNotEqualTo=1,		// Not Equal
		IsLessThan=2,		// Less Than
		IsLessThanOrEqualTo=3,// Less Than Or Equals To
		IsGreaterThan=4,	// More Than
		IsGreaterThanOrEqualTo=5,// More Than Or Equals To
		IsNull=6,			// Is Null
		IsNotNull=7,		// Is Not Null
		IsInList=8,			// Is In List
		IsNotInList=9,		// Not In List
		StartsWith=10,		// Starts With
		DoesNotStartWith=11,// Not Starts With
		EndsWith=12,		// Ends With
		DoesNotEndWith=13,	// Not Ends With
		Contains=14,		// Contains
		DoesNotContain=15,	// Not Contains
		IsBetween=16,		// Between
		IsNotBetween=17,	// Not Between
		IsLike=18,			// Like
		IsNotLike=19,		// Not Like
		/// <summary>
		/// The fallback that OpToFilterOperation returns for any operator string it does not
		/// recognise.
		/// </summary>
		Native=20
	}

	public enum DatabaseJoinType {
		None,
		Inner,
		LeftOuter
	}
}
