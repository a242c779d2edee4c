/*
 * Stores, looks up and removes license records of authorized agents, found by id, by serial number
 * or by a composite identification. Each public method opens its own session from the DbContext.
 * The single-id and single-serial overloads delegate to the array forms. Deletion first loads the
 * matching rows through Get, then deletes them in a new session and transaction. Writes commit
 * only after every item has been processed.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Licensing;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.LicenseAgentEntity;

public class LicenseAgentRepository : ILicenseAgentRepository
{
	private readonly DbContext _context;

	public LicenseAgentRepository(DbContext context)
	{
		_context = context;
	}
	/// <summary>
	/// Сохранить лицензию авторизованного агента
	/// </summary>
	public async Task SaveAsync(Dal.DB.Entities.LicenseAgentEntity entity)
	{
		using var session = _context.OpenSession();
		using var transaction = session.BeginTransaction();
		await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);
		await transaction.CommitAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// One transaction covers the whole list, so a failure on any entity leaves none of them saved.
	/// </summary>
	public async Task SaveAsync(List<DB.Entities.LicenseAgentEntity> entities)
	{
		using var session = _context.OpenSession();
		using var transaction = session.BeginTransaction();

		foreach (var entity in entities)
		{
			await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);	
		}

		await transaction.CommitAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Получить все авторизованные агенты
	/// </summary>
	public async Task<List<Dal.DB.Entities.LicenseAgentEntity>> GetAll()
	{
		using var session = _context.OpenSession();

		var result = session.Query<Dal.DB.Entities.LicenseAgentEntity>();

		return await result.ToListAsync();
	}

	/// <summary>
	/// Удалить авторизованный агент
	/// </summary>
	/// <param name="id">Идентификатор агента</param>
	public async Task DeleteAsync(int id)
	{
		// Wraps the id in a one-element array, so deletion follows the same path as the batch
		// overload.
		await DeleteAsync(new[] { id }); 
	}

	public async Task DeleteAsync(int[] ids)
	{
		using var session = _context.OpenSession();
		using var transaction = session.BeginTransaction();

		// The rows are loaded by Get in its own session, then deleted through this session. When
		// no id matches, the transaction is disposed without commit and nothing is written.
		var licenses = await Get(ids);

		if(licenses != null && licenses.Any())
		{
			foreach (var license in licenses)
			{
				await session.DeleteAsync(license).ConfigureAwait(false);
			}

			await transaction.CommitAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Получить агент по идентификатору
	/// </summary>
	public async Task<Dal.DB.Entities.LicenseAgentEntity> Get(int id)
	{
		// Returns null when no agent has that id.
		return (await Get(new[] { id })).FirstOrDefault();
	}

	public async Task<List<DB.Entities.LicenseAgentEntity>> Get(int[] ids)
	{
		using var session = _context.OpenSession();
		return await session
			.Query<Dal.DB.Entities.LicenseAgentEntity>()
			.Where(x => ids.Contains(x.Id)).ToListAsync();
	}

	/// <summary>
	/// Получить лицензии по серийному номеру
	/// </summary>
	public async Task<Dal.DB.Entities.LicenseAgentEntity> GetBySerialNumber(string hostSerialNumber)
	{
		using var session = _context.OpenSession();
		// Returns the first agent whose SerialNumber equals hostSerialNumber, or null when none
		// does.
		var result = await session
			.Query<Dal.DB.Entities.LicenseAgentEntity>()
			.FirstOrDefaultAsync(x => x.SerialNumber == hostSerialNumber);
		return result;
	}

	public async Task DeleteBySerialNumbersAsync(string[] serialNumbers)
	{
		// Serial numbers are first resolved to agents, and their ids are then passed to
		// DeleteAsync. With no matches the id array is empty and nothing is deleted.
		var agents = await GetBySerialNumber(serialNumbers);

		await DeleteAsync(agents.Select(x=>x.Id).ToArray());
	}

	public async Task<List<DB.Entities.LicenseAgentEntity>> GetBySerialNumber(string[] hostSerialNumber)
	{
		using var session = _context.OpenSession();
		// Returns agents whose SerialNumber appears in the array, or an empty list when none
		// match.
		return await session
			.Query<Dal.DB.Entities.LicenseAgentEntity>()
			.Where(x => hostSerialNumber.Contains(x.SerialNumber))
			.ToListAsync();
	}

	public async Task DeleteAll()
	{
		using var session = _context.OpenSession();
		using var transaction = session.BeginTransaction();

		// All rows are loaded, then deleted one by one within a single transaction, so either all
		// are removed or, on failure, none are.
		var licenses = await session
			.Query<Dal.DB.Entities.LicenseAgentEntity>()
			.ToListAsync().ConfigureAwait(false);

		foreach (var license in licenses)
		{
			await session.DeleteAsync(license).ConfigureAwait(false);
		}

		await transaction.CommitAsync().ConfigureAwait(false);
	}

	public async Task<Dal.DB.Entities.LicenseAgentEntity> GetByIdentificator(LicenseAgentIdentification licenseAgentIdentification)
	{
		using var session = _context.OpenSession();
		// Because && binds tighter than ||, a row matches on any of four tests. The first is an
		// equal non-null SerialNumber. The second is an equal ManualSerialNumber, checked only for
		// rows whose SerialNumber is null. The third is an equal non-null Mac, and the fourth is
		// an equal Uid. When several rows match, the query sets no order, so which one is returned
		// is not fixed.
		var result = await session
			.Query<Dal.DB.Entities.LicenseAgentEntity>()
			.FirstOrDefaultAsync(x =>
					x.SerialNumber != null && x.SerialNumber == licenseAgentIdentification.SerialNumber ||
					x.SerialNumber == null && x.ManualSerialNumber != null && x.ManualSerialNumber == licenseAgentIdentification.ManualSerialNumber ||
					x.Mac != null && x.Mac == licenseAgentIdentification.Mac || x.Uid == licenseAgentIdentification.Uid
			);
		return result;
	}
}
