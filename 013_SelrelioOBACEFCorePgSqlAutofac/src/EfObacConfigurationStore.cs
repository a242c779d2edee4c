using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.EFCore
{
    /// <summary>
    /// IObacConfigurationStore over EF Core. Every call opens its own context, so one store may be
    /// used by many threads at once. Rows that name a deleted subject, permission, role or object
    /// type go with it through the schema's cascading foreign keys.
    /// </summary>
    public class EfObacConfigurationStore : IObacConfigurationStore
    {
        private readonly IObacDbContextFactory _contextFactory;

        public EfObacConfigurationStore(IObacDbContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// The context is disposed once the action's task ends, even when it throws. An action must
        /// therefore return materialized data, not a query over db.
        /// </summary>
        private async Task<T> Use<T>(Func<ObacDbContext, Task<T>> action)
        {
            await using var db = _contextFactory.CreateDbContext();
            return await action(db);
        }

        private async Task Use(Func<ObacDbContext, Task> action)
        {
            await using var db = _contextFactory.CreateDbContext();
            await action(db);
        }

        /// <summary>
        /// Every subject from this store is a user subject.
        /// </summary>
        private static SubjectInfo ToInfo(ObacSubject s) => s == null ? null : new SubjectInfo
        {
            SubjectId = s.Id, SubjectType = SubjectTypeEnum.User, Description = s.Description,
            ExternalIntId = s.ExternalIntId, ExternalStringId = s.ExternalStringId
        };

        private static PermissionInfo ToInfo(ObacPermission p) =>
            p == null ? null : new PermissionInfo { Id = p.Id, Description = p.Description };

        private static RoleInfo ToInfo(ObacRole r) => r == null ? null : new RoleInfo
        {
            Id = r.Id, Description = r.Description, PermissionIds = r.Permissions.Select(p => p.PermissionId).ToList()
        };

        private static ObjectTypeInfo ToInfo(ObacObjectType o) =>
            o == null ? null : new ObjectTypeInfo { Id = o.Id, Description = o.Description };

        /// <summary>
        /// One DELETE statement run in the database; no rows are loaded.
        /// </summary>
        public Task RemoveAllObjectTypes(bool force) => Use(db => db.ObjectTypes.ExecuteDeleteAsync());

        public Task RemoveAllPermissions(bool force) => Use(db => db.Permissions.ExecuteDeleteAsync());

        public Task RemoveAllUserSubjects(bool force) => Use(db => db.Subjects.ExecuteDeleteAsync());

        /// <summary>
        /// Select(ToInfo) runs over the loaded list, so each enumeration of the result builds new
        /// SubjectInfo objects.
        /// </summary>
        public Task<IEnumerable<SubjectInfo>> GetAllUserSubjects() =>
            Use(async db => (await db.Subjects.AsNoTracking().ToListAsync()).Select(ToInfo));

        public Task<SubjectInfo> GetUserSubjectById(int subjectId) =>
            Use(async db => ToInfo(await db.Subjects.AsNoTracking().FirstOrDefaultAsync(s => s.Id == subjectId)));

        public Task<SubjectInfo> GetUserSubjectByExternalIntId(int extId) =>
            Use(async db => ToInfo(await db.Subjects.AsNoTracking().FirstOrDefaultAsync(s => s.ExternalIntId == extId)));

        public Task<SubjectInfo> GetUserSubjectByExternalStringId(string extId) =>
            Use(async db => ToInfo(await db.Subjects.AsNoTracking().FirstOrDefaultAsync(s => s.ExternalStringId == extId)));

        /// <summary>
        /// The caller picks the id; an id already in use makes SaveChangesAsync throw
        /// DbUpdateException.
        /// </summary>
        public Task AddUserSubject(int subjectId, string description, int? intId, string stringId) =>
            Use(db => db.Subjects.Add(new ObacSubject
                { Id = subjectId, Description = description, ExternalIntId = intId, ExternalStringId = stringId })
                .Context.SaveChangesAsync());

        /// <summary>
        /// The database generates the id; SaveChangesAsync writes it back into subject.Id.
        /// </summary>
        public Task<int> AddUserSubject(string description, int? intId, string stringId) => Use(async db =>
        {
            var subject = new ObacSubject { Description = description, ExternalIntId = intId, ExternalStringId = stringId };
            db.Subjects.Add(subject);
            await db.SaveChangesAsync();
            return subject.Id;
        });

        /// <summary>
        /// An unknown subjectId updates no row and raises no error; the same holds for the other
        /// ExecuteUpdate and ExecuteDelete calls.
        /// </summary>
        public Task UpdateUserSubject(int subjectId, string description) =>
            Use(db => db.Subjects.Where(s => s.Id == subjectId)
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.Description, description)));

        public Task DeleteUserSubject(int subjectId) =>
            Use(db => db.Subjects.Where(s => s.Id == subjectId).ExecuteDeleteAsync());

        public Task<IEnumerable<PermissionInfo>> GetAllPermissions() =>
            Use(async db => (await db.Permissions.AsNoTracking().ToListAsync()).Select(ToInfo));

        public Task<PermissionInfo> GetPermissionById(Guid permissionId) =>
            Use(async db => ToInfo(await db.Permissions.AsNoTracking().FirstOrDefaultAsync(p => p.Id == permissionId)));

        public Task AddPermission(Guid permissionId, string description) =>
            Use(db => db.Permissions.Add(new ObacPermission { Id = permissionId, Description = description })
                .Context.SaveChangesAsync());

        public Task UpdatePermission(Guid permissionId, string description) =>
            Use(db => db.Permissions.Where(p => p.Id == permissionId)
                .ExecuteUpdateAsync(u => u.SetProperty(p => p.Description, description)));

        public Task DeletePermission(Guid permissionId) =>
            Use(db => db.Permissions.Where(p => p.Id == permissionId).ExecuteDeleteAsync());

        public Task<IEnumerable<RoleInfo>> GetAllRoles() =>
            Use(async db => (await db.Roles.AsNoTracking().Include(r => r.Permissions).ToListAsync()).Select(ToInfo));

        public Task<RoleInfo> GetRoleById(Guid roleId) =>
            Use(async db => ToInfo(await db.Roles.AsNoTracking().Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == roleId)));

        /// <summary>
        /// Distinct is needed because (RoleId, PermissionId) is the key, and two tracked rows with
        /// one key make EF throw.
        /// </summary>
        public Task AddRole(Guid roleId, string description, Guid[] permissionIds) => Use(db =>
            db.Roles.Add(new ObacRole
            {
                Id = roleId, Description = description,
                Permissions = permissionIds.Distinct().Select(p => new ObacRolePermission { RoleId = roleId, PermissionId = p }).ToList()
            }).Context.SaveChangesAsync());

        /// <summary>
        /// Sets the description and makes the role's permissions exactly the given ones.
        /// </summary>
        public Task UpdateRole(Guid roleId, string description, Guid[] permissionIds) => Use(async db =>
        {
            // FirstAsync throws when the role does not exist. The role is tracked so that the
            // changes below are saved.
            var role = await db.Roles.Include(r => r.Permissions).FirstAsync(r => r.Id == roleId);
            role.Description = description;
            // Since RoleId is a required key, rows removed from the tracked list are deleted on
            // save.
            role.Permissions.RemoveAll(p => !permissionIds.Contains(p.PermissionId));
            // This runs after the removal, so rows that are kept are not added again. Example:
            // current {A, B}, wanted {B, C} removes A, keeps B and adds C. ToList() finishes
            // reading role.Permissions before AddRange changes it.
            role.Permissions.AddRange(permissionIds.Distinct().Where(id => role.Permissions.All(p => p.PermissionId != id))
                .Select(id => new ObacRolePermission { RoleId = roleId, PermissionId = id }).ToList());
            await db.SaveChangesAsync();
        });

        public Task AddPermissionToRole(Guid roleId, Guid permissionId) => Use(async db =>
        {
            // Adding a pair that already exists does nothing.
            if (!await db.RolePermissions.AnyAsync(p => p.RoleId == roleId && p.PermissionId == permissionId))
                await db.RolePermissions.Add(new ObacRolePermission { RoleId = roleId, PermissionId = permissionId })
                    .Context.SaveChangesAsync();
        });

        public Task DeleteRole(Guid roleId) => Use(db => db.Roles.Where(r => r.Id == roleId).ExecuteDeleteAsync());

        public Task<IEnumerable<ObjectTypeInfo>> GetAllObjectTypes() =>
            Use(async db => (await db.ObjectTypes.AsNoTracking().ToListAsync()).Select(ToInfo));

        public Task<ObjectTypeInfo> GetObjectTypeById(Guid objectTypeId) =>
            Use(async db => ToInfo(await db.ObjectTypes.AsNoTracking().FirstOrDefaultAsync(o => o.Id == objectTypeId)));

        public Task AddObjectType(Guid objectTypeId, string description) =>
            Use(db => db.ObjectTypes.Add(new ObacObjectType { Id = objectTypeId, Description = description })
                .Context.SaveChangesAsync());

        public Task UpdateObjectType(Guid objectTypeId, string description) =>
            Use(db => db.ObjectTypes.Where(o => o.Id == objectTypeId)
                .ExecuteUpdateAsync(u => u.SetProperty(o => o.Description, description)));

        public Task DeleteObjectType(Guid objectTypeId) =>
            Use(db => db.ObjectTypes.Where(o => o.Id == objectTypeId).ExecuteDeleteAsync());

        /// <summary>
        /// EF compares a null objectId with IS NULL, so null matches only type-wide grants, not
        /// grants on single objects.
        /// </summary>
        private static IQueryable<ObacUserPermission> OnObject(ObacDbContext db, int subjectId, Guid objectTypeId, int? objectId) =>
            db.UserPermissions.Where(p => p.UserId == subjectId && p.ObjectTypeId == objectTypeId && p.ObjectId == objectId);

        /// <summary>
        /// The id of the grant row, or null when there is none.
        /// </summary>
        public Task<int?> GetUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int? objectId) =>
            Use(db => OnObject(db, subjectId, objectTypeId, objectId).Where(p => p.PermissionId == permissionId)
                .Select(p => (int?)p.Id).FirstOrDefaultAsync());

        public Task AddUserPermissions(int subjectId, Guid[] permissionIds, Guid objectTypeId, int? objectId, bool replace) =>
            Use(async db =>
            {
                // With replace, every grant of this subject on this object, of any permission, is
                // removed. The removal and the adds are saved in one SaveChanges. Without replace,
                // the given grants are added as new rows even when already present.
                if (replace)
                    db.UserPermissions.RemoveRange(await OnObject(db, subjectId, objectTypeId, objectId).ToListAsync());
                db.UserPermissions.AddRange(permissionIds.Select(p => new ObacUserPermission
                    { UserId = subjectId, PermissionId = p, ObjectTypeId = objectTypeId, ObjectId = objectId }));
                await db.SaveChangesAsync();
            });

        /// <summary>
        /// Deletes every matching row, repeated grants included.
        /// </summary>
        public Task DeleteUserPermission(int subjectId, Guid permissionId, Guid objectTypeId, int? objectId) =>
            Use(db => OnObject(db, subjectId, objectTypeId, objectId).Where(p => p.PermissionId == permissionId)
                .ExecuteDeleteAsync());

        /// <summary>
        /// Only grants on this exact object; type-wide grants (null ObjectId) are not returned.
        /// Users come in the order of their first grant by Id. Repeated grants of one permission
        /// are listed once.
        /// </summary>
        public Task<IEnumerable<UserPermissionInfo>> GetDirectPermissionsOnObject(Guid objectTypeId, int objectId) =>
            Use(async db => (await db.UserPermissions.AsNoTracking()
                    .Where(p => p.ObjectTypeId == objectTypeId && p.ObjectId == objectId).OrderBy(p => p.Id).ToListAsync())
                .GroupBy(p => p.UserId)
                .Select(g => new UserPermissionInfo { UserId = g.Key, Permissions = g.Select(p => p.PermissionId).Distinct().ToList() })
                .ToList().AsEnumerable());
    }
}
