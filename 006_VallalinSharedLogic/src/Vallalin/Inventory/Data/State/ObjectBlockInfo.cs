/*
 * An object block holds a summary, its own variables and nested list blocks; ObjectBlockSummary
 * pairs the block's name with its computed host status.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace QuasaVo.Processor.State;

public class BlockStateInfo
{
  public ObjectBlockSummary Summary { get; set; }
  public List<VariableStateInfo> Variables { get; set; }
  public List<ListBlockInfo> Items { get; set; }
}

public class ObjectBlockSummary
{
  public HostStatus Status { get; set; }
  public string BlockName { get; set; }
}
