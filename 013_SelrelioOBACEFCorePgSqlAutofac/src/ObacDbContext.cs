using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Selrelio.OBAC.EFCore
{
    /// <summary>
    /// The store's tables in schema obac (created by Vallalin.Dal's 0002_Obac.sql); columns are
    /// the property names in snake case.
    /// </summary>
    public class ObacDbContext : DbContext
    {
        public ObacDbContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<ObacSubject> Subjects { get; set; }
        public DbSet<ObacPermission> Permissions { get; set; }
        public DbSet<ObacRole> Roles { get; set; }
        public DbSet<ObacRolePermission> RolePermissions { get; set; }
        public DbSet<ObacObjectType> ObjectTypes { get; set; }
        public DbSet<ObacUserPermission> UserPermissions { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Applies to every table below that names no schema.
            modelBuilder.HasDefaultSchema("obac");
            modelBuilder.Entity<ObacSubject>().ToTable("subjects");
            modelBuilder.Entity<ObacPermission>().ToTable("permissions");
            modelBuilder.Entity<ObacRole>().ToTable("roles")
                .HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId);
            modelBuilder.Entity<ObacRolePermission>().ToTable("role_permissions")
                .HasKey(p => new { p.RoleId, p.PermissionId });
            modelBuilder.Entity<ObacObjectType>().ToTable("object_types");
            modelBuilder.Entity<ObacUserPermission>().ToTable("user_permissions");
            // This must run after all entities are mapped, so that every property is renamed:
            // ExternalIntId becomes external_int_id and Id becomes id. Each capital gets its own
            // underscore, so "URLPath" would become "u_r_l_path".
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
                property.SetColumnName(string.Concat(property.Name.Select((c, i) =>
                    i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString())));
        }
    }

    public class ObacSubject
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public int? ExternalIntId { get; set; }
        public string ExternalStringId { get; set; }
    }

    public class ObacPermission
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
    }

    public class ObacRole
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        public List<ObacRolePermission> Permissions { get; set; } = new List<ObacRolePermission>();
    }

    public class ObacRolePermission
    {
        public Guid RoleId { get; set; }
        public Guid PermissionId { get; set; }
    }

    public class ObacObjectType
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One grant; ObjectId null means every object of the type.
    /// </summary>
    public class ObacUserPermission
    {
        /// <summary>
        /// Generated by the database on insert.
        /// </summary>
        public int Id { get; set; }
        public int UserId { get; set; }
        public Guid PermissionId { get; set; }
        public Guid ObjectTypeId { get; set; }
        public int? ObjectId { get; set; }
    }
}
