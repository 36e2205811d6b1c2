/*
 * Shows one course's events and lets the user unenroll after a confirmation dialog. Setting
 * CurrentCourse updates the title and binds the event list to the course's Events.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CoursePage : MyContentPage
    {
        private Course currentCourse;
        public Course CurrentCourse
        {
            get { return currentCourse; }
            set
            {
                // The value must not be null, because CompleteName and Events are read from it
                // right away.
                currentCourse = value;
                Title = currentCourse.CompleteName;
                EventList.ItemsSource = currentCourse.Events;
            }
        }
        public CoursePage()
        {
            InitializeComponent();
        }

        private async void UnrollButton_Clicked(object sender, EventArgs e)
        {

            // Only an OK answer sends the unenroll request. DataExecution gets a success callback
            // and an error callback that shows a generic alert.
            if (await DisplayAlert("Annulla iscrizione", "Vuoi annullare l'iscrizione da " + CurrentCourse.CompleteName + "?", "OK", "NO"))
                MAIAInterface.DataExecution<bool>(MAIAInterface.unenrollFrom(CurrentCourse.Id),
                    result =>
                    {
                        // A false result leaves the page open and changes nothing.
                        if (result)
                        {
                            for (int i = 0; i < Variables.Me.Enrollments.Count; i++)
                                Variables.Me.MoveCourse(CurrentCourse);
                            if (Device.RuntimePlatform == Device.iOS)
                                Navigation.PopAsync();
                            else
                                Navigation.PopModalAsync();
                           
                        }
                    },
                    () => DisplayAlert("Errore", "Qualcosa è andato storto", "OK")


                    );
        }
    }
}
