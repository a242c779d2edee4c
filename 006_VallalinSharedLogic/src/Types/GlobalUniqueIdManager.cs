using System;
using System.Linq;
using System.Text;

namespace Vallalin.SharedLogic.Types; 

public static class GlobalUniqueIdManager {
	/// <summary>
	/// Получение уникального идентификатора для информации между сервером и клиентом (между IOServer и SCADA)
	/// </summary>
	/// <param name="blockName">Название блока (например IMU1)</param>
	/// <param name="varName">(например col_1)</param>
	/// <param name="items">Этот параметр указывает, что параметр является массивом.</param>
	/// <returns>metrics.blockName.varName</returns>
	public static string GetId(string blockName, bool items, string varName) {
		// With items set, GetId("IMU1", true, "col_1") gives "metrics.IMU1.items.col_1".
		var sb = new StringBuilder();

		sb.Append($"metrics.{blockName}");
		if (items) {
			sb.Append(".items");
		}
		sb.Append($".{varName}");

		return sb.ToString();
	}

	/// <summary>
	/// Получение уникального идентификатора для информации между сервером и клиентом (между IOServer и SCADA)
	/// </summary>
	/// <param name="blockName">Название блока (например IMU1)</param>
	/// <param name="index">Этот параметр указывает, что параметр является массивом, и имя конкретного элемента массива</param>
	/// <param name="varName">(например col_1)</param>
	/// <returns>metrics.blockName.varName(.something is an index of a parameter)</returns>
	public static string GetParameterId(string blockName, int? index, string varName) {
		// With index 2 this gives "metrics.IMU1.items.col_1.2", five dot-separated parts. Without
		// an index it gives "metrics.IMU1.col_1", three parts.
		var sb = new StringBuilder();

		sb.Append($"metrics.{blockName}");
		if (index != null) {
			sb.Append(".items");
		}
		sb.Append($".{varName}");
		if (index != null) {
			sb.Append($".{index.Value}");
		}

		return sb.ToString();
	}

	public static string GetBlockName(string globalUniqueId) {
		// Takes the second segment. An id with no dot throws InvalidOperationException from
		// First().
		return globalUniqueId.Split(".").Skip(1).First();
	}

	public static string GetVarName(string globalUniqueId) {
		// For an indexed id this returns the index, not the variable name.
		return globalUniqueId.Split(".").Last();
	}

	public static bool ValidateParameterGlobalUniqueId(string parameterGlobalUniqueId) {
		var str = parameterGlobalUniqueId.Split(".");
		// Only the three-part and five-part shapes built by GetParameterId pass. The "items"
		// segment itself is not checked.
		if (str.Length is not (3 or 5))
			return false;

		if (str.Length == 5 && !int.TryParse(str.Last(), out _))
			return false;

		return true;
	}
		
	public static string ParameterGlobalUniqueIdToVariableGlobalUniqueId(string parameterGlobalUniqueId) {
		var str = parameterGlobalUniqueId.Split(".");

		if (str.Contains("items")) {
			// Dropping the last segment turns "metrics.IMU1.items.col_1.2" into
			// "metrics.IMU1.items.col_1", which matches GetId with items set.
			return string.Join(".", str.Take(str.Length - 1));
		}

		return parameterGlobalUniqueId;
	}

	public static int? GetParameterIndex(string parameterGlobalUniqueId) {
		var str = parameterGlobalUniqueId.Split(".");
		if (str.Contains("items")) {
			// Throws FormatException if the last segment after an "items" id is not an integer.
			return int.Parse(str.Last());
		}

		return null;
	}
}
