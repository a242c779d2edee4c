using System;
using System.Collections.Generic;

namespace Vallalin.SharedLogic.Types;

public interface IWarrantyConfiguration
{
    /// <summary>
    /// Url to access to WBIS
    /// </summary>
    Uri WibsAddress { get; }
    
    /// <summary>
    /// List of plan can get support if call home active 
    /// </summary>
    IReadOnlyCollection<int> CallHomeWarrantyPlanIds { get; }

    /// <summary>
    /// Warranty Cache lifetime
    /// </summary>
    TimeSpan WarrantyCacheLifeTime { get; }
}
