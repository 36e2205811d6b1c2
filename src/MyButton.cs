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
            Recolor(this, IsPrimary, IsActive);
        }

        private static void recolor(BindableObject bindable, object oldvalue, object newvalue)
        {
            var button = (MyButton)bindable;
            Recolor(button, button.IsPrimary, button.IsActive);
        }

        internal static void Recolor(Button button, bool isPrimary, bool isActive)
        {
            if (!isActive)
            {
                button.BackgroundColor = Variables.ColorInactive.ToFormsColor();
                button.TextColor = Variables.ColorInactiveText.ToFormsColor();
            }
            else if (isPrimary)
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
