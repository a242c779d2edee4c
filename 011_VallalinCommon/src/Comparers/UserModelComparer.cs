/*
 * Treats two user models as equal when both are non-null and share an Id, so two nulls compare
 * unequal; hashing uses Id alone.
 */
using System.Collections.Generic;
using Vallalin.Common.ApiModels.User;

namespace Vallalin.Common.Comparers
{
    public class UserModelComparer : IEqualityComparer<UserModel>
    {
        public bool Equals(UserModel x, UserModel y)
        {
            return y != null && x != null && x.Id == y.Id;
        }

        public int GetHashCode(UserModel obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
