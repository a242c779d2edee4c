/*
 * Reads and writes domain and domain-type records through NHibernate, opening a fresh session from
 * the shared DbContext in every method and disposing it before returning, so the entities handed
 * back are detached. Passwords go through the injected IEncryptor: Create, SaveAsync (when asked)
 * and Update encrypt them on the caller's object before persisting, while only Get and GetDefault
 * decrypt them on the way out. GetAll, GetByFQDN and GetByName return the stored value unchanged.
 * Each write runs in its own transaction, which is committed as its last step. The default flag is
 * set only by SetDefault, and Update keeps whatever flag is already stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Domain
{
  public class DomainRepository
  {
    /// <summary>
    /// Source of sessions; no session is kept between calls.
    /// </summary>
    private readonly DbContext _context;

    private readonly IEncryptor _encryptor;

    public DomainRepository(DbContext context, IEncryptor encryptor)
    {
      _context = context;
      _encryptor = encryptor;
    }

    public async Task<IList<DomainTypeEntity>> GetAllTypes()
    {
      List<DomainTypeEntity> result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainTypeEntity>().ToListAsync().ConfigureAwait(false);

      return result;
    }

    public async Task<DomainTypeEntity> GetTypeById(int domainTypeId)
    {
      using (var session = _context.OpenSession())
      {
        var result = await session.Query<DomainTypeEntity>().FirstOrDefaultAsync(x => x.Id == domainTypeId).ConfigureAwait(false);
        return result;
      }
    }

    public async Task<IList<DomainEntity>> GetAll()
    {
      List<DomainEntity> result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainEntity>().ToListAsync().ConfigureAwait(false);

      return result;
    }

    public async Task<DomainEntity> Get(int domainId)
    {
      DomainEntity result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainEntity>().SingleOrDefaultAsync(x => x.Id == domainId).ConfigureAwait(false);

      // Decryption changes only the returned object; because the session is already closed,
      // nothing is written back.
      if (result != null && !string.IsNullOrEmpty(result.Password))
        result.Password = _encryptor.Decrypt(result.Password);

      return result;
    }

    public async Task<long> GetDomainUsersCount(int domainId)
    {
      using (var session = _context.OpenSession())
        return await session.CreateSQLQuery($"SELECT count(*) FROM app_users WHERE domain={domainId} AND is_deleted = FALSE").UniqueResultAsync<long>();
    }

    public async Task<DomainEntity> GetDefault()
    {
      DomainEntity result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainEntity>().FirstOrDefaultAsync(x => x.IsDefault).ConfigureAwait(false);

      if (result != null && !string.IsNullOrEmpty(result.Password))
        result.Password = _encryptor.Decrypt(result.Password);

      return result;
    }

    public async Task<DomainEntity> GetByFQDN(string fqdn)
    {
      DomainEntity result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainEntity>().FirstOrDefaultAsync(x => x.FQDN.ToLower() == fqdn.ToLower()).ConfigureAwait(false);

      return result;
    }

    public async Task<DomainEntity> GetByName(string name)
    {
      DomainEntity result;
      using (var session = _context.OpenSession())
        result = await session.Query<DomainEntity>().FirstOrDefaultAsync(x => x.Name.ToLower() == name.ToLower()).ConfigureAwait(false);

      return result;
    }

    public async Task<DomainEntity> Create(DomainEntity domain)
    {
      using (var session = _context.OpenSession())
      {
        using (var transaction = session.BeginTransaction())
        {
          // Encrypts in place, so the returned domain holds the encrypted password, not the plain
          // one.
          EncryptPassword(domain);

          await session.SaveAsync(domain).ConfigureAwait(false);
          await transaction.CommitAsync().ConfigureAwait(false);
        }
      }

      return domain;
    }

    /// <summary>
    /// With encryptPassword false, passwords are stored exactly as given; all entities share one
    /// transaction and are committed together at the end.
    /// </summary>
    public async Task<IList<DomainEntity>> SaveAsync(IList<DomainEntity> domains, bool encryptPassword)
    {
      using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
          foreach (var domain in domains)
          {
            if (encryptPassword)
              EncryptPassword(domain);

            await session.SaveAsync(domain).ConfigureAwait(false);
          }

          await transaction.CommitAsync().ConfigureAwait(false);
        }

      return domains;
    }

    public async Task<DomainEntity> Update(DomainEntity domain)
    {
      using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
          // Loads the stored row to supply fields the caller may omit; if it is missing, null is
          // returned and the transaction is disposed uncommitted.
          DomainEntity oldEntity = await session.Query<DomainEntity>().SingleOrDefaultAsync(x => x.Id == domain.Id).ConfigureAwait(false);
          if (oldEntity == null)
            return null;

          // A non-empty password is treated as new plain text and encrypted; an empty one keeps
          // the stored value, which is already encrypted, so it is not encrypted twice.
          if (!string.IsNullOrEmpty(domain.Password))
            EncryptPassword(domain);
          else
            domain.Password = oldEntity.Password;
          // The default flag cannot be changed here; SetDefault is the way to move it.
          domain.IsDefault = oldEntity.IsDefault;

          // Merge copies the caller's state onto the instance already loaded in this session and
          // returns that instance; the caller's object stays detached.
          var result = await session.MergeAsync<DomainEntity>(domain);
          await session.UpdateAsync(result).ConfigureAwait(false);
          await transaction.CommitAsync().ConfigureAwait(false);

          return domain;
        }
    }

    public async Task Delete(int id)
    {
      using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
          DomainEntity entity = await session.Query<DomainEntity>().SingleOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
          await session.DeleteAsync(entity).ConfigureAwait(false);
          await transaction.CommitAsync().ConfigureAwait(false);
        }
    }

    public async Task DeleteAllExceptLocal()
    {
      using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
          // Keeps the row whose id equals LocalDomain.Id, deletes every other one in a single
          // transaction, and commits at the end.
          var domains = await session.Query<DomainEntity>().Where(x => x.Id != LocalDomain.Id).ToListAsync().ConfigureAwait(false);
          foreach (var domain in domains)
          {
            await session.DeleteAsync(domain);
          }

          await transaction.CommitAsync();
        }
    }

    public async Task SetDefault(int id)
    {
      using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
          // Clears every existing default first, so after commit only the requested id is flagged;
          // if that id is missing, the exception fires before commit and the cleared flags are
          // rolled back.
          var oldEntities = await session.Query<DomainEntity>().Where(x => x.IsDefault).ToListAsync().ConfigureAwait(false);
          foreach (var oldEntity in oldEntities)
          {
            oldEntity.IsDefault = false;
            await session.UpdateAsync(oldEntity).ConfigureAwait(false);
          }

          DomainEntity newEntity = await session.Query<DomainEntity>().SingleOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
          if(newEntity == null)
            throw new VallalinNotFoundException($"cannot find domain with id={id}");

          newEntity.IsDefault = true;

          await session.UpdateAsync(newEntity).ConfigureAwait(false);
          await transaction.CommitAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Replaces Password with the Encrypt result on the entity itself.
    /// </summary>
    private void EncryptPassword(DomainEntity domain) => domain.Password = _encryptor.Encrypt(domain.Password);
  }
}
