/*
 * Holds one news item as its headline text and its link.
 */
namespace RenneBex.objects
{
    public class News
    {
        public string title;
        public string link;

        public News(string title, string link)
        {
            this.title = title;
            this.link = link;
        }
    }
}
