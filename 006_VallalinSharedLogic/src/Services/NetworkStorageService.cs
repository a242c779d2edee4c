/*
 * Keeps one network share mounted at the configured mount point and keeps a matching connection
 * record in the repository. ConnectAsync validates the request and takes a single-slot semaphore.
 * It then unmounts and deletes the current record through DisconnectAsync, mounts the new
 * server:path and saves the new record with an encrypted password. If the new mount fails, it
 * saves and remounts the previous share before rethrowing. The read methods return the stored
 * record, or the used and total size of the mount.
 */
using Vallalin.Common.ApiModels.NetworkStorage;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.NetworkStorage;
using NetworkFileSystem;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Services {
	internal class NetworkStorageService : INetworkStorageService {
		private readonly INetworkStorageRepository _networkStorageRepository;
		private readonly IEncryptor _encryptor;
		private readonly NetworkStorageProperties _networkStorageProperties;

		private readonly INfs _nfs;
		private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(NetworkStorageService));
		/// <summary>
		/// Count 1 lets only one ConnectAsync run its unmount, mount and save sequence at a time.
		/// DisconnectAsync does not take it, and ConnectAsync calls it while holding the semaphore.
		/// SemaphoreSlim is not reentrant, so waiting there would block.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
		public NetworkStorageService(INetworkStorageRepository networkStorageRepository, IEncryptor encryptor, NetworkStorageProperties networkStorageProperties) {
			_networkStorageRepository = networkStorageRepository;
			_encryptor = encryptor;
			_networkStorageProperties = networkStorageProperties;
			_nfs = new Nfs();
		}

		public async Task ConnectAsync(NetworkStorage storage, CancellationToken cancellationToken = default) {
			Validate(storage);
			await _semaphore.WaitAsync(cancellationToken);
			try {
				Directory.CreateDirectory(_networkStorageProperties.MountPoint);
				// Read before DisconnectAsync deletes the record, so this is the only copy left
				// for the revert below and for the carried-over password.
				NetworkStorageEntity current = await _networkStorageRepository.GetAsync(cancellationToken);
				await DisconnectAsync(cancellationToken);
				try {
					await _nfs.MountStorageAsync(storage.Server + ":" + storage.Path, _networkStorageProperties.MountPoint, cancellationToken);
				} catch (Exception ex) {
					// The previous record is saved back first because DisconnectAsync removed it.
					// If the remount also throws, that exception leaves in place of the original
					// and no warning is logged. With no previous record, the original exception is
					// rethrown and nothing stays mounted or stored.
					if (current != null) {
						await _networkStorageRepository.SaveAsync(current, cancellationToken);
						await _nfs.MountStorageAsync(current.Server + ":" + current.Path, _networkStorageProperties.MountPoint, cancellationToken);
						_log.Warn("Error occured on mount new network storage. Revert to previous network storage.", ex);
					}
					throw;
				}

				NetworkStorageEntity entity = await _networkStorageRepository.GetAsync(cancellationToken) ?? new NetworkStorageEntity();
				// The stored password is carried over from the record read before the disconnect.
				entity.Password = entity.Password ?? current?.Password;
				entity.Login = storage.Login;
				entity.Path = storage.Path;
				entity.Server = storage.Server;

				// A blank or whitespace password keeps the carried-over value; any other new
				// password is stored only in encrypted form.
				if (!string.IsNullOrWhiteSpace(storage.Password) && entity.Password != storage.Password) {
					entity.Password = _encryptor.Encrypt(storage.Password);
				}

				await _networkStorageRepository.SaveAsync(entity, cancellationToken);
			} finally {
				_semaphore.Release();
			}
		}

		public async Task DisconnectAsync(CancellationToken cancellationToken = default) {

			NetworkStorageEntity entity = await _networkStorageRepository.GetAsync(cancellationToken);

			if (entity != null) {
				await _nfs.UnmountStorageAsync(entity.Server + ":" + entity.Path, _networkStorageProperties.MountPoint, cancellationToken);
				await _networkStorageRepository.DeleteAsync(entity, cancellationToken);
			}
		}

		public async Task<NetworkStorage> GetStorageAsync(CancellationToken cancellationToken = default) {
			NetworkStorageEntity entity = await _networkStorageRepository.GetAsync(cancellationToken);

			if (entity != null) {
				// Password is returned as stored, which is the value ConnectAsync wrote through
				// the encryptor.
				return new NetworkStorage {
					Password = entity.Password,
					Path = entity.Path,
					Login = entity.Login,
					Server = entity.Server
				};
			}

			return null;
		}

		public async Task<NetworkStorageInfo> GetStorageInfoAsync(CancellationToken cancellationToken = default) {
			NetworkStorageEntity entity = await _networkStorageRepository.GetAsync(cancellationToken);

			// The mount is queried only when a record exists; with no record, null is returned
			// without touching the mount point.
			if (entity != null) {
				(long used, long total) info = await _nfs.GetMountInfoAsync(_networkStorageProperties.MountPoint, cancellationToken);
				long used = info.used;
				long total = info.total;
				return new NetworkStorageInfo {
					TotalVolume = GetGb(total),
					UsedVolume = GetGb(used)
				};
			}

			return null;
		}

		/// <summary>
		/// Divides by 1024 twice and rounds to one decimal: 1,572,864 gives 1.5. Decimal Math.Round
		/// sends midpoints to even by default, so 2,359,296 (exactly 2.25) gives 2.2.
		/// </summary>
		private static decimal GetGb(long total) {
			return Math.Round(total / 1024.0M / 1024.0M, 1);
		}

		/// <summary>
		/// Path and Server must contain non-whitespace text; Login and Password are not checked
		/// here.
		/// </summary>
		private static void Validate(NetworkStorage networkStorage) {
			if (networkStorage == null) {
				throw new VallalinBadRequestException("networkStorage");
			}

			if (string.IsNullOrWhiteSpace(networkStorage.Path)) {
				throw new VallalinBadRequestException("Value of 'Path' is null or empty");
			}

			if (string.IsNullOrWhiteSpace(networkStorage.Server)) {
				throw new VallalinBadRequestException("Value of 'Server' is null or empty");
			}
		}
	}
}
