/*
 * Defines the Entity Framework Core model: the Identity user and role tables, plus tables for
 * orders and their items, picking and packing, status and note logs, bonus rates, courier groups
 * and products, with the indexes and relationships between them. The host supplies the provider
 * and connection through the options passed to the constructor. OnModelCreating runs when EF Core
 * first builds the model, and later context instances reuse the cached result.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using InspigoERPConnector.Shared.UserInfo;

namespace PelvoTor.Data
{
    /// <summary>
    /// Users are ApplicationUser and roles are the stock IdentityRole, both keyed by string.
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser, Microsoft.AspNetCore.Identity.IdentityRole, string>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// By convention each DbSet maps to a table named after its property, so renaming a
        /// property changes the table name in the model.
        /// </summary>
        public DbSet<SellasistUserState> SellasistUserState { get; set; }
        public DbSet<OrderInfo> OrderInfo { get; set; }
        public DbSet<UserMapping> UserMappings { get; set; }
        public DbSet<AppSettings> AppSettings { get; set; }
        public DbSet<StatusChangeLog> StatusChangeLogs { get; set; }
        public DbSet<OrderNoteLog> OrderNoteLogs { get; set; }
        public DbSet<BonusRateHistory> BonusRateHistories { get; set; }
        public DbSet<OrderItem> OrderItems { get; set; }
        public DbSet<CourierGroup> CourierGroups { get; set; }
        public DbSet<CourierGroupSchedule> CourierGroupSchedules { get; set; }
        public DbSet<CourierGroupShipment> CourierGroupShipments { get; set; }
        public DbSet<PackingEvent> PackingEvents { get; set; }
        public DbSet<Product> Products { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Must run first because it configures the Identity tables and keys; without it the
            // Identity entities have no keys and the model fails to build.
            base.OnModelCreating(builder);

            // Klucz główny UserMapping to UserId.
            builder.Entity<UserMapping>().HasKey(um => um.UserId);

            // CollectingUser i PackingUser nie są mapowane do bazy.
            builder.Entity<OrderInfo>()
                    .Ignore(o => o.CollectingUser)
                    .Ignore(o => o.PackingUser);

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.OrderId)
                   .HasDatabaseName("IX_OrderInfo_OrderId");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.CartSessionId)
                   .HasDatabaseName("IX_OrderInfo_CartSessionId");

            // The user id comes first so that one index serves lookups of a user's collecting or
            // packing work, filtered by user and ranged by start time.
            builder.Entity<OrderInfo>()
                   .HasIndex(o => new { o.CollectingUserId, o.CollectingStartedAt })
                   .HasDatabaseName("IX_OrderInfo_Collecting");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => new { o.PackingUserId, o.PackingStartedAt })
                   .HasDatabaseName("IX_OrderInfo_Packing");

            // Each of the three StatusChangeLog indexes pairs a filter column with ChangedAt,
            // serving history by user, by order and by target status in time order.
            builder.Entity<StatusChangeLog>()
                   .HasIndex(s => new { s.UserId, s.ChangedAt })
                   .HasDatabaseName("IX_StatusChangeLog_UserChanged");

            builder.Entity<StatusChangeLog>()
                   .HasIndex(s => new { s.OrderId, s.ChangedAt })
                   .HasDatabaseName("IX_StatusChangeLog_OrderChanged");

            builder.Entity<StatusChangeLog>()
                   .HasIndex(s => new { s.ToStatus, s.ChangedAt })
                   .HasDatabaseName("IX_StatusChangeLog_ToStatusChanged");

            // Unique, so a given SourceLogId can be stored once; saving a second note with the
            // same source fails instead of creating a duplicate.
            builder.Entity<OrderNoteLog>()
                   .HasIndex(n => n.SourceLogId)
                   .IsUnique()
                   .HasDatabaseName("IX_OrderNoteLog_SourceLogId");

            builder.Entity<OrderNoteLog>()
                   .HasIndex(n => new { n.OrderId, n.AddedAt })
                   .HasDatabaseName("IX_OrderNoteLog_OrderAdded");

            builder.Entity<OrderNoteLog>()
                   .HasIndex(n => new { n.UserId, n.AddedAt })
                   .HasDatabaseName("IX_OrderNoteLog_UserAdded");

            // Lookups of items by order, SKU, EAN and product each get a single-column index.
            builder.Entity<OrderItem>()
                   .HasIndex(i => i.OrderId)
                   .HasDatabaseName("IX_OrderItem_OrderId");

            builder.Entity<OrderItem>()
                   .HasIndex(i => i.Sku)
                   .HasDatabaseName("IX_OrderItem_Sku");

            builder.Entity<OrderItem>()
                   .HasIndex(i => i.Ean)
                   .HasDatabaseName("IX_OrderItem_Ean");

            builder.Entity<OrderItem>()
                   .HasIndex(i => i.ProductId)
                   .HasDatabaseName("IX_OrderItem_ProductId");

            // Cascade delete: removing a CourierGroup also deletes its schedules, and the next
            // mapping does the same for its shipments.
            builder.Entity<CourierGroup>()
                   .HasMany(g => g.Schedules)
                   .WithOne(s => s.CourierGroup)
                   .HasForeignKey(s => s.CourierGroupId)
                   .OnDelete(DeleteBehavior.Cascade);

            builder.Entity<CourierGroup>()
                   .HasMany(g => g.Shipments)
                   .WithOne(s => s.CourierGroup)
                   .HasForeignKey(s => s.CourierGroupId)
                   .OnDelete(DeleteBehavior.Cascade);

            // Allows at most one schedule row per group and day of week; a second row for the same
            // pair fails on save.
            builder.Entity<CourierGroupSchedule>()
                   .HasIndex(s => new { s.CourierGroupId, s.DayOfWeek })
                   .IsUnique()
                   .HasDatabaseName("IX_CourierGroupSchedule_GroupDay");

            builder.Entity<CourierGroupShipment>()
                   .HasIndex(s => s.SellasistShipmentId)
                   .HasDatabaseName("IX_CourierGroupShipment_ShipmentId");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.ShipmentId)
                   .HasDatabaseName("IX_OrderInfo_ShipmentId");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.OrderPlacedAt)
                   .HasDatabaseName("IX_OrderInfo_OrderPlacedAt");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.IngestedAt)
                   .HasDatabaseName("IX_OrderInfo_IngestedAt");

            // Filtered indexes hold only rows where the stage time is set, so orders that have not
            // reached that stage stay out of them. The filter is raw SQL, and its quoted column
            // name must match the generated column.
            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.CollectingStartedAt)
                   .HasDatabaseName("IX_OrderInfo_CollectingStartedAt")
                   .HasFilter("\"CollectingStartedAt\" IS NOT NULL");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.CollectingFinishedAt)
                   .HasDatabaseName("IX_OrderInfo_CollectingFinishedAt")
                   .HasFilter("\"CollectingFinishedAt\" IS NOT NULL");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.PackingStartedAt)
                   .HasDatabaseName("IX_OrderInfo_PackingStartedAt")
                   .HasFilter("\"PackingStartedAt\" IS NOT NULL");

            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.PackingFinishedAt)
                   .HasDatabaseName("IX_OrderInfo_PackingFinishedAt")
                   .HasFilter("\"PackingFinishedAt\" IS NOT NULL");

            builder.Entity<PackingEvent>()
                   .HasIndex(e => new { e.PackerUserId, e.StartedAt })
                   .HasDatabaseName("IX_PackingEvent_Packer");

            builder.Entity<PackingEvent>()
                   .HasIndex(e => e.OrderId)
                   .HasDatabaseName("IX_PackingEvent_OrderId");

            builder.Entity<PackingEvent>()
                   .HasIndex(e => e.StartedAt)
                   .HasDatabaseName("IX_PackingEvent_StartedAt");

            // ProductId is never generated by the database, so the caller must set it, and
            // inserting an id that is already present fails.
            builder.Entity<Product>()
                   .Property(p => p.ProductId)
                   .ValueGeneratedNever();

            // Sets a database-side default, so an insert that leaves FetchProductSets out gets
            // true.
            builder.Entity<AppSettings>()
                   .Property(s => s.FetchProductSets)
                   .HasDefaultValue(true);

            // Uses the same property as the IX_OrderInfo_OrderId index declared above, so EF Core
            // reconfigures that index instead of adding another. The index becomes unique, and
            // saving two OrderInfo rows with one OrderId fails.
            builder.Entity<OrderInfo>()
                   .HasIndex(o => o.OrderId)
                   .IsUnique()
                   .HasDatabaseName("IX_OrderInfo_OrderId");
        }
    }
}
