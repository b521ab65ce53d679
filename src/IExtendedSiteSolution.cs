/*
 * Per-site contract that builds a Movie from a page's URL and content.
 */
namespace MovieFinder.ExtendedSolutions
{
    public interface IExtendedSiteSolution
    {
        Movie GetMovie(string url, string pageContent, bool hdIfPossible);
    }
}
