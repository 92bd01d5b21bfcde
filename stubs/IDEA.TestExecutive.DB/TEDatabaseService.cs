// Stand-in for the maker's TEDatabaseService (IDEA.TestExecutive.DB.Services): EF Core context of users and scripts.
using IDEA.CommonModels;
using IDEA.Settings.Database;
using IDEA.TestExecutive.DB.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace IDEA.TestExecutive.DB.Interfaces
{
    public interface ITEDatabaseService { }
}

namespace IDEA.TestExecutive.DB.Services
{
    public class TEDatabaseService : DbContext, ITEDatabaseService
    {
        private const string ConnSettingNameStr = "TEDatabaseService";

        public DbSet<TEUser> Users { get; set; }
        public DbSet<Script> Scripts { get; set; }
        public DbSet<Step> Steps { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseMySQL(DatabaseConnectionsManager.Instance.GetConnectionString(ConnSettingNameStr));
            MigrationLockInterceptor.Configure(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TEUser>().ToTable("users");
            modelBuilder.Entity<Step>().ToTable("steps");
            modelBuilder.Entity<Script>().ToTable("scripts")
                .HasMany(s => s.Steps).WithOne().HasForeignKey(s => s.ScriptId);
        }

        public TEUser CreateUser(string name, string passwordHash, WorkerUserLevel level)
        {
            var user = new TEUser { Name = name, Password = passwordHash, AccessLevel = level };
            Users.Add(user);
            SaveChanges();
            return user;
        }

        public IEnumerable<Script> GetExistingScripts(bool includeDeleted) => Scripts.AsNoTracking()
            .Where(s => includeDeleted || !s.IsDeleted)
            .Include(s => s.Steps.OrderBy(step => step.Order))
            .ToList();

        public static void ApplyPendingMigrations()
        {
            using var context = new TEDatabaseService();
            context.Database.Migrate();
        }
    }
}
