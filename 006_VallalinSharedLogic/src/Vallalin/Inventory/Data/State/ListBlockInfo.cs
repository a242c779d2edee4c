/*
 * One list block entry: its variable items, an optional index and a summary.
 */
using Vallalin.SharedLogic.State;
using System.Collections.Generic;

namespace QuasaVo.Processor.State;

public class ListBlockInfo
{
  public List<VariableStateInfo> Items { get; set; }
  public int? Index { get; set; }
  public ListItemSummary Summary { get; set; }
}
