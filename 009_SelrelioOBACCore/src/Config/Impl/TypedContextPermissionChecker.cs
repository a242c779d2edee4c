/*
 * Wraps a typed predicate over an entity and a validation context. The predicate is compiled once
 * in the constructor, and the checker grants a fixed set of permissions when it holds.
 */
using System;
using System.Linq.Expressions;
using Selrelio.OBAC.Core.ObjectTypeKinds;
using Selrelio.OBAC.Core.ObjectTypes;
using Selrelio.OBAC.Core.Permissions;

namespace Selrelio.OBAC.Core.Config.Impl
{
    public class TypedContextPermissionChecker<TEntity> : IContextPermissionChecker
    {
        private readonly Guid[] _permissions;
        private Func<TEntity, PermissionValidateContext, bool> _expr;

        public TypedContextPermissionChecker(Expression<Func<TEntity, PermissionValidateContext, bool>> expr, Guid[] permissions)
        {
            _permissions = permissions;
            _expr = expr.Compile();
        }
        
        public Guid[] GetAllowedPermissions(object obj, PermissionValidateContext ctx)
        {
            // A true predicate yields the configured array and a false one an empty array. obj
            // must be a TEntity, or the cast throws.
            return  _expr((TEntity)obj, ctx) ? _permissions : new Guid[0];
        }
    }
}
