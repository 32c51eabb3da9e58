/*
 * Applies, in version order, every FluentMigrator migration in this assembly that the MySQL
 * database named by the one argument still lacks, and logs each step to the console.
 */
using System;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace MigrateTSV
{
    /// <summary>
    /// Runs every migration not yet applied to the database the connection string names (tsv).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MigrateTSV.exe \"<MySQL connection string>\"");
                // Any argument count other than one prints the usage and exits with 2 before a
                // database is touched.
                return 2;
            }
            var services = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddMySql5()
                    .WithGlobalConnectionString(args[0])
                    .ScanIn(typeof(Program).Assembly).For.All())
                .AddLogging(lb => lb.AddFluentMigratorConsole())
                .BuildServiceProvider(false);
            using (var scope = services.CreateScope())
                scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
            return 0;
        }
    }
}
