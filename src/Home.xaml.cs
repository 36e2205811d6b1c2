/*
 * Keeps the page content hidden until a login finishes. On the first appearance it pushes a modal
 * LoginPage, and when that page raises its token event, the handler shows the content, binds it to
 * Variables.Me and closes the modal. The button handlers push other pages, using stack navigation
 * on iOS and modal navigation elsewhere for two of them.
 */
using GraphQL;
using GraphQL.Client.Abstractions;
using Microsoft.AppCenter.Analytics;
using System;
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Home : MyContentPage
    {
        /// <summary>
        /// Ensures Init runs once, because OnAppearing fires again each time a page pushed from
        /// here is closed.
        /// </summary>
        bool firstTimeAppearing = true;

        public Home()
        {
            InitializeComponent();

            // Stays hidden until the login page reports a new token.
            baseContainer.IsVisible = false;
        }

        public void Init()
        {
            LoginPage loginPage = new LoginPage();
            loginPage.OnNewMAIAToken += new LoginPage.OnNewMAIATokenHandler((LoginPage page, EventArgs args) =>
            {
                // The event may be raised off the UI thread, and these UI changes must run on the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    baseContainer.IsVisible = true;
                    BindingContext = Variables.Me;

                    Navigation.PopModalAsync();
                    return;
                });
            });

            Navigation.PushModalAsync(loginPage);
            return;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            TotalProgressBar.RefreshViews();
            if (firstTimeAppearing)
            {
                firstTimeAppearing = false;
                Init();
            }
        }

        void BtnScoreboard_Clicked(System.Object sender, System.EventArgs e)
        {

        }

        async void BtnEnrollments_Clicked(System.Object sender, System.EventArgs e)
        {
            // Disabled until the push completes, so repeated taps cannot start another navigation.
            btnEnrollments.IsEnabled = false;
            if (Device.RuntimePlatform == Device.iOS)
            {
                await Navigation.PushAsync(FormSet.Enrollments);
            } else
            {
                await Navigation.PushModalAsync(FormSet.Enrollments);
            }
            btnEnrollments.IsEnabled = true;
        }
        async void BtnSettings_Pressed(System.Object sender, System.EventArgs e)
        {
            btnUser.IsEnabled = false;
            if (Device.RuntimePlatform == Device.iOS)
            {
                await Navigation.PushAsync(new UserInfo());
            }
            else
            {
                await Navigation.PushModalAsync(new UserInfo());
            }
            btnUser.IsEnabled = true;
        }
        async void BtnMeals_Clicked(System.Object sender, System.EventArgs e)
        {
            btnMeals.IsEnabled = false;
            await Navigation.PushModalAsync(new MealQRScanner());
            btnMeals.IsEnabled = true;
        }
    }
}
