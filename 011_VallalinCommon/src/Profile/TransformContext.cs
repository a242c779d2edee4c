/*
 * Carries the state for one transform: mode, variable id and type, slot, host, numeric or string
 * index, stub mode, and the cache and collector it works against.
 */
using System;
using Vallalin.Common.Profile.Cache;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public class TransformContext
    {
        public TransformMode Mode;
        public int? VarId { get; set; }
        public string VarType { get; set; }
        public int? Slot;
        public HostInfo HostInfo { get; set; }
        public int? Index;
        public string StringIndex { get; set; }
        public IVariableCache VariableCache;
        public IValueCollector ValueCollector;
        public StubMode StubMode;


        /// <summary>
        /// Copies every member one by one. The cache and collector references are assigned, not
        /// cloned, so the clone and the original use the same objects.
        /// </summary>
        public TransformContext Clone() => new TransformContext
            {
                Mode = Mode,
                Slot = Slot,
                Index=Index,
                StringIndex=StringIndex,
                StubMode=StubMode,
                VariableCache=VariableCache,
                ValueCollector=ValueCollector,
                VarId = VarId,
                VarType = VarType,
                HostInfo = HostInfo
            };
    }
}
