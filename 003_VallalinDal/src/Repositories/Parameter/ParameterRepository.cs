/*
 * Reads and saves parameter entities, each operation in its own session from the DbContext. A
 * parameter is addressed by its variable id together with an optional index.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.Parameter
{
	public class ParameterRepository
	{
		private readonly DbContext _context;

		public ParameterRepository(DbContext context)
		{
			_context = context;
		}

		public async Task<IList<ParameterEntity>> GetAll()
		{
			using var session = _context.OpenSession();
			var result = await session
				.Query<ParameterEntity>()
				.ToListAsync().ConfigureAwait(false);
			return result;
		}

		/// <summary>
		/// All parameters are saved in one transaction, committed after the loop, so a failure
		/// leaves none of them written.
		/// </summary>
		public async Task Save(IEnumerable<ParameterEntity> parameters)
		{
			using var session = _context.OpenSession();
			using var transaction = session.BeginTransaction();
			foreach (var parameter in parameters)
			{
				await session.SaveOrUpdateAsync(parameter).ConfigureAwait(false);
			}
			await transaction.CommitAsync().ConfigureAwait(false);
		}

		public async Task<ParameterEntity> Get(long variableId, int? index)
		{
			using var session = _context.OpenSession();
			// Returns the first row matching both variableId and index, or null when none does.
			var result = await session
				.Query<ParameterEntity>()
				.FirstOrDefaultAsync(x => x.VariableId == variableId && x.Index == index).ConfigureAwait(false);
			return result;
		}
	}
}
