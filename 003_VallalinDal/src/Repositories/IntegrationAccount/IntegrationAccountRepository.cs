/*
 * Stores integration account entities and encrypts their passwords before they are written.
 * Create, SaveAsync and Update pass plaintext through EncryptPassword, while reads return the
 * stored values unchanged. Delete turns a foreign key error from hosts into
 * EntityIsBeingUsedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Cryptography;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.IntegrationAccount;

public class IntegrationAccountRepository
{
    private readonly DbContext _context;
    private readonly IEncryptor _encryptor;

    public IntegrationAccountRepository(DbContext context, IEncryptor encryptor)
    {
        _context = context;
        _encryptor = encryptor;
    }

    public async Task<IList<IntegrationAccountEntity>> GetAll()
    {
        using var session = _context.OpenSession();

        var result = await session.Query<IntegrationAccountEntity>().ToListAsync().ConfigureAwait(false);

        return result;
    }

    public async Task<IntegrationAccountEntity> Get(int integrationAccountId)
    {
        using var session = _context.OpenSession();

        return await session.Query<IntegrationAccountEntity>().SingleOrDefaultAsync(x => x.Id == integrationAccountId).ConfigureAwait(false);
    }
    
    public async Task<IntegrationAccountEntity> GetByGuid(Guid guid)
    {
        using var session = _context.OpenSession();

        return await session.Query<IntegrationAccountEntity>().FirstOrDefaultAsync(x => x.Guid == guid).ConfigureAwait(false);
    }

    /// <summary>
    /// Encrypts the password in place on the given object, so the returned entity holds the
    /// encrypted value rather than the caller's plaintext.
    /// </summary>
    public async Task<IntegrationAccountEntity> Create(IntegrationAccountEntity integrationAccount)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                EncryptPassword(integrationAccount);
                await session.SaveAsync(integrationAccount).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        return integrationAccount;
    }

    /// <summary>
    /// Pass encryptPassword as false when the entities already hold encrypted passwords, for
    /// example ones read back from this repository, or they would be encrypted twice.
    /// </summary>
    public async Task<IList<IntegrationAccountEntity>> SaveAsync(IList<IntegrationAccountEntity> integrationAccounts, bool encryptPassword)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                foreach (var integrationAccount in integrationAccounts)
                {
                    if (encryptPassword)
                    {
                        EncryptPassword(integrationAccount);
                    }

                    await session.SaveAsync(integrationAccount).ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        return integrationAccounts;
    }

    public async Task<IntegrationAccountEntity> Update(IntegrationAccountEntity integrationAccount)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Returns null when no row has this Id, and nothing is written.
                var target = await session.Query<IntegrationAccountEntity>().SingleOrDefaultAsync(x => x.Id == integrationAccount.Id).ConfigureAwait(false);
                if (target != null)
                {
                    // The stored password is already encrypted, so an equal value means it is
                    // unchanged and must not be encrypted again. Any different value is taken to
                    // be new plaintext.
                    var encryptPasswordBecauseItHasBeenChanged = integrationAccount.Password != target.Password;
                    if (encryptPasswordBecauseItHasBeenChanged)
                    {
                        EncryptPassword(integrationAccount);
                    }

                    // MergeAsync copies the detached object's state onto the loaded row, which is
                    // why the row was loaded first in this session.
                    await session.MergeAsync(integrationAccount).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);

                    return integrationAccount;
                }
            }
        }

        return null;
    }

    public async Task<IntegrationAccountEntity> Delete(int integrationAccountId)
    {
        try
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var integration = await session.Query<IntegrationAccountEntity>().SingleOrDefaultAsync(x => x.Id == integrationAccountId).ConfigureAwait(false);
                    if (integration != null)
                    {
                        await session.DeleteAsync(integration);
                        await transaction.CommitAsync();
                    }

                    // Returns the deleted entity, or null if no row had this id.
                    return integration;
                }
            }
        }
        catch (Exception ex) when (ex.InnerException != null && ex.InnerException.Message.Contains("update or delete on table \"integration_account\" violates foreign key constraint \"fk_integration_account_id\" on table \"hosts"))
        {
            throw new Exceptions.EntityIsBeingUsedException("Integration account entity is being used");
        }
    }

    public async Task DeleteAll()
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                var integrationAccouns = await session.Query<IntegrationAccountEntity>().ToListAsync().ConfigureAwait(false);
                foreach (var integrationAccount in integrationAccouns)
                {
                    await session.DeleteAsync(integrationAccount);
                }

                await transaction.CommitAsync();
            }
        }
    }

    private void EncryptPassword(IntegrationAccountEntity integrationAccount)
    {
        // Null or empty passwords are left as they are, so such accounts are stored without an
        // encrypted value.
        if (!string.IsNullOrEmpty(integrationAccount.Password))
        {
            integrationAccount.Password = _encryptor.Encrypt(integrationAccount.Password);
        }
    }
}
