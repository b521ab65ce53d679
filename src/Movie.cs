/*
 * Result holder for one video's stream URL, display name and description.
 */
namespace MovieFinder.ExtendedSolutions
{
    public class Movie
    {
        public string MovieUrl { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
