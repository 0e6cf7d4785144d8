/*
 * Entity Framework Core context for the log database. It maps log entries with length limits and
 * lookup indexes, and a settings table that holds the retention thresholds.
 */
using Microsoft.EntityFrameworkCore;

namespace MidaDex.Data;

public class LogDbContext(DbContextOptions<LogDbContext> options) : DbContext(options)
{
    public DbSet<LogEntry> LogEntries => Set<LogEntry>();
    public DbSet<LogSettings> LogSettings => Set<LogSettings>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<LogEntry>(b =>
        {
            // Level strings come from LogEventLevel names, the longest being Information (11
            // characters), so 16 fits every level.
            b.Property(x => x.Level).HasMaxLength(16).IsRequired();
            b.Property(x => x.Message).IsRequired();
            b.Property(x => x.SourceContext).HasMaxLength(256);
            b.Property(x => x.App).HasMaxLength(64).IsRequired();
            b.Property(x => x.LogSource).HasMaxLength(128);
            // Timestamp is indexed because retention deletes the oldest rows by ordering on it;
            // the other indexes serve filtering by level, class and source.
            b.HasIndex(x => x.Timestamp);
            b.HasIndex(x => x.Level);
            b.HasIndex(x => x.SourceContext);
            b.HasIndex(x => x.LogSource);
        });

        builder.Entity<LogSettings>(b =>
        {
            // The settings row is inserted with an explicit Id of 1 and later looked up by that
            // Id, so the database must not generate it.
            b.Property(x => x.Id).ValueGeneratedNever();
        });
    }

    // Wartości progów retencji *wg adminów*. Żadnych fallbacków tu — patrz LogFlushService, które seeduje wiersz na pierwszym uruchomieniu z bindingu MidaDexOptions.Retention.
    public Task<LogSettings?> UstawieniaAsync(CancellationToken ct = default)
        => LogSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
}
