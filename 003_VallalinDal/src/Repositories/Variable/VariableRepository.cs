/*
 * Reads, saves and deletes variable entities, each call through its own session from the
 * DbContext. Lookups go by id, a set of ids, global unique id, description or scope. Descriptions
 * and scopes are matched by lowercasing the stored column, so callers pass values that are already
 * lowercase.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.Variable
{
	public class VariableRepository
	{
		private readonly DbContext _context;

		public VariableRepository(DbContext context)
		{
			_context = context;
		}

		public async Task<IList<VariableEntity>> GetAll()
		{
			using var session = _context.OpenSession();
			var result = await session
				.Query<VariableEntity>()
				.ToListAsync().ConfigureAwait(false);
			return result;
		}

		public async Task<IList<VariableEntity>> Get(ISet<long> variableIds)
		{
			using var session = _context.OpenSession();
			// Returns entities whose Id is in variableIds.
			var result = await session
				.Query<VariableEntity>()
				.Where(x => variableIds.Contains(x.Id))
				.ToListAsync().ConfigureAwait(false);
			return result;
		}

		public async Task<IList<VariableEntity>> GetAll(string description)
		{
			using var session = _context.OpenSession();
			// The stored Description is lowercased and trimmed before the comparison, but
			// description is used as given, so it must already be lowercase and trimmed to match.
			// For example, stored " Pump Speed " matches "pump speed".
			var result = await session
				.Query<VariableEntity>()
				.Where(x => x.Description.ToLowerInvariant().Trim() == description)
				.ToListAsync();
			return result;
		}

		/// <summary>
		/// Получение переменной по области действия
		/// </summary>
		/// <param name="scope">Область действия</param>
		/// <returns>Список переменых</returns>
		public async Task<IList<VariableEntity>> GetByScope(string scope)
		{
			using var session = _context.OpenSession();
			// Only the stored Scope is lowercased, so an argument containing capitals never
			// matches.
			var result = await session
				.Query<VariableEntity>()
				.Where(x => x.Scope.ToLowerInvariant() == scope)
				.ToListAsync();
			return result;
		}

		public async Task<VariableEntity> Get(long id)
		{
			using var session = _context.OpenSession();
			// Returns null when no variable has that id.
			var result = await session
				.Query<VariableEntity>()
				.FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
			return result;
		}

		public async Task<VariableEntity> Get(string globalUniqueId)
		{
			using var session = _context.OpenSession();
			// Returns null when no variable has that global unique id.
			var result = await session
				.Query<VariableEntity>()
				.FirstOrDefaultAsync(x => x.GlobalUniqueId == globalUniqueId).ConfigureAwait(false);
			return result;
		}

		public async Task Save(IEnumerable<VariableEntity> variables)
		{
			using var session = _context.OpenSession();
			using var transaction = session.BeginTransaction();
			// All variables are saved in one transaction, so any failure leaves none of them
			// written.
			foreach (var variable in variables)
			{
				await session.SaveOrUpdateAsync(variable).ConfigureAwait(false);
			}
			await transaction.CommitAsync().ConfigureAwait(false);
		}

		public async Task DeleteAll()
		{
			using var session = _context.OpenSession();
			using var transaction = session.BeginTransaction();

			// Loads every row and deletes each within one transaction, so either all are removed
			// or none are.
			var variables = await session
				.Query<VariableEntity>()
				.ToListAsync().ConfigureAwait(false);

			foreach (var variable in variables)
			{
				await session.DeleteAsync(variable).ConfigureAwait(false);
			}

			await transaction.CommitAsync().ConfigureAwait(false);
		}
	}
}
