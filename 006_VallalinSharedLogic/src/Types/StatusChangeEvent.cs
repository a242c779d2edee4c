using Vallalin.Common.Enums;
using Vallalin.Common.Profile;

namespace Vallalin.SharedLogic.Types;

/// <summary>
/// ParameterInfo is null unless the constructor is given one.
/// </summary>
public class StatusChangeEvent {
	/// <summary>
	/// Статус переменной, если это переменная блока
	/// Статус параметра, если это параметр блока
	/// </summary>
	public HostStatus VariableStatus { get; set; }
	public string ParameterInfo { get; set; }
	public VariableScope Scope { get; set; }

	public StatusChangeEvent(HostStatus variableStatus, VariableScope scope, string parameterInfo = null) {
		VariableStatus = variableStatus;
		Scope = scope;
		ParameterInfo = parameterInfo;
	}
}
