/*
 * Colours a button from two bindable flags: IsActive false wins and gives the inactive colours,
 * otherwise IsPrimary picks primary or secondary. Both default to true, so a new button is
 * primary. Every flag change goes through recolor. The constructor colours the button once,
 * because no change callback runs for default values.
 */
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// A button in the primary or secondary colour while active, in the inactive colours when not.
    /// </summary>
    public class MyButton : Button
    {
        public static readonly BindableProperty IsPrimaryProperty = BindableProperty.Create(nameof(IsPrimary), typeof(bool), typeof(MyButton), true, propertyChanged: recolor);
        public static readonly BindableProperty IsActiveProperty = BindableProperty.Create(nameof(IsActive), typeof(bool), typeof(MyButton), true, propertyChanged: recolor);

        public bool IsPrimary
        {
            get => (bool)GetValue(IsPrimaryProperty);
            set => SetValue(IsPrimaryProperty, value);
        }
        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public MyButton()
        {
            Recolor(this);
        }

        /// <summary>
        /// The cast is to Button, not MyButton, so CircleButton, which reuses these properties, can
        /// share this callback.
        /// </summary>
        private static void recolor(BindableObject bindable, object oldvalue, object newvalue) => Recolor((Button)bindable);

        /// <summary>
        /// Also colours CircleButton, which shares these two properties.
        /// </summary>
        internal static void Recolor(Button button)
        {
            // Example: IsActive false with IsPrimary true still gives ColorInactive, because this
            // test comes first.
            if (!(bool)button.GetValue(IsActiveProperty))
            {
                button.BackgroundColor = Variables.ColorInactive.ToFormsColor();
                button.TextColor = Variables.ColorInactiveText.ToFormsColor();
            }
            else if ((bool)button.GetValue(IsPrimaryProperty))
            {
                button.BackgroundColor = Variables.PrimaryColor.ToFormsColor();
                button.TextColor = Variables.PrimaryTextColor.ToFormsColor();
            }
            else
            {
                button.BackgroundColor = Variables.SecondaryColor.ToFormsColor();
                button.TextColor = Variables.SecondaryTextColor.ToFormsColor();
            }
        }
    }
}
