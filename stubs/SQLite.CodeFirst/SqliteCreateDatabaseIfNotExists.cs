// Stand-in for the SQLite.CodeFirst package, which NuGet does not serve here: only the initializer
// that MelviLin.dal.DatabaseContext uses. EF6's SQLite provider can't create a database, so this
// one creates the tables of the model when the database holds none yet.
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private readonly DbModelBuilder modelBuilder;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
        {
            this.modelBuilder = modelBuilder;
        }

        public void InitializeDatabase(TContext context)
        {
            // A database that holds tables is left as it is, even when the model has changed.
            if (context.Database.SqlQuery<long>("SELECT count(*) FROM sqlite_master WHERE type = 'table'").Single() > 0)
            {
                return;
            }

            EntityContainer container = modelBuilder.Build(context.Database.Connection).StoreModel.Container;
            foreach (EntitySet entitySet in container.EntitySets)
            {
                context.Database.ExecuteSqlCommand(CreateTableStatement(entitySet));
            }
        }

        private static string CreateTableStatement(EntitySet entitySet)
        {
            EntityType entityType = entitySet.ElementType;
            // SQLite numbers rows only in a column declared exactly INTEGER PRIMARY KEY.
            bool rowIdKey = entityType.KeyMembers.Count == 1 && ((EdmProperty)entityType.KeyMembers[0]).IsStoreGeneratedIdentity;
            List<string> columns = entityType.Properties.Select(property =>
                rowIdKey && entityType.KeyMembers.Contains(property)
                    ? Quote(property.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT"
                    : Quote(property.Name) + " " + property.TypeName + (property.Nullable ? "" : " NOT NULL")).ToList();
            if (!rowIdKey)
            {
                columns.Add("PRIMARY KEY (" + string.Join(", ", entityType.KeyMembers.Select(key => Quote(key.Name))) + ")");
            }

            return "CREATE TABLE " + Quote(entitySet.Table) + " (" + string.Join(", ", columns) + ")";
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
