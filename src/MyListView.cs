using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// The list of the course, enrolment and event screens, on a transparent background.
    /// </summary>
    public class MyListView : ListView
    {
        public MyListView()
        {
            BackgroundColor = Color.Transparent;
        }
    }
}
