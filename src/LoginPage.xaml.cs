using Plugin.SecureStorage;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    /// <summary>
    /// This page is the installation page, it asks authentication to APIs and initializate all the properties
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : MyContentPage
    {
        bool maybe_exit = false; // handle pressure of back-button
        ObservableCollection<Year> Years; // academic years list

        public delegate void OnNewMAIATokenHandler(LoginPage page, EventArgs args);
        public event OnNewMAIATokenHandler OnNewMAIAToken;

        Point initialPos = new Point(0, 0);
        public LoginPage()
        {
            InitializeComponent();

            Title = "Login";

            if (Device.RuntimePlatform == Device.iOS)
                imgLogo.Source = "LogoImage.png";

            if (Device.RuntimePlatform == Device.iOS)
                Padding = new Thickness(0, 30, 0, 0); // notch and statusbar

            // The server picker is shown only when the local host name resolves; otherwise a
            // stored local endpoint switches the picker to the central server, which triggers a
            // year reload.
            try
            {
                Dns.GetHostEntry("local-server.example");
                selAPI.IsVisible = true;
            }
            catch
            {
                if (CrossSecureStorage.Current.GetValue("api", null) == "http://local-server.example/graphql-server.php")
                    selAPI.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Event handler of login button, calls MAIA server for the authentication, in case of failure it shows an alert
        /// </summary>
        void BtnAuthenticate_Pressed(object sender, EventArgs e)
        {
            frmLogin.IsEnabled = false;

            string username = txtUser.Text;
            string password = txtPassword.Text;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || selYear.SelectedIndex < 0)
            {
                frmLogin.IsEnabled = true;
                return;    
            }

            // Years is only filled by the server picker handler; with no year selected (none loaded
            // yet, or an empty list) nothing is sent, as with an empty field.
            MAIAInterface.DataExecution(MAIAInterface.authenticate(username, password, Years[selYear.SelectedIndex].Id),
                delegate (bool result)
                {
                    if (result)
                        Init();
                    else
                    {
                        DisplayAlert("Errore", "Autenticazione fallita", "OK");
                        frmLogin.IsEnabled = true;
                    }
                },
                delegate 
                {
                    frmLogin.IsEnabled = true;
                });
        }

        /// <summary>
        /// Event handler for back button, it asks twice to press the device back-button to exit the application
        /// </summary>
        /// <returns>whether the back button was pressed</returns>
        protected override bool OnBackButtonPressed()
        {
            if (!maybe_exit)
            {
                Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Premi di nuovo per uscire", Plugin.Toast.Abstractions.ToastLength.Short);
                maybe_exit = true;
                // The two-second timer returns false so it fires once, clearing the flag; a second
                // press inside that window returns false and lets the platform close the page.
                Device.StartTimer(TimeSpan.FromSeconds(2), () => {
                    maybe_exit = false;
                    return false;
                });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Event handler of API picker, sets MAIA endpoint and refreshes the academic year list
        /// </summary>
        void SelAPI_SelectedIndexChanged(object sender, EventArgs e)
        {
            frmLogin.IsEnabled = false;
            switch (selAPI.SelectedIndex)
            {
                case 0:
                    MAIAInterface.EndPoint = "https://www.portal-host.example/maia-server/graphql-server.php";
                    break;
                case 1:
                default:
                    MAIAInterface.EndPoint = "http://local-server.example/graphql-server.php";
                    break;
            }

            MAIAInterface.DataExecution(MAIAInterface.getYears(),
                (ObservableCollection<Year> result) => 
                {
                    Years = result;

                    selYear.Items.Clear();
                    foreach (var i in Years)
                        selYear.Items.Add(i.Name);
                    // The last year in the list is preselected; with an empty list this is -1, no
                    // selection.
                    selYear.SelectedIndex = selYear.Items.Count - 1;

                    Device.BeginInvokeOnMainThread(() => { frmLogin.IsEnabled = true; });
                },
                async () => 
                {
                    await DisplayAlert("Problemi di connessione", "Non è stato possibile recuperare dati di base per il login", "Riprova");
                    SelAPI_SelectedIndexChanged(this, new EventArgs());
                }
            );
        }

        /// <summary>
        /// Event handler in text field focus, it moves the from to be visible when the virtual keyboard appears
        /// </summary>
        void Txt_Focused(object sender, FocusEventArgs e)
        {
            // The offset is computed once, on the first focus, from the page and content heights,
            // and reused later; a computed value of exactly 0 is recomputed next time.
            if (initialPos.Y == 0)
                initialPos = new Point(0, (mainPage.Height - MainContent.Height) / 2);

            MainContent.TranslateTo(-initialPos.X, -initialPos.Y + Padding.Top, 250);
        }

        /// <summary>
        /// Event handler in text field unfocus, it moves the from back to original place
        /// </summary>
        void Txt_Unfocused(object sender, FocusEventArgs e)
        {
            // Focus moving between the two fields keeps the form raised; it drops back only when
            // neither is focused.
            if (!txtPassword.IsFocused && !txtUser.IsFocused)
                MainContent.TranslateTo(0, 0, 250);
        }

        /// <summary>
        /// Getting information of the user (Enrollments and Presences)
        /// </summary>
        /// <returns>whether the authentication is valid</returns>
        public Task<bool> getInfo()
        {
            frmLogin.IsEnabled = false;
            return MAIAInterface.DataExecution(MAIAInterface.getUserInfo(),
                delegate (User user)
                {
                    // A null user means the saved token is no longer accepted; setting the server
                    // picker to index 0 reloads the years and leaves the form for a manual login.
                    // The form is enabled first: if the index is already 0 no event fires.
                    if (user == null)
                    {
                        frmLogin.IsEnabled = true;
                        selAPI.SelectedIndex = 0;
                        return;
                    }

                    Device.BeginInvokeOnMainThread(() => { loadingBar.Progress = 0.2; });
                    var tasks = new Task<bool>[] { user.getEnrollments(), user.getCanEnroll(), user.getPresences() };

                    // Each successful fetch adds 0.2 to the 0.2 already shown, so three successes
                    // reach 0.8 and the final 0.1 brings the bar to 0.9; the continuations run in
                    // the background, so each increment is marshalled to the main thread.
                    foreach (var task in tasks)
                        task.ContinueWith((Task<bool> t) =>
                        {
                            if (t.Result)
                                Device.BeginInvokeOnMainThread(() => { loadingBar.Progress += 0.2; });
                        });

                    // This continuation runs off the main thread; only progress and picker changes
                    // are marshalled, while Variables.Me, the enrollments page and OnNewMAIAToken
                    // run on the pool thread, and OnNewMAIAToken throws if nobody subscribed.
                    Task.WhenAll(tasks).ContinueWith((Task<bool[]> tasksResults) =>
                    {
                        if (tasksResults.Result.All(x => x == true))
                        {
                            Variables.Me = user;
                            Device.BeginInvokeOnMainThread(() => { loadingBar.Progress += 0.1; });
                            FormSet.Enrollments = new EnrollmentsPage();
                            OnNewMAIAToken(this, new EventArgs());
                        } else
                        {
                            Device.BeginInvokeOnMainThread(() => { selAPI.SelectedIndex = 0; frmLogin.IsEnabled = true; loadingBar.Progress = 0;});
                        }
                    });
                },
                delegate
                {
                    frmLogin.IsEnabled = true;
                }
            );
        }

        /// <summary>
        /// Initializing connection with MAIA by checking locally token and endpoint
        /// </summary>
        public void Init()
        {
            if (!CheckToken())
            {
                // Setting index 0 raises SelAPI_SelectedIndexChanged, which fills the year list;
                // if the index is already 0 no event fires and the years are not reloaded.
                selAPI.SelectedIndex = 0; // we load in the page, otherwise we try to connect with saved tokens
                return;
            }

            getInfo();
        }

        bool CheckToken()
        {
            if (!CrossSecureStorage.Current.HasKey("token") || !CrossSecureStorage.Current.HasKey("api"))
                return false;

            // The first read of each key sits outside the assignment so a value that no longer
            // decrypts throws here and falls to the catch, which drops both keys and sends the
            // user back to a fresh login.
            try
            {
                CrossSecureStorage.Current.GetValue("api", null);
                MAIAInterface.EndPoint = CrossSecureStorage.Current.GetValue("api", null);

                CrossSecureStorage.Current.GetValue("token", null);
                MAIAInterface.Token = CrossSecureStorage.Current.GetValue("token", null);

                return true;
            }           
            catch // key generation for encryption has been changed
            {
                CrossSecureStorage.Current.DeleteKey("token");
                CrossSecureStorage.Current.DeleteKey("api");
                return false;
            }
        }

        /// <summary>
        /// Override of appearing (it calls init)
        /// </summary>
        protected override void OnAppearing()
        {
            // Every appearance retries the saved session first, so returning to this page skips
            // the form when the token is still accepted.
            Init();
        }
    }
}
