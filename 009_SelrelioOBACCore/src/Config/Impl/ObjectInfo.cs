/*
 * Describes how a runtime entity type maps to an OBAC object type: its ids, its kind, the accessor
 * that reads an entity's integer id, and the context permission checkers attached to it.
 */
using System;
using System.Collections.Generic;

namespace Selrelio.OBAC.Core.Config.Impl
{
    public class ObjectInfo
    {
        
        public Guid Id;
        public string Name;
        public ObjectInfoType InfoType;
        public Type RuntimeEntityType;
        public Guid MasterObjectId;
        public IIntValueAccessor IdAccessor;
        public enum ObjectInfoType
        {
            Simple,
            Depended
        };

        public List<IContextPermissionChecker> ContextPermissions = new List<IContextPermissionChecker>();
        
        /// <summary>
        /// Returns the entity's id, read by IdAccessor, paired with Id for Simple or with
        /// MasterObjectId for Depended. Throws ObacException when IdAccessor is unset or the kind
        /// is neither value.
        /// </summary>
        public (int, Guid) ObtainObjectId(object entity)
        {
            if (IdAccessor == null)
                throw new ObacException(
                    $"No information how to obtain object ID in runtime for {entity}. Check Obac configuration.");
            switch (InfoType)
            {
                case ObjectInfoType.Simple:
                    return (IdAccessor.GetValue(entity), this.Id);
                case ObjectInfoType.Depended:
                    return (IdAccessor.GetValue(entity), this.MasterObjectId);
                default:
                    throw new ObacException(
                        $"No information how to obtain object ID in runtime for {entity} of this type. Check Obac configuration.");

            }
        }
        

    }
    
    
}
