/*
 * Describes one variable's latest state, including metadata, measured value, status and
 * measurement time. GetStringValue renders the value according to its declared Type.
 */
using System;
using Vallalin.Common.Enums;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace QuasaVo.Processor.State;

public class VariableStateInfo {
	public string Name { get; set; }
	public string Units { get; set; }
	public string Scope { get; set; }
	public ValueType Type { get; set; }
	public string Description { get; set; }
	public object Value { get; set; }
	public HostStatus Status { get; set; }
	public bool BorderConditions { get; set; }
	public DateTime MeasurementTime { get; set; }

	/// <summary>
	/// A null Value gives "null". String casts Value directly and throws InvalidCastException if it
	/// holds another type. Number and Bool use ToString, which is culture-sensitive for numbers.
	/// Any other Type yields an empty string.
	/// </summary>
	public string GetStringValue() {
		if (Value == null)
			return "null";

		switch (Type) {
			case ValueType.String:
				return (string)Value;

			case ValueType.Number:
			case ValueType.Bool:
				return Value == null ? "null" : Value.ToString();

			default:
				return "";
		}
	}
}
