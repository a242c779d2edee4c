/*
 * Manages radius users stored as radcheck rows through the repository, each row holding the user
 * name, the Cleartext-Password attribute, the := operator and the password as its value. Every
 * public method that takes a user validates it first, and lookups by name turn a missing user into
 * a RadiusException. CreateUserAsync is the only method that also tests the new account: it saves
 * the row, runs the radtest check, and deletes the row again if the check throws or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Radius.Dal.DB.Entities;
using Vallalin.Radius.Dal.Repositories;
using Vallalin.Radius.Exceptions;
using Vallalin.Radius.Protocol;
using log4net;

namespace Vallalin.Radius.Services
{
    public class RadiusUserProvider : IRadiusUserProvider
    {
        private readonly IRadCheckRepository _radCheckRepository;
        private readonly IRadiusUserChecker _radiusUserChecker;

        private readonly ILog _log = LogManager.GetLogger(typeof(RadiusUserProvider));

        public RadiusUserProvider(IRadCheckRepository radCheckRepository, IRadiusUserChecker radiusUserChecker)
        {
            _radCheckRepository = radCheckRepository;
            _radiusUserChecker = radiusUserChecker;
        }

        public async Task CreateUserAsync(RadiusUser user, RadiusServerAddress serverAddress, string secret, CancellationToken cancellationToken)
        {
            ValidateUser(user);
            
            // Creation refuses a name that already has a row, and reports it as a RadiusException
            // rather than an argument error.
            var radUser = await _radCheckRepository.LoadByUserNameAsync(user.UserName, cancellationToken);
            if (radUser != null)
            {
                throw new RadiusException("Radius user '" + user.UserName + "' already exist.", null);
            }

            var entity = ConvertToRadCheckEntity(user);
            // The row is saved first, so each failure path below has a saved entity to delete.
            await _radCheckRepository.SaveAsync(entity, cancellationToken);
            
            bool checkResult;
            try
            {
                checkResult = _radiusUserChecker.Check(user.UserName, user.Password, serverAddress, secret);
            }
            catch (Exception ex)
            {
                var msg = "Error occured on radius user '" + user.UserName + "' check after creation. Rollback radius user creation.";                
                _log.Error(msg, ex);
                
                await _radCheckRepository.DeleteAsync(entity, cancellationToken);
                
                // The thrown RadiusException carries no inner exception; the original error is
                // kept only in the log entry above.
                throw new RadiusException(msg, null);
            }

            if (!checkResult)
            {
                var msg = "Authentication check for user'" + user.UserName + "' is failed. Rollback radius user creation.";
                _log.Error(msg);
                
                await _radCheckRepository.DeleteAsync(entity, cancellationToken);
                
                throw new RadiusException(msg, null);
            }
        }

        public async Task RestoreUsersAsync(RadiusUser[] users, CancellationToken cancellationToken = default)
        {
            if (users == null)
            {
                throw new ArgumentNullException(nameof(users));
            }
            
            // All users are validated before anything is saved, so one invalid entry aborts the
            // restore with no rows written. No check against existing rows is done here, unlike
            // CreateUserAsync.
            foreach (var user in users)
            {
                ValidateUser(user);
            }
            
            var entities = users.Select(ConvertToRadCheckEntity).ToArray();
            await _radCheckRepository.SaveAsync(entities, cancellationToken);
        }

        public async Task UpdateUserAsync(string username, RadiusUser user, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException($"Value '{nameof(username)}' is null or empty.");
            }
            
            ValidateUser(user);
            
            var radUser = await _radCheckRepository.LoadByUserNameAsync(username, cancellationToken);
            if (radUser == null)
            {
                throw new RadiusException("Radius user '" + username + "' not found.", null);
            }

            // A rename must not take a name that another row already holds; keeping the same name
            // skips this lookup.
            if (user.UserName != username)
            {
                var existing = await _radCheckRepository.LoadByUserNameAsync(user.UserName, cancellationToken);
                if (existing != null && existing.UserName != radUser.UserName)
                {
                    throw new RadiusException("Radius user '" + user.UserName + "' already exist.", null);
                }
            }

            // The loaded entity is changed and saved back, so its attribute and operator stay as
            // stored; unlike creation, no radtest check follows.
            radUser.UserName = user.UserName;
            radUser.Value = user.Password;

            await _radCheckRepository.SaveAsync(radUser, cancellationToken);
        }

        public async Task<RadiusUser> LoadUserAsync(string username, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException($"Value '{nameof(username)}' is null or empty.");
            }
            
            var radUser = await _radCheckRepository.LoadByUserNameAsync(username, cancellationToken);
            if (radUser == null)
            {
                throw new RadiusException("Radius user '" + username + "' not found.", null);
            }

            return ConvertToUser(radUser);
        }

        public async Task DeleteUserAsync(string username, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException($"Value '{nameof(username)}' is null or empty.");
            }
            
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException($"Value '{nameof(username)}' is null or empty.");
            }

            var radUser = await _radCheckRepository.LoadByUserNameAsync(username, cancellationToken);
            if (radUser == null)
            {
                throw new RadiusException("Radius user '" + username + "' not found.", null);
            }

            // The row is looked up first, so an unknown name becomes a RadiusException instead of
            // a delete of nothing.
            await _radCheckRepository.DeleteAsync(radUser, cancellationToken);
        }

        public async Task DeleteAllUserAsync(CancellationToken cancellationToken = default)
        {
            await _radCheckRepository.DeleteAllAsync(cancellationToken);
        }

        public async Task<List<RadiusUser>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            var entities = await _radCheckRepository.GetAllAsync(cancellationToken);
            // Each entity returned by the repository is mapped to a user, with its Value becoming
            // the password.
            return entities.Select(ConvertToUser).ToList();
        }

        /// <summary>
        /// Every created or restored row gets Attribute Cleartext-Password and Op :=, with the
        /// password as Value.
        /// </summary>
        private static RadCheckEntity ConvertToRadCheckEntity(RadiusUser user)
        {
            var entity = new RadCheckEntity 
            {
                UserName = user.UserName,
                Attribute = "Cleartext-Password",
                Op = ":=",
                Value = user.Password
            };
            return entity;
        }

        /// <summary>
        /// Maps name and password back from a row; Attribute and Op are dropped.
        /// </summary>
        private static RadiusUser ConvertToUser(RadCheckEntity radUser)
        {
            return new RadiusUser
            {
                Password = radUser.Value,
                UserName = radUser.UserName
            };
        }
        
        /// <summary>
        /// A null user throws ArgumentNullException; a null, empty or whitespace-only name or
        /// password throws ArgumentException, so a password made only of spaces is rejected.
        /// </summary>
        private static void ValidateUser(RadiusUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            
            if (string.IsNullOrWhiteSpace(user.UserName))
            {
                throw new ArgumentException($"Value '{nameof(RadiusUser.UserName)}' is null or empty.");
            }
            
            if (string.IsNullOrWhiteSpace(user.Password))
            {
                throw new ArgumentException($"Value '{nameof(RadiusUser.Password)}' is null or empty.");
            }
        }
    }
}
