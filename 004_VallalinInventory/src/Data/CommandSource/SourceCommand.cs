/*
 * Plain data holder describing one command-based source: the command to run, its stub counterpart,
 * where the result goes and how to read it. It has no behavior of its own.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Common.Profile;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Data.CommandSource
{
	public class SourceCommand
	{
		public string CommandText;
		public string StubCommandText;
		public string ResultParamName;
		public int? ArrayIndex;
		public CommandResultType ResultType;
	}
}
