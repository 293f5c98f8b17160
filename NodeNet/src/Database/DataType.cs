/*
 * Fixed numeric codes for field data types; the SQLite builder tags every filter parameter as
 * Text.
 */
using System;

namespace NodeNet.Database {
	public enum DataType {
		None=0,
		Text=1,
		VarText=2,
		Binary=3,
		VarBinary=4,
		Int16=5,
		Int32=6,
		Date=7,
		Time=8,
		Int64=9,
		DateTime=10,
		TextCS=11,
		DateTimeZone=12,
		Guid=105
	}
}
