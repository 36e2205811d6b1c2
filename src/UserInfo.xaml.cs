/*
 * Shows the signed-in user's profile as a list of rows built from Variables.Me and lets the user
 * edit only the email and nickname rows. Tapping one of those rows opens a shared popup entry. Its
 * result is written back to the row at currentItemIndex and enables the save button. Saving sends
 * both values through MAIAInterface and copies them into Variables.Me only when the call reports
 * success. Logging out clears a stored key, logs out, and closes the page before reinitialising
 * the home page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;


using Plugin.SecureStorage;

using SkiaSharp.Views.Forms;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserInfo : MyContentPage
    {
        /// <summary>
        /// One list row. Only Value raises PropertyChanged, so a bound cell updates when Value is
        /// edited, while Name and TColor are set once when the row is created.
        /// </summary>
        protected class TextCellClass : INotifyPropertyChanged
        {
            private string value;
            public string Name { get; set; }

            public String Value
            {
                get { return value; }
                set
                {
                    this.value = value;
                    OnPropertyChanged();
                }
            }

            public Color TColor { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// When called from the Value setter, CallerMemberName fills name with "Value".
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] String name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

        }

        PopupEntry popupEntry;
        /// <summary>
        /// Index of the last tapped row. PopupEntry_Result writes to this row, so it must be set
        /// before the popup is shown.
        /// </summary>
        private int currentItemIndex;
        ObservableCollection<TextCellClass> set;

        public UserInfo()
        {
            // Row order is relied on elsewhere. btnSave_Pressed reads index 6 as email and index 7
            // as nickname. The first six rows use the inactive colour and are ignored when tapped.
            set = new ObservableCollection<TextCellClass>()
            {
                new TextCellClass() {Name = "Username",        Value = Variables.Me.Username,                  TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Nome",            Value = Variables.Me.Name,                      TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Cognome",         Value = Variables.Me.Surname,                   TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Codice Fiscale",  Value = Variables.Me.CF,                        TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Tipo di utente",  Value = Variables.Me.DisplayType,               TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Mesi di permanenza", Value = Variables.Me.ResidenceTime.ToString(), TColor = Variables.ColorInactiveText.ToFormsColor() },
                new TextCellClass() {Name = "Email",           Value = Variables.Me.Email,                     TColor = Variables.PrimaryColor.ToFormsColor() },
                new TextCellClass() {Name = "Nickname",        Value = Variables.Me.Nickname,                  TColor = Variables.PrimaryColor.ToFormsColor() }
            };

            InitializeComponent();

            halfYearSwitch.BindingContext = Variables.Me;
            btnSave.IsEnabled = false;

            // One popup instance is reused for every tap, so its Result handler is attached only
            // once, here.
            popupEntry = new PopupEntry();
            popupEntry.Result += PopupEntry_Result;

            Title = "INFO UTENTE";

            listView.SelectionMode = ListViewSelectionMode.None;
            listView.SeparatorColor = Variables.ColorInactiveText.ToFormsColor();
            listView.ItemsSource = set;
            listView.RowHeight = 50;

            // The first grid row is sized to fit the list, for example 50 × (8 + 1) = 450 with
            // eight rows.
            mainGrid.RowDefinitions[0].Height = (listView.RowHeight * (set.Count + 1));
        }

        private void PopupEntry_Result(string result)
        {
            // The save button is enabled only when the value actually changes; entering the same
            // text leaves it as it was.
            if (set[currentItemIndex].Value != result)
            {
                set[currentItemIndex].Value = result;
                btnSave.IsEnabled = true;
            }
        }

        private async void btnLogout_Pressed(object sender, EventArgs e)
        {
            CrossSecureStorage.Current.DeleteKey("HalfYear");
            MAIAInterface.logout();
            // The page is closed with PopAsync on iOS and PopModalAsync elsewhere, and Home.Init
            // runs only after that close completes.
            if (Device.RuntimePlatform == Device.iOS)
                await Navigation.PopAsync();
            else
                await Navigation.PopModalAsync();

            FormSet.Home.Init();
        }

        private void btnSave_Pressed(object sender, EventArgs e)
        {
            // Variables.Me is updated only inside the success callback. On failure Me keeps its
            // old values while the rows keep the edited text.
            MAIAInterface.DataExecution(MAIAInterface.updateInfo(new { email = set[6].Value, nickname = set[7].Value }), 
                result =>
                {
                    if (result)
                    {
                        Variables.Me.Email = set[6].Value;
                        Variables.Me.Nickname = set[7].Value;
                        DisplayAlert("Fatto!", "Hai aggiornato i tuoi dati", "OK");
                        if (Device.RuntimePlatform == Device.iOS)
                            Navigation.PopAsync();
                        else
                            Navigation.PopModalAsync();
                    }
                    else
                        DisplayAlert("Errore", "Qualcosa è andato storto", "OK");
                });
        }

        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // TextCellClass does not override Equals, so IndexOf finds the tapped row by
            // reference.
            currentItemIndex = set.IndexOf((TextCellClass)e.Item);
            switch (currentItemIndex)
            {
                case 8:
                    string t = await DisplayActionSheet("Scegli tipo", null, null, Variables.TypeResolver.Values.ToArray());
                    PopupEntry_Result(t);
                    break;
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                    break;
                default:
                    // The default case handles the editable rows 6 and 7. The popup is prefilled
                    // with the current value, and its answer arrives through PopupEntry_Result.
                    popupEntry.Text = set[currentItemIndex].Value;
                    popupEntry.AlertTitle = "Modifica " + set[currentItemIndex].Name;
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(popupEntry);
                    break;
            }
        }
    }
}
