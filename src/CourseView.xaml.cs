/*
 * Exposes the three values a course row shows as bindable properties, so bindings can set them on
 * the row; the constructor builds the XAML-compiled content through InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    /// <summary>
    /// The content of a course row: name and description above a progress bar.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseView : ContentView
    {
        /// <summary>
        /// The default is written as 0.0 because it must match the double type; an int 0 would make
        /// BindableProperty.Create throw.
        /// </summary>
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(CourseView), 0.0);
        /// <summary>
        /// No default value is given, so CourseName and CourseDescription are null until something
        /// sets them.
        /// </summary>
        public static readonly BindableProperty CourseNameProperty = BindableProperty.Create(nameof(CourseName), typeof(string), typeof(CourseView));
        public static readonly BindableProperty CourseDescriptionProperty = BindableProperty.Create(nameof(CourseDescription), typeof(string), typeof(CourseView));

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }
        public string CourseName
        {
            get => (string)GetValue(CourseNameProperty);
            set => SetValue(CourseNameProperty, value);
        }
        public string CourseDescription
        {
            get => (string)GetValue(CourseDescriptionProperty);
            set => SetValue(CourseDescriptionProperty, value);
        }

        public CourseView()
        {
            InitializeComponent();
        }
    }
}
