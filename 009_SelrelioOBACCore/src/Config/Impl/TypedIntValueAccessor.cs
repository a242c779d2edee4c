/*
 * Reads an integer, such as an object id, from an untyped entity through an expression compiled
 * once at construction. GetValue casts the entity to TEntity first.
 */
using System;
using System.Linq.Expressions;
using Selrelio.OBAC.Core.ObjectTypeKinds;

namespace Selrelio.OBAC.Core.Config.Impl
{
    public class TypedIntValueAccessor<TEntity> : IIntValueAccessor
    {
        private Func<TEntity, int> _expr;

        public TypedIntValueAccessor(Expression<Func<TEntity, int>> expr)
        {
            _expr = expr.Compile();
        }

        public int GetValue(object obj)
        {
            return _expr((TEntity) obj);
        }
    }
}
