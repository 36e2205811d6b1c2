/*
 * Sets up the application: it registers the Font Awesome solid icon set, loads the XAML, and shows
 * FormSet.Home inside a navigation page. When the app starts, it begins App Center crash and
 * analytics reporting.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Iconize;
using Plugin.Iconize.Fonts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    public partial class App : Application
    {
        public App()
        {
            Plugin.Iconize.Iconize.With(new FontAwesomeSolidModule());
            InitializeComponent();

            this.MainPage = new NavigationPage(FormSet.Home);

           
        }

        protected override void OnStart()
        {
            // One key string holds the secrets for both iOS and Android, separated by a semicolon.
            AppCenter.Start("ios={your-ios-app-secret};" +
                  "android={your-android-app-secret}",
                  typeof(Crashes),
                  typeof(Analytics));

        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
