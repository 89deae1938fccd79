/*
 * Entity Framework context that stores access and security events in a SQLite file and creates the
 * file and schema on first use if they are missing.
 */
using MelviLin.models.events;
using log4net;
using SQLite.CodeFirst;
using System.Data.Entity;
using System.Data.SQLite;

namespace MelviLin.dal
{
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// true makes the context own and dispose the connection. The relative data source resolves
        /// against the process's current directory.
        /// </summary>
        public DatabaseContext()
            : base(new SQLiteConnection()
            {
                ConnectionString = new SQLiteConnectionStringBuilder() { DataSource = "AccessEvents.sqlite", ForeignKeys = true }.ConnectionString,
            }, true)
        { }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var sqliteConnectionInitializer = new SqliteCreateDatabaseIfNotExists<DatabaseContext>(modelBuilder);
            Database.SetInitializer(sqliteConnectionInitializer);
            base.OnModelCreating(modelBuilder);
        }

        public DbSet<AccessEvent> AccessEvent { get; set; }
        public DbSet<SecurityEvent> SecurityEvent { get; set; }
    }
}
