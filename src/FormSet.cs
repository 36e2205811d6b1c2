/*
 * Static holder sharing one Home page and a settable Enrollments page.
 */
using Xamarin.Forms;

namespace SyraVan
{
    static class FormSet
    {
        public static Home Home { get; set; } = new Home();
        public static EnrollmentsPage Enrollments { get; set; }
    }
}
