/*
 * Command-line runner that loads the named solution class by reflection from the assembly holding
 * Movie, passes it a page saved to disk, and prints the URL, name and description of the movie it
 * finds.
 */
using System;
using System.IO;
using MovieFinder.ExtendedSolutions;

namespace FindMovie
{
    public static class Program
    {
        /// <summary>
        /// FindMovie.exe SolutionClass url pageFile [hd]: runs one site solution on a saved page.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exit codes are 2 when fewer than three arguments are given, 1 when the solution
            // finds nothing, and 0 on success.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: FindMovie.exe <SolutionClass> <url> <pageFile> [hd]");
                return 2;
            }
            // Passing true makes GetType throw when no class of that exact, case-sensitive name
            // exists in this namespace, rather than returning null.
            var type = typeof(Movie).Assembly.GetType("MovieFinder.ExtendedSolutions." + args[0], true);
            var solution = (IExtendedSiteSolution)Activator.CreateInstance(type);
            var movie = solution.GetMovie(args[1], File.ReadAllText(args[2]), args.Length > 3 && args[3] == "hd");
            if (movie == null)
            {
                Console.WriteLine("No movie was found.");
                return 1;
            }
            Console.WriteLine("MovieUrl: " + movie.MovieUrl);
            Console.WriteLine("Name: " + movie.Name);
            Console.WriteLine("Description: " + movie.Description);
            return 0;
        }
    }
}
