/*
 * Shows the user's enrolled courses or, when toggled, the courses they can enroll in. A tap either
 * opens the course page or confirms and requests an enrollment. The IsEnrolling flag drives the
 * page: setting it swaps the list source and the button icon via updateView. A successful
 * enrollment or leaving the page resets the flag.
 */
using System;
using System.Collections.ObjectModel;
using GraphQL.Client.Http;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnrollmentsPage : MyContentPage
    {
        /// <summary>
        /// Every assignment reruns updateView, even of an unchanged value, so the constructor, the
        /// button toggle, enrollment success and OnDisappearing all refresh the list here.
        /// </summary>
        private bool IsEnrolling
        {
            get => isEnrolling;
            set
            {
                isEnrolling = value;
                updateView();
            }
        }
        private bool isEnrolling;

        private void updateView()
        {
            CourseList.FadeTo(0, 100);

            // In enrolling mode the right-arrow icon is rotated 180 degrees so it points left, and
            // the list shows Me.CanEnrollTo.
            if (IsEnrolling)
            {
                btnBackEnroll.Text = "fas-arrow-right";
                btnBackEnroll.RotateTo(180, 250);
                loadCourses(Variables.Me.CanEnrollTo);
            }
            else
            {
                loadCourses(Variables.Me.Enrollments);

                btnBackEnroll.Text = "fas-plus";
                btnBackEnroll.RotateTo(0, 250);

                loadCourses(Variables.Me.Enrollments);
            }

            CourseList.FadeTo(1, 100);
        }

        public EnrollmentsPage()
        {
            InitializeComponent();

            Title = "CORSI";
            IsEnrolling = false;
        }

        void loadCourses(ObservableCollection<Course> source)
        {
            CourseList.ItemsSource = source;
        }

        /// <summary>
        /// Outside enrolling mode a tap opens the course page, pushed on the stack on iOS and modal
        /// elsewhere; in enrolling mode it asks for confirmation first.
        /// </summary>
        async void CourseList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var course = e.Item as Course;
            if (!IsEnrolling)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await Navigation.PushAsync(new CoursePage { CurrentCourse = course });
                }
                else
                {
                    await Navigation.PushModalAsync(new CoursePage { CurrentCourse = course });
                }
            }
            else
            {
                if (await DisplayAlert("Iscrizione", $"Vuoi iscriverti a {course.CompleteName}?", "OK", "NO"))
                {
                    MAIAInterface.DataExecution(MAIAInterface.enrollTo(course.Id), (result) =>
                    {
                        // On success the course goes to Me.MoveCourse and the page returns to the
                        // enrolled list; on failure it stays in enrolling mode.
                        if (result)
                        {
                            Variables.Me.MoveCourse(course);
                            IsEnrolling = false;
                        }
                        else
                        {
                            DisplayAlert("Errore", "Impossibile iscriversi a " + course.CompleteName, "OK");
                        }
                    }, null);
                }
            }
        }

        void CircleButton_Clicked(object sender, EventArgs e)
        {
            IsEnrolling ^= true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IsEnrolling = false;
        }
    }
}
