/*
 * Command-line entry point that imports saved projects from one op ID's profile into another's.
 */
using System;

namespace saved_project_migration
{
    static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: saved_project_migration SOURCE_OP_ID TARGET_OP_ID");
                return 1;
            }

            var result = ProjectImporter.ImportProjects(args[0], args[1]);
            Console.WriteLine($"Imported: {result.SuccessfulCount}, failed: {result.FailedCount}");
            // The exit code is 0 even when some projects fail; only a wrong argument count returns
            // 1.
            return 0;
        }
    }
}
