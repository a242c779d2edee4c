/*
 * Caches attachments by id in front of AttachmentRepository, with no lock. Only Get uses the
 * cache. Save and DeleteAll pass straight through and do not remove cached entries, so a cached
 * attachment stays until DbImageCacheTimeOut expires.
 */
using LazyCache;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System;
using System.Threading.Tasks;

namespace Vallalin.Dal.Repositories.Attachments
{
    public class AttachmentRepositoryCached : RepositoryCached, IAttachmentRepository
    {
        private readonly AttachmentRepository _repository;
        private readonly IAppCache _cache;

        public AttachmentRepositoryCached(AttachmentRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        public async Task<AttachmentEntity> Get(long attachmentId)
        {
            var factory = new Func<Task<AttachmentEntity>>(() => _repository.Get(attachmentId));
            // The key is the id as decimal text, for example "15" for attachment 15.
            var key = $"{attachmentId}";
            return await _cache.GetOrAddAsync(key, factory, DbImageCacheTimeOut.Value);
        }

        public Task Save(AttachmentEntity attachment)
        {
            return _repository.Save(attachment);
        }

        public Task DeleteAll()
        {
            return _repository.DeleteAll();
        }
    }
}
